/*
 * Keeps the set of card ids that should get hover tooltips, read once from a generated JSON file.
 * The load follows the same once-only, empty-on-failure pattern as the frame registry, and
 * ShouldShowFor answers by trimmed, case-insensitive membership.
 */
using System;
using System.Collections.Generic;
using Godot;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace mivira;

internal static class HoverTooltipTargetRegistry
{
    private static readonly HashSet<string> TargetCardIds = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set first, so a failed load is never retried.
        _loaded = true;
        TargetCardIds.Clear();

        try
        {
            var text = FileAccess.GetFileAsString("res://generated/hover_tooltip_targets.json");
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };

            var document = JsonSerializer.Deserialize<HoverTooltipTargetDocument>(text, options);
            if (document?.Entries == null)
            {
                return;
            }

            foreach (var entry in document.Entries)
            {
                if (string.IsNullOrWhiteSpace(entry.CardId))
                {
                    continue;
                }

                // Duplicate ids in the file collapse into one member of the set.
                TargetCardIds.Add(Normalize(entry.CardId));
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[{MainFile.ModId}] Failed to load hover tooltip targets: {ex.Message}");
            TargetCardIds.Clear();
        }
    }

    public static bool ShouldShowFor(string? cardId)
    {
        EnsureLoaded();

        // Null, empty or whitespace ids return false without a lookup.
        return !string.IsNullOrWhiteSpace(cardId) &&
               TargetCardIds.Contains(Normalize(cardId));
    }

    private static string Normalize(string value)
    {
        return value.Trim();
    }

    private sealed class HoverTooltipTargetEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;
    }

    private sealed class HoverTooltipTargetDocument
    {
        [JsonPropertyName("entries")]
        public List<HoverTooltipTargetEntry> Entries { get; set; } = new();
    }
}
