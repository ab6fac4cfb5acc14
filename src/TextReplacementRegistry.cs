/*
 * Loads per-card text overrides once from a JSON resource into a dictionary keyed by trimmed card
 * id and matched ignoring case, and hands out copies on lookup. Each entry has optional plain
 * title, description and type text, plus optional formatted documents that pair a text with style
 * spans. Documents are normalized on load and again on every clone: spans are clipped to the text,
 * empty or unstyled spans are dropped, the rest are sorted, and touching spans with the same style
 * are merged. A document left with blank text or no spans becomes null.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace mivira;

internal static class TextReplacementRegistry
{
	/// <summary>
	/// Keys are trimmed and compared ignoring case, so " A.B" and "a.b" collide, and the later
	/// entry in the file wins.
	/// </summary>
	private static readonly Dictionary<string, TextReplacementEntry> Entries = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Set before loading starts, so a failed or empty load is never retried.
	/// </summary>
	private static bool _loaded;

	/// <summary>
	/// Start and Length are char indices into the document text, and Flags holds TextFormatFlags
	/// bits.
	/// </summary>
	internal sealed class TextFormatSpan
	{
		[JsonPropertyName("start")]
		public int Start { get; set; }

		[JsonPropertyName("length")]
		public int Length { get; set; }

		[JsonPropertyName("flags")]
		public int Flags { get; set; }

		[JsonPropertyName("highlightColor")]
		public string? HighlightColor { get; set; }

		[JsonPropertyName("fontColor")]
		public string? FontColor { get; set; }

		[JsonPropertyName("fontSize")]
		public int? FontSize { get; set; }

		/// <summary>
		/// The end is exclusive; for example Start 2 and Length 3 give End 5.
		/// </summary>
		public int End => Start + Length;

		/// <summary>
		/// A span with flags 0 is dropped by Normalize even if it has colors or a size.
		/// </summary>
		public bool HasAnyStyle() => Flags != (int)TextFormatFlags.None;

		/// <summary>
		/// Colors compare ignoring case, with null equal to empty, so "#ff0000" and "#FF0000" count
		/// as the same style.
		/// </summary>
		public bool HasSameStyle(TextFormatSpan other)
		{
			return Flags == other.Flags
				&& string.Equals(HighlightColor ?? string.Empty, other.HighlightColor ?? string.Empty, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(FontColor ?? string.Empty, other.FontColor ?? string.Empty, StringComparison.OrdinalIgnoreCase)
				&& FontSize == other.FontSize;
		}
	}

	internal sealed class FormattedTextDocument
	{
		[JsonPropertyName("text")]
		public string Text { get; set; } = string.Empty;

		[JsonPropertyName("spans")]
		public List<TextFormatSpan> Spans { get; set; } = new();

		/// <summary>
		/// Returns a new document with newly built spans and leaves this one unchanged.
		/// </summary>
		public FormattedTextDocument Normalize()
		{
			if (string.IsNullOrEmpty(Text) || Spans.Count == 0)
			{
				return new FormattedTextDocument { Text = Text, Spans = new List<TextFormatSpan>() };
			}

			int textLength = Text.Length;
			// Keeps spans with positive length, a start before the end of the text, and a style. A
			// negative start becomes 0 and the length is cut at the text's end. With text length
			// 10, Start -2 Length 5 becomes Start 0 Length 5, and Start 8 Length 5 becomes Start 8
			// Length 2.
			List<TextFormatSpan> normalized = Spans
				.Where(span => span.Length > 0 && span.Start < textLength && span.HasAnyStyle())
				.Select(span =>
				{
					int start = span.Start < 0 ? 0 : span.Start;
					int maxLength = textLength - start;
					int length = span.Length > maxLength ? maxLength : span.Length;
					return new TextFormatSpan
					{
						Start = start,
						Length = length,
						Flags = span.Flags,
						HighlightColor = span.HighlightColor,
						FontColor = span.FontColor,
						FontSize = span.FontSize
					};
				})
				.Where(span => span.Length > 0)
				.OrderBy(span => span.Start)
				.ThenBy(span => span.Length)
				.ToList();

			if (normalized.Count == 0)
			{
				return new FormattedTextDocument { Text = Text, Spans = new List<TextFormatSpan>() };
			}

			List<TextFormatSpan> merged = new();
			foreach (TextFormatSpan span in normalized)
			{
				if (merged.Count == 0)
				{
					merged.Add(span);
					continue;
				}

				TextFormatSpan previous = merged[^1];
				// Only touching spans with the same style merge; for example, bold 0–3 and bold
				// 3–5 become bold 0–5. Overlapping spans stay separate.
				if (previous.End == span.Start && previous.HasSameStyle(span))
				{
					merged[^1] = new TextFormatSpan
					{
						Start = previous.Start,
						Length = previous.Length + span.Length,
						Flags = previous.Flags,
						HighlightColor = previous.HighlightColor,
						FontColor = previous.FontColor,
						FontSize = previous.FontSize
					};
					continue;
				}

				merged.Add(span);
			}

			return new FormattedTextDocument
			{
				Text = Text,
				Spans = merged
			};
		}
	}

	internal sealed class TextReplacementEntry
	{
		[JsonPropertyName("cardId")]
		public string CardId { get; set; } = string.Empty;

		[JsonPropertyName("titleText")]
		public string? TitleText { get; set; }

		[JsonPropertyName("descriptionText")]
		public string? DescriptionText { get; set; }

		[JsonPropertyName("typeText")]
		public string? TypeText { get; set; }

		[JsonPropertyName("titleFormat")]
		public FormattedTextDocument? TitleFormat { get; set; }

		[JsonPropertyName("descriptionFormat")]
		public FormattedTextDocument? DescriptionFormat { get; set; }

		[JsonPropertyName("typeFormat")]
		public FormattedTextDocument? TypeFormat { get; set; }

		/// <summary>
		/// True when any field is non-null, so an empty string counts as a value.
		/// </summary>
		public bool HasAnyValue()
		{
			return TitleText is not null
				|| DescriptionText is not null
				|| TypeText is not null
				|| TitleFormat is not null
				|| DescriptionFormat is not null
				|| TypeFormat is not null;
		}
	}

	/// <summary>
	/// The bits combine; for example Bold with Highlight is 9.
	/// </summary>
	[Flags]
	internal enum TextFormatFlags
	{
		None = 0,
		Bold = 1 << 0,
		Underline = 1 << 1,
		Strikethrough = 1 << 2,
		Highlight = 1 << 3,
		FontColor = 1 << 4,
		FontSize = 1 << 5
	}

	private sealed class TextReplacementDocument
	{
		[JsonPropertyName("entries")]
		public List<TextReplacementEntry> Entries { get; set; } = new();
	}

	public static void EnsureLoaded()
	{
		if (_loaded)
		{
			return;
		}

		_loaded = true;
		Entries.Clear();

		try
		{
			string rawJson = FileAccess.GetFileAsString("res://generated/text_replacements.json");
			if (string.IsNullOrWhiteSpace(rawJson))
			{
				return;
			}

			// JSON property names match ignoring case.
			var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
			TextReplacementDocument? document = JsonSerializer.Deserialize<TextReplacementDocument>(rawJson, options);
			if (document?.Entries is null)
			{
				return;
			}

			foreach (TextReplacementEntry entry in document.Entries)
			{
				if (string.IsNullOrWhiteSpace(entry.CardId))
				{
					continue;
				}

				// Cloning normalizes the formats first, so an entry whose only content was an
				// unusable format is skipped.
				TextReplacementEntry normalizedEntry = Clone(entry);
				if (!normalizedEntry.HasAnyValue())
				{
					continue;
				}

				Entries[Normalize(entry.CardId)] = normalizedEntry;
			}
		}
		catch (Exception exception)
		{
			// Any read or parse error also clears entries already added, so lookups see all of the
			// file or none of it.
			GD.PushWarning($"[{MainFile.ModId}] Failed to load text replacements: {exception.Message}");
			Entries.Clear();
		}
	}

	/// <summary>
	/// Loads on first use. A hit returns a fresh clone, so callers can change it without touching
	/// the stored entry. A miss returns an empty instance, never null.
	/// </summary>
	public static bool TryGetEntry(string cardId, out TextReplacementEntry entry)
	{
		EnsureLoaded();
		if (!string.IsNullOrWhiteSpace(cardId) && Entries.TryGetValue(Normalize(cardId), out var stored))
		{
			entry = Clone(stored);
			return true;
		}

		entry = new TextReplacementEntry();
		return false;
	}

	private static TextReplacementEntry Clone(TextReplacementEntry source)
	{
		// The id is trimmed, strings are shared, and documents are rebuilt through Normalize.
		return new TextReplacementEntry
		{
			CardId = Normalize(source.CardId),
			TitleText = source.TitleText,
			DescriptionText = source.DescriptionText,
			TypeText = source.TypeText,
			TitleFormat = NormalizeDocument(source.TitleFormat),
			DescriptionFormat = NormalizeDocument(source.DescriptionFormat),
			TypeFormat = NormalizeDocument(source.TypeFormat)
		};
	}

	private static FormattedTextDocument? NormalizeDocument(FormattedTextDocument? source)
	{
		if (source is null)
		{
			return null;
		}

		FormattedTextDocument normalized = source.Normalize();
		return string.IsNullOrWhiteSpace(normalized.Text) || normalized.Spans.Count == 0
			? null
			: normalized;
	}

	/// <summary>
	/// Only trims; letter case is handled by the dictionary's comparer.
	/// </summary>
	private static string Normalize(string value) => value.Trim();
}
