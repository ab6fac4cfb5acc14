/*
 * Harmony postfixes on NCard's UpdateVisuals and _EnterTree rewrite a card's title, description
 * and type labels from the text replacement entry keyed by the model type's full name. Plain text
 * goes straight into each label, through a SetTextAutoSize method when the control's type has one.
 * A formatted document is rendered to BBCode in a RichTextLabel overlay placed right after the
 * label under the same parent. The overlay copies the label's layout and fonts, and the label
 * itself is hidden. When a card has no usable entry, overlays are queued for freeing and the
 * labels are shown again, with the description's visibility taken from the frame replacement
 * registry.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace mivira;

[HarmonyPatch]
internal static class TextPatch
{
	/// <summary>
	/// Overlays are found again by these names under the label's parent, so each name must stay
	/// unique among that parent's children.
	/// </summary>
	private const string TitleFormatOverlayNodeName = "__ProjectExportTitleFormatOverlay";
	private const string DescriptionFormatOverlayNodeName = "__ProjectExportDescriptionFormatOverlay";
	private const string TypeFormatOverlayNodeName = "__ProjectExportTypeFormatOverlay";

	/// <summary>
	/// Runs after every UpdateVisuals call, so the overrides are applied after the original
	/// method's own changes.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(NCard), nameof(NCard.UpdateVisuals))]
	private static void UpdateVisualsPostfix(NCard __instance, PileType pileType, CardPreviewMode previewMode)
	{
		ApplyOverrides(__instance);
	}

	/// <summary>
	/// Also applies the overrides when the card node enters the scene tree.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(NCard), "_EnterTree")]
	private static void EnterTreePostfix(NCard __instance)
	{
		ApplyOverrides(__instance);
	}

	private static void ApplyOverrides(NCard cardNode)
	{
		// A card node without a model has no id to look up, so it is left untouched.
		if (cardNode.Model is not { } model)
		{
			return;
		}

		// The key is the runtime type's full name, with the short name as a fallback; the registry
		// trims it and matches it ignoring case.
		string cardId = model.GetType().FullName ?? model.GetType().Name;
		// With no entry, or an entry whose fields are all null, overlays from an earlier pass are
		// removed and the labels are shown again.
		if (!TextReplacementRegistry.TryGetEntry(cardId, out var entry) || !entry.HasAnyValue())
		{
			RemoveAllFormatOverlays(cardNode);
			return;
		}

		// Plain text is set first and formatted overlays come after; when a label has both, the
		// overlay hides the label, so the formatted version is what shows.
		ApplyTextOverride(FindControlNode(cardNode, "TitleLabel"), entry.TitleText);
		ApplyTextOverride(FindControlNode(cardNode, "DescriptionLabel"), entry.DescriptionText);
		ApplyTextOverride(FindControlNode(cardNode, "TypeLabel"), entry.TypeText);
		ApplyFormattedText(cardNode, entry);
	}

	/// <summary>
	/// A null value means no override and the label keeps its current text, while an empty string
	/// still replaces it.
	/// </summary>
	private static void ApplyTextOverride(Control? control, string? value)
	{
		if (control is null || value is null)
		{
			return;
		}

		// Only a RichTextLabel named DescriptionLabel, in any letter case, is wrapped in center
		// tags, and whitespace-only text becomes empty; for example "abc" becomes
		// "[center]abc[/center]".
		string normalizedValue = control is RichTextLabel descriptionLabel
			&& string.Equals(descriptionLabel.Name.ToString(), "DescriptionLabel", StringComparison.OrdinalIgnoreCase)
			? (string.IsNullOrWhiteSpace(value) ? string.Empty : $"[center]{value}[/center]")
			: value;
		// A SetTextAutoSize method takes priority over assigning Text directly.
		if (TryInvokeSetTextAutoSize(control, normalizedValue))
		{
			return;
		}

		if (control is Label label)
		{
			label.Text = normalizedValue;
			return;
		}

		if (control is RichTextLabel richTextLabel)
		{
			richTextLabel.Text = normalizedValue;
			return;
		}

		// For any other control type, a writable string Text property is set by reflection; if
		// there is none, nothing happens.
		PropertyInfo? textProperty = control.GetType().GetProperty("Text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (textProperty is { CanWrite: true } && textProperty.PropertyType == typeof(string))
		{
			textProperty.SetValue(control, normalizedValue);
		}
	}

	/// <summary>
	/// Looks up an instance method, public or not, named SetTextAutoSize that takes one string. It
	/// returns false when there is none, so the caller falls back to Text. Exceptions thrown inside
	/// the invoked method are not caught here.
	/// </summary>
	private static bool TryInvokeSetTextAutoSize(Control control, string value)
	{
		MethodInfo? method = control.GetType().GetMethod("SetTextAutoSize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
		if (method is null)
		{
			return false;
		}

		method.Invoke(control, new object[] { value });
		return true;
	}

	private static void ApplyFormattedText(NCard cardNode, TextReplacementRegistry.TextReplacementEntry entry)
	{
		// The frame registry's visibility is passed along, so a hidden description stays hidden
		// even when its overlay is rebuilt.
		bool descriptionVisible = ResolveDescriptionVisibility(cardNode);
		ApplyFormattedOverlay(FindControlNode(cardNode, "DescriptionLabel"), DescriptionFormatOverlayNodeName, entry.DescriptionFormat, descriptionVisible, true);
		ApplyFormattedOverlay(FindControlNode(cardNode, "TitleLabel"), TitleFormatOverlayNodeName, entry.TitleFormat, true, true);
		ApplyFormattedOverlay(FindControlNode(cardNode, "TypeLabel"), TypeFormatOverlayNodeName, entry.TypeFormat, true, true);
	}

	/// <summary>
	/// With no usable document, the label gets its visibility back and any old overlay is dropped.
	/// Otherwise the overlay carries the text and the visibility, and the label is hidden.
	/// </summary>
	private static void ApplyFormattedOverlay(Control? sourceControl, string overlayName, TextReplacementRegistry.FormattedTextDocument? document, bool visible, bool centerContent)
	{
		if (sourceControl is null)
		{
			return;
		}

		// A null document, blank text, or no styled span left all count as no document.
		TextReplacementRegistry.FormattedTextDocument? normalized = NormalizeDocument(document);
		if (normalized is null)
		{
			sourceControl.Visible = visible;
			RemoveFormattedOverlay(sourceControl, overlayName);
			return;
		}

		// An existing overlay is reused by name, so repeated calls update one node instead of
		// stacking new ones.
		RichTextLabel overlay = EnsureFormattedOverlay(sourceControl, overlayName);
		// The style is copied again on every pass, so the overlay follows any change to the
		// label's layout.
		CopyControlStyleToOverlay(sourceControl, overlay);
		string bbCode = RenderFormattedDocument(normalized);
		overlay.Text = centerContent ? $"[center]{bbCode}[/center]" : bbCode;
		overlay.Visible = visible;
		// The label is hidden only after the overlay is filled, so just one copy of the text
		// shows.
		sourceControl.Visible = false;
	}

	/// <summary>
	/// Returns the sibling with the overlay's name, or builds a new one.
	/// </summary>
	private static RichTextLabel EnsureFormattedOverlay(Control sourceControl, string overlayName)
	{
		Node? parent = sourceControl.GetParent();
		RichTextLabel? existing = parent?.GetNodeOrNull<RichTextLabel>(overlayName);
		if (existing is not null)
		{
			return existing;
		}

		// The Ignore mouse filter lets clicks pass through to the card. Scrolling and selection
		// are off. Autowrap is taken from a RichTextLabel source, otherwise it is off.
		RichTextLabel overlay = new()
		{
			Name = overlayName,
			BbcodeEnabled = true,
			FitContent = false,
			ScrollActive = false,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			SelectionEnabled = false,
			AutowrapMode = sourceControl is RichTextLabel richTextLabel ? richTextLabel.AutowrapMode : TextServer.AutowrapMode.Off,
		};

		// Moving the overlay to the index right after the label makes it draw above the label in
		// the same parent. A label without a parent gets an overlay that stays outside the tree.
		if (parent is not null)
		{
			parent.AddChild(overlay);
			parent.MoveChild(overlay, sourceControl.GetIndex() + 1);
		}

		return overlay;
	}

	/// <summary>
	/// Copies the anchors, offsets, grow directions, pivot, size and position, so the overlay
	/// covers the label's rect, then forces centered alignment.
	/// </summary>
	private static void CopyControlStyleToOverlay(Control sourceControl, RichTextLabel overlay)
	{
		overlay.AnchorLeft = sourceControl.AnchorLeft;
		overlay.AnchorTop = sourceControl.AnchorTop;
		overlay.AnchorRight = sourceControl.AnchorRight;
		overlay.AnchorBottom = sourceControl.AnchorBottom;
		overlay.OffsetLeft = sourceControl.OffsetLeft;
		overlay.OffsetTop = sourceControl.OffsetTop;
		overlay.OffsetRight = sourceControl.OffsetRight;
		overlay.OffsetBottom = sourceControl.OffsetBottom;
		overlay.GrowHorizontal = sourceControl.GrowHorizontal;
		overlay.GrowVertical = sourceControl.GrowVertical;
		overlay.PivotOffset = sourceControl.PivotOffset;
		overlay.CustomMinimumSize = sourceControl.CustomMinimumSize;
		overlay.Size = sourceControl.Size;
		overlay.Position = sourceControl.Position;
		overlay.HorizontalAlignment = HorizontalAlignment.Center;
		overlay.VerticalAlignment = VerticalAlignment.Center;

		// A Label has one font and one size, and these fill all four RichTextLabel slots, so every
		// tag variant uses the label's face.
		if (sourceControl is Label label)
		{
			Font? font = label.GetThemeFont("font");
			if (font is not null)
			{
				overlay.AddThemeFontOverride("normal_font", font);
				overlay.AddThemeFontOverride("bold_font", font);
				overlay.AddThemeFontOverride("italics_font", font);
				overlay.AddThemeFontOverride("bold_italics_font", font);
			}

			int fontSize = label.GetThemeFontSize("font_size");
			// Sizes of zero or less are skipped, leaving the overlay's theme default.
			if (fontSize > 0)
			{
				overlay.AddThemeFontSizeOverride("normal_font_size", fontSize);
				overlay.AddThemeFontSizeOverride("bold_font_size", fontSize);
				overlay.AddThemeFontSizeOverride("italics_font_size", fontSize);
				overlay.AddThemeFontSizeOverride("bold_italics_font_size", fontSize);
			}

			// The label's font_color becomes the overlay's default text color.
			overlay.AddThemeColorOverride("default_color", label.GetThemeColor("font_color"));
			return;
		}

		if (sourceControl is RichTextLabel richTextLabel)
		{
			Font? regularFont = richTextLabel.GetThemeFont("normal_font");
			// A missing bold font falls back to regular, a missing italic to regular, and a
			// missing bold-italic to bold, then regular.
			Font? boldFont = richTextLabel.GetThemeFont("bold_font") ?? regularFont;
			if (regularFont is not null)
			{
				overlay.AddThemeFontOverride("normal_font", regularFont);
				overlay.AddThemeFontOverride("bold_font", boldFont ?? regularFont);
				overlay.AddThemeFontOverride("italics_font", richTextLabel.GetThemeFont("italics_font") ?? regularFont);
				overlay.AddThemeFontOverride("bold_italics_font", richTextLabel.GetThemeFont("bold_italics_font") ?? boldFont ?? regularFont);
			}

			CopyThemeFontSizeOverride(richTextLabel, overlay, "normal_font_size");
			CopyThemeFontSizeOverride(richTextLabel, overlay, "bold_font_size");
			CopyThemeFontSizeOverride(richTextLabel, overlay, "italics_font_size");
			CopyThemeFontSizeOverride(richTextLabel, overlay, "bold_italics_font_size");
			overlay.AddThemeColorOverride("default_color", richTextLabel.GetThemeColor("default_color"));
			overlay.AutowrapMode = richTextLabel.AutowrapMode;
		}
	}

	/// <summary>
	/// Copies a font size under the same theme name, and only when it is positive.
	/// </summary>
	private static void CopyThemeFontSizeOverride(Control source, Control target, string name)
	{
		int fontSize = source.GetThemeFontSize(name);
		if (fontSize > 0)
		{
			target.AddThemeFontSizeOverride(name, fontSize);
		}
	}

	/// <summary>
	/// Builds BBCode from the text and its spans. Gaps between spans are escaped as they are, each
	/// span is escaped and wrapped in its tags, and the tail after the last span is appended.
	/// </summary>
	private static string RenderFormattedDocument(TextReplacementRegistry.FormattedTextDocument document)
	{
		TextReplacementRegistry.FormattedTextDocument normalized = document.Normalize();
		if (string.IsNullOrEmpty(normalized.Text))
		{
			return string.Empty;
		}

		if (normalized.Spans.Count == 0)
		{
			return EscapeBbCode(normalized.Text);
		}

		StringBuilder builder = new();
		int cursor = 0;
		// Spans are taken in start order, and the cursor jumps to each span's end. For example,
		// "abcdef" with a bold span Start 1 Length 2 gives "a", then "[b]bc[/b]", then "def".
		foreach (TextReplacementRegistry.TextFormatSpan span in normalized.Spans.OrderBy(item => item.Start))
		{
			if (span.Start > cursor)
			{
				builder.Append(EscapeBbCode(normalized.Text.Substring(cursor, span.Start - cursor)));
			}

			// Each span renders its full range from its own start, and is not clipped against the
			// span before it.
			string segment = normalized.Text.Substring(span.Start, span.Length);
			builder.Append(WrapSegment(EscapeBbCode(segment), span));
			cursor = span.End;
		}

		if (cursor < normalized.Text.Length)
		{
			builder.Append(EscapeBbCode(normalized.Text.Substring(cursor)));
		}

		return builder.ToString();
	}

	/// <summary>
	/// Tags nest in a fixed order, innermost first: bold, underline, strikethrough, color, size,
	/// highlight. For example, Bold and FontColor "#FF0000" on "x" give
	/// "[color=#FF0000][b]x[/b][/color]".
	/// </summary>
	private static string WrapSegment(string text, TextReplacementRegistry.TextFormatSpan span)
	{
		string content = text;
		TextReplacementRegistry.TextFormatFlags flags = (TextReplacementRegistry.TextFormatFlags)span.Flags;

		if (flags.HasFlag(TextReplacementRegistry.TextFormatFlags.Bold))
		{
			content = $"[b]{content}[/b]";
		}

		if (flags.HasFlag(TextReplacementRegistry.TextFormatFlags.Underline))
		{
			content = $"[u]{content}[/u]";
		}

		if (flags.HasFlag(TextReplacementRegistry.TextFormatFlags.Strikethrough))
		{
			content = $"[s]{content}[/s]";
		}

		if (flags.HasFlag(TextReplacementRegistry.TextFormatFlags.FontColor))
		{
			// With the color flag set but no color given, white is used; a given value is trimmed
			// and inserted as written.
			string color = string.IsNullOrWhiteSpace(span.FontColor) ? "#FFFFFF" : span.FontColor.Trim();
			content = $"[color={color}]{content}[/color]";
		}

		// The size flag is ignored when the size is null, zero or negative.
		if (flags.HasFlag(TextReplacementRegistry.TextFormatFlags.FontSize) && span.FontSize is > 0)
		{
			content = $"[font_size={span.FontSize.Value}]{content}[/font_size]";
		}

		if (flags.HasFlag(TextReplacementRegistry.TextFormatFlags.Highlight))
		{
			// A highlight without a color gets a default background color; a given value is
			// trimmed.
			string color = string.IsNullOrWhiteSpace(span.HighlightColor) ? "#FFF59D" : span.HighlightColor.Trim();
			content = $"[bgcolor={color}]{content}[/bgcolor]";
		}

		return content;
	}

	/// <summary>
	/// Godot reads [lb] and [rb] as literal brackets, so brackets in the text show as characters
	/// instead of being read as tags; for example "a[b]" becomes "a[lb]b[rb]".
	/// </summary>
	private static string EscapeBbCode(string text)
	{
		StringBuilder builder = new(text.Length);
		foreach (char character in text)
		{
			builder.Append(character switch { '[' => "[lb]", ']' => "[rb]", _ => character.ToString() });
		}

		return builder.ToString();
	}

	private static TextReplacementRegistry.FormattedTextDocument? NormalizeDocument(TextReplacementRegistry.FormattedTextDocument? document)
	{
		if (document is null)
		{
			return null;
		}

		// The document counts as unusable when its text is blank or no styled span is left after
		// normalizing.
		TextReplacementRegistry.FormattedTextDocument normalized = document.Normalize();
		return string.IsNullOrWhiteSpace(normalized.Text) || normalized.Spans.Count == 0
			? null
			: normalized;
	}

	/// <summary>
	/// Returns visible when there is no model, no frame entry, or an entry whose DescriptionVisible
	/// is null.
	/// </summary>
	private static bool ResolveDescriptionVisibility(NCard cardNode)
	{
		if (cardNode.Model is not { } model)
		{
			return true;
		}

		string cardId = model.GetType().FullName ?? model.GetType().Name;
		return !FrameReplacementRegistry.TryGetEntry(cardId, out var entry) || (entry.DescriptionVisible ?? true);
	}

	private static void RemoveAllFormatOverlays(NCard cardNode)
	{
		// Description visibility again follows the frame registry instead of being forced on.
		RestoreControl(FindControlNode(cardNode, "DescriptionLabel"), DescriptionFormatOverlayNodeName, ResolveDescriptionVisibility(cardNode));
		RestoreControl(FindControlNode(cardNode, "TitleLabel"), TitleFormatOverlayNodeName, true);
		RestoreControl(FindControlNode(cardNode, "TypeLabel"), TypeFormatOverlayNodeName, true);
	}

	private static void RestoreControl(Control? sourceControl, string overlayName, bool visible)
	{
		if (sourceControl is null)
		{
			return;
		}

		sourceControl.Visible = visible;
		RemoveFormattedOverlay(sourceControl, overlayName);
	}

	private static void RemoveFormattedOverlay(Control sourceControl, string overlayName)
	{
		Node? parent = sourceControl.GetParent();
		// IsInstanceValid skips an overlay that is already freed. QueueFree deletes the node at
		// the end of the current frame, so until then it can still be found by name.
		if (parent?.GetNodeOrNull<RichTextLabel>(overlayName) is { } overlay && GodotObject.IsInstanceValid(overlay))
		{
			overlay.QueueFree();
		}
	}

	private static Control? FindControlNode(NCard cardNode, string nodeName)
	{
		// Searches the whole subtree by node name, including nodes the card scene does not own.
		// Returns the first match, or null if there is none or the match is not a Control.
		return cardNode.FindChild(nodeName, recursive: true, owned: false) as Control;
	}
}
