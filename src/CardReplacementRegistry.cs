using System;
using System.Collections.Generic;
using Godot;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace mivira;

internal static class CardReplacementRegistry
{
    private static readonly Dictionary<string, string> TexturePaths = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // Set before reading, so a missing, empty or broken file is not read again in this
        // process.
        _loaded = true;
        TexturePaths.Clear();

        try
        {
            var text = FileAccess.GetFileAsString("res://generated/card_replacements.json");
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };

            var document = JsonSerializer.Deserialize<CardReplacementDocument>(text, options);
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

                // A later entry whose trimmed id matches, in any letter case, replaces an earlier
                // one.
                TexturePaths[Normalize(entry.CardId)] = entry.Texture;
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[{MainFile.ModId}] Failed to load card replacements: {ex.Message}");
            // Entries stored before the failure are dropped, so a bad file gives no replacements
            // at all.
            TexturePaths.Clear();
        }
    }

    public static bool TryGetTexture(string? cardId, out Texture2D? texture)
    {
        EnsureLoaded();

        texture = null;
        if (string.IsNullOrWhiteSpace(cardId) ||
            !TexturePaths.TryGetValue(Normalize(cardId), out var path))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(path))
        {
            texture = GD.Load<Texture2D>(path);
        }

        // True means the id is listed, even when its path is blank or loading gives null, so
        // texture may be null here.
        return true;
    }

    private static string Normalize(string value)
    {
        return value.Trim();
    }

    private sealed class CardReplacementEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [JsonPropertyName("texture")]
        public string Texture { get; set; } = string.Empty;
    }

    private sealed class CardReplacementDocument
    {
        [JsonPropertyName("entries")]
        public List<CardReplacementEntry> Entries { get; set; } = new();
    }
}
