/*
 * Loads per-card frame overrides from a generated JSON resource and serves them by card id. The
 * first call to any public method parses the file once into a dictionary, and later lookups read
 * only that cached dictionary. A missing or blank file, an empty document or any parse error
 * leaves the registry empty, so every lookup misses. Callers can ask for the whole entry with
 * TryGetEntry, or just whether its UI mode is "Ancient" with ShouldSpoofAncientUi.
 */
using System;
using System.Collections.Generic;
using Godot;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace mivira;

internal static class FrameReplacementRegistry
{
    /// <summary>
    /// Keys are trimmed card ids compared with OrdinalIgnoreCase, so " Foo.Bar " in the file and
    /// "foo.bar" from a caller land on the same entry.
    /// </summary>
    private static readonly Dictionary<string, FrameReplacementEntry> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;

    public static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set before any reading, so a failed or empty load is not retried on later
        // calls and the registry stays empty for the session.
        _loaded = true;
        Entries.Clear();

        try
        {
            var text = FileAccess.GetFileAsString("res://generated/frame_replacements.json");
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };

            // Property names match case-insensitively, so "CardId" or "cardid" in the file also
            // bind to the [JsonPropertyName] keys below.
            var document = JsonSerializer.Deserialize<FrameReplacementDocument>(text, options);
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

                // With duplicate ids, the later entry in the file overwrites the earlier one.
                Entries[Normalize(entry.CardId)] = entry;
            }
        }
        catch (Exception ex)
        {
            // Entries added before the exception are dropped, so a partly read file never yields a
            // partial table.
            GD.PushWarning($"[{MainFile.ModId}] Failed to load frame replacements: {ex.Message}");
            Entries.Clear();
        }
    }

    /// <summary>
    /// Loads on demand, so this works even if EnsureLoaded was not called first.
    /// </summary>
    public static bool TryGetEntry(string? cardId, out FrameReplacementEntry entry)
    {
        EnsureLoaded();

        if (!string.IsNullOrWhiteSpace(cardId) &&
            Entries.TryGetValue(Normalize(cardId), out var found))
        {
            entry = found;
            return true;
        }

        // On a miss the out value is a fresh default entry rather than null, so callers can read
        // its properties safely, but they should check the return value.
        entry = new FrameReplacementEntry();
        return false;
    }

    public static bool ShouldSpoofAncientUi(string? cardId)
    {
        // True only when an entry exists and its UiMode equals "Ancient" in any letter case;
        // "ancient" matches, while an empty or absent uiMode does not.
        return TryGetEntry(cardId, out var entry) &&
               string.Equals(entry.UiMode, "Ancient", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string value)
    {
        return value.Trim();
    }

    /// <summary>
    /// The nullable visibility flags stay null when their key is absent from the JSON, which keeps
    /// "not specified" apart from an explicit false; the string fields default to empty instead.
    /// </summary>
    internal sealed class FrameReplacementEntry
    {
        [JsonPropertyName("cardId")]
        public string CardId { get; set; } = string.Empty;

        [JsonPropertyName("uiMode")]
        public string UiMode { get; set; } = string.Empty;

        [JsonPropertyName("frameVisible")]
        public bool? FrameVisible { get; set; }

        [JsonPropertyName("bannerVisible")]
        public bool? BannerVisible { get; set; }

        [JsonPropertyName("textBackgroundVisible")]
        public bool? TextBackgroundVisible { get; set; }

        [JsonPropertyName("portraitBorderVisible")]
        public bool? PortraitBorderVisible { get; set; }

        [JsonPropertyName("energyIconVisible")]
        public bool? EnergyIconVisible { get; set; }

        [JsonPropertyName("highlightVisible")]
        public bool? HighlightVisible { get; set; }

        [JsonPropertyName("typePlaqueVisible")]
        public bool? TypePlaqueVisible { get; set; }

        [JsonPropertyName("typeLabelVisible")]
        public bool? TypeLabelVisible { get; set; }

        [JsonPropertyName("descriptionVisible")]
        public bool? DescriptionVisible { get; set; }

        [JsonPropertyName("infectionOverlayVisible")]
        public bool? InfectionOverlayVisible { get; set; }

        [JsonPropertyName("frame")]
        public string Frame { get; set; } = string.Empty;

        [JsonPropertyName("frameMaterial")]
        public string FrameMaterial { get; set; } = string.Empty;

        [JsonPropertyName("bannerTexture")]
        public string BannerTexture { get; set; } = string.Empty;

        [JsonPropertyName("bannerMaterial")]
        public string BannerMaterial { get; set; } = string.Empty;

        [JsonPropertyName("portraitBorder")]
        public string PortraitBorder { get; set; } = string.Empty;

        [JsonPropertyName("portraitBorderMaterial")]
        public string PortraitBorderMaterial { get; set; } = string.Empty;

        [JsonPropertyName("ancientTextBg")]
        public string AncientTextBackground { get; set; } = string.Empty;

        [JsonPropertyName("textBackgroundMaterial")]
        public string TextBackgroundMaterial { get; set; } = string.Empty;

        [JsonPropertyName("energyIcon")]
        public string EnergyIcon { get; set; } = string.Empty;

        [JsonPropertyName("highlight")]
        public string Highlight { get; set; } = string.Empty;

        [JsonPropertyName("highlightMaterial")]
        public string HighlightMaterial { get; set; } = string.Empty;
    }

    private sealed class FrameReplacementDocument
    {
        [JsonPropertyName("entries")]
        public List<FrameReplacementEntry> Entries { get; set; } = new();
    }
}
