/*
 * Swaps a card's portrait for a replacement texture from CardReplacementRegistry. It runs after
 * NCard.UpdateVisuals and after NCard enters the tree. Private NCard fields are found once by
 * reflection and then read per card. For cards whose rarity is not Ancient, it hides the regular
 * portrait, border and frame and shows the ancient portrait with the ancient border in their
 * place.
 */
using System;
using System.Reflection;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;

namespace mivira;

[HarmonyPatch]
internal static class PortraitPatch
{
    private static readonly BindingFlags InstanceBindings =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Each lookup gives null if NCard has no field by that name; the ?. calls below then pass null
    /// on, and SetVisible and SetTexture do nothing.
    /// </summary>
    private static readonly FieldInfo? PortraitField =
        typeof(NCard).GetField("_portrait", InstanceBindings);

    private static readonly FieldInfo? AncientPortraitField =
        typeof(NCard).GetField("_ancientPortrait", InstanceBindings);

    private static readonly FieldInfo? PortraitBorderField =
        typeof(NCard).GetField("_portraitBorder", InstanceBindings);

    private static readonly FieldInfo? FrameField =
        typeof(NCard).GetField("_frame", InstanceBindings);

    private static readonly FieldInfo? AncientBorderField =
        typeof(NCard).GetField("_ancientBorder", InstanceBindings);

    private static readonly FieldInfo? AncientTextBgField =
        typeof(NCard).GetField("_ancientTextBg", InstanceBindings);

    private static readonly FieldInfo? AncientBannerField =
        typeof(NCard).GetField("_ancientBanner", InstanceBindings);

    private static readonly FieldInfo? BannerField =
        typeof(NCard).GetField("_banner", InstanceBindings);

    private static readonly FieldInfo? PortraitCanvasGroupField =
        typeof(NCard).GetField("_portraitCanvasGroup", InstanceBindings);

    private static readonly FieldInfo? DescriptionLabelField =
        typeof(NCard).GetField("_descriptionLabel", InstanceBindings);

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NCard), nameof(NCard.UpdateVisuals))]
    private static void UpdateVisualsPostfix(NCard __instance, PileType pileType, CardPreviewMode previewMode)
    {
        // Both postfixes run the same logic, so the override is applied when the card enters the
        // tree and again after each visual refresh that could reset it.
        TryApply(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NCard), "_EnterTree")]
    private static void EnterTreePostfix(NCard __instance)
    {
        TryApply(__instance);
    }

    private static void TryApply(NCard card)
    {
        try
        {
            var model = card.Model;
            if (model == null) return;

            // The model's full type name is the id used by the card replacement registry.
            var fullName = model.GetType().FullName ?? model.GetType().Name;
            if (!CardReplacementRegistry.TryGetTexture(fullName, out var texture)) return;
            // Cards with no registered texture, or with a null one, are left exactly as the game
            // drew them.
            if (texture == null) return;

            // Ancient-rarity cards already show the ancient layout, so the visibility swap below
            // is skipped and only their portrait texture is replaced.
            bool hasAncientUi = model.Rarity == CardRarity.Ancient;

            if (!hasAncientUi)
            {
                // For regular cards, hide normal portrait and borders, and use ancient portrait + ancient border
                // Show banner for non-ancient cards
                SetVisible(PortraitField?.GetValue(card), false);
                SetVisible(PortraitBorderField?.GetValue(card), false);
                SetVisible(FrameField?.GetValue(card), false);

                SetVisible(AncientPortraitField?.GetValue(card), true);
                SetVisible(AncientBorderField?.GetValue(card), true);
                SetVisible(AncientTextBgField?.GetValue(card), false);
                SetVisible(AncientBannerField?.GetValue(card), false);
                SetVisible(BannerField?.GetValue(card), true);

                // Force ancient_border.tres for regular cards
                var ancientBorderTexture = GD.Load<Texture2D>("res://images/atlases/compressed.sprites/card_template/ancient_card_border.tres");
                // If the border resource fails to load, SetTexture leaves the current border
                // texture in place.
                SetTexture(AncientBorderField?.GetValue(card), ancientBorderTexture);
            }

            // Always set the ancient portrait texture
            SetTexture(AncientPortraitField?.GetValue(card), texture);

            // Ensure the CanvasGroup uses its original mask material so portrait stays on top
            if (PortraitCanvasGroupField?.GetValue(card) is CanvasItem canvasItem)
            {
                // The material is loaded on every call, and it is assigned only when the load
                // succeeds.
                var mask = GD.Load<Material>("res://scenes/cards/card_canvas_group_mask_material.tres");
                if (mask != null)
                {
                    canvasItem.Material = mask;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so the game's own update method still
            // completes.
            GD.PushWarning($"[{MainFile.ModId}] PortraitPatch failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Nulls and objects that are not CanvasItem are ignored.
    /// </summary>
    private static void SetVisible(object? node, bool visible)
    {
        if (node is CanvasItem ci)
        {
            ci.Visible = visible;
        }
    }

    /// <summary>
    /// A null texture never clears an existing one. Only TextureRect nodes get the texture and
    /// KeepAspectCovered, which fills the rect and keeps the image's aspect ratio by cropping any
    /// overflow.
    /// </summary>
    private static void SetTexture(object? node, Texture2D? texture)
    {
        if (texture == null) return;
        if (node is TextureRect tr)
        {
            tr.Texture = texture;
            tr.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        }
    }
}
