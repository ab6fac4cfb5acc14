/*
 * Restyles selected cards through Harmony patches, keyed by the full type name of each card's
 * model. The hover-tip prefix replaces a holder's tip set for registered cards with a title tip
 * followed by the card's own tips. The Rarity getter postfix reports Ancient for flagged cards
 * only while the call stack passes through card, hover-tip, merchant-card or deck-history code, so
 * code outside those types still reads the real rarity; the tiny-card banner postfix reuses that
 * stack test. FramePatch runs after every UpdateVisuals and _EnterTree: it switches normal or
 * ancient layers, swaps in configured textures and materials, then applies per-layer visibility
 * flags, sharing the reflected NCard fields and one cached cover texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.HoverTips;

namespace mivira
{
    [HarmonyPatch(typeof(NCardHolder), "CreateHoverTips")]
    internal static class CardHoverTooltipPatch
    {
        /// <summary>
        /// Returning true lets the original CreateHoverTips run; returning false skips it because
        /// this prefix has already built and shown the tip set. A missing card node or model, or a
        /// type the tooltip registry rejects, falls through to the game's own behaviour.
        /// </summary>
        [HarmonyPrefix]
        private static bool CreateHoverTipsPrefix(NCardHolder __instance)
        {
            var cardNode = __instance.CardNode;
            var card = cardNode?.Model;

            if (card == null)
            {
                return true;
            }

            // Falls back to the short Name when FullName is null, so the registry lookup always
            // gets a key; the other patches below build their keys the same way.
            string typeName = card.GetType().FullName ?? card.GetType().Name;
            if (!HoverTooltipTargetRegistry.ShouldShowFor(typeName))
            {
                return true;
            }

            IEnumerable<IHoverTip> tips = BuildTips(cardNode, card);
            // The holder is passed as the owner of the new tip set, and the next line positions
            // the set relative to that same holder.
            var tipSet = NHoverTipSet.CreateAndShow(__instance, tips);
            tipSet.SetAlignmentForCardHolder(__instance);
            return false;
        }

        /// <summary>
        /// Builds the title tip from the card's title and its description for the pile the node is
        /// displaying, with the card's current target. Concat is lazy, so card.HoverTips is only
        /// enumerated when the tip set iterates the result.
        /// </summary>
        internal static IEnumerable<IHoverTip> BuildTips(NCard cardNode, CardModel card)
        {
            var title = new HoverTip(
                card.TitleLocString,
                card.GetDescriptionForPile(cardNode.DisplayingPile, card.CurrentTarget));

            return new IHoverTip[] { title }.Concat(card.HoverTips);
        }
    }

    /// <summary>
    /// Runs after every read of Rarity from anywhere in the game, so each check below is ordered
    /// from cheapest to most expensive.
    /// </summary>
    [HarmonyPatch(typeof(CardModel), nameof(CardModel.Rarity), MethodType.Getter)]
    internal static class CardUiModeSpoofPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CardModel __instance, ref CardRarity __result)
        {
            // Cards that are really Ancient need nothing, and returning here also skips the stack
            // walk.
            if (__result == CardRarity.Ancient)
            {
                return;
            }

            string cardTypeName = __instance.GetType().FullName ?? __instance.GetType().Name;
            if (!FrameReplacementRegistry.ShouldSpoofAncientUi(cardTypeName))
            {
                return;
            }

            // The stack inspection runs last because it costs the most and is only needed for
            // flagged card types.
            if (ShouldSpoofForUi())
            {
                __result = CardRarity.Ancient;
            }
        }

        /// <summary>
        /// A frame matches when its declaring type's full name starts with one of these namespaces,
        /// which covers nested types declared inside those classes as well.
        /// </summary>
        private static readonly string[] AllowedTypePrefixes =
        [
            "MegaCrit.Sts2.Core.Nodes.Cards.",
            "MegaCrit.Sts2.Core.Nodes.HoverTips."
        ];

        /// <summary>
        /// These two types sit outside the prefixed namespaces, so they are matched by exact
        /// ordinal name instead.
        /// </summary>
        private static readonly string[] AllowedExactTypes =
        [
            "MegaCrit.Sts2.Core.Nodes.Screens.Shops.NMerchantCard",
            "MegaCrit.Sts2.Core.Nodes.Screens.RunHistoryScreen.NDeckHistoryEntry"
        ];

        /// <summary>
        /// Walks the current stack from the innermost frame outward and returns true at the first
        /// frame whose declaring type is on either list. For example, a Rarity read made by a
        /// method of MegaCrit.Sts2.Core.Nodes.Cards.NCard matches the first prefix. A read from a
        /// model method also matches if any caller further up is a card node. Frames without a
        /// method or type name are skipped.
        /// </summary>
        internal static bool ShouldSpoofForUi()
        {
            try
            {
                var frames = new System.Diagnostics.StackTrace(false).GetFrames() ?? [];
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    var declaringType = method?.DeclaringType;
                    var fullName = declaringType?.FullName;
                    if (string.IsNullOrWhiteSpace(fullName))
                    {
                        continue;
                    }

                    if (AllowedExactTypes.Any(typeName => string.Equals(fullName, typeName, StringComparison.Ordinal)))
                    {
                        return true;
                    }

                    if (AllowedTypePrefixes.Any(prefix => fullName.StartsWith(prefix, StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed inspection is logged and treated as a non-UI caller, so the real rarity
                // is kept.
                GD.PushWarning($"[{MainFile.ModId}] CardUiModeSpoofPatch stack inspect failed: {ex.Message}");
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(NTinyCard), "GetBannerColor")]
    internal static class TinyCardBannerColorPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref Color __result, CardRarity rarity)
        {
            // Depends only on the rarity argument and the stack test. It never consults the frame
            // registry: a flagged card reaches it as Ancient through the Rarity postfix, and so
            // does a card that is really Ancient.
            if (rarity != CardRarity.Ancient || !CardUiModeSpoofPatch.ShouldSpoofForUi())
            {
                return;
            }

            // Replaces the banner colour with a fixed, fully opaque colour.
            __result = new Color(0.82f, 0.68f, 0.34f, 1f);
        }
    }

    [HarmonyPatch]
    internal static class FramePatch
    {
        /// <summary>
        /// Unique child name used to find and reuse the inserted text-background overlay under the
        /// card body, and to remove it again.
        /// </summary>
        private const string NormalTextBackgroundOverlayNodeName = "__ProjectExportNormalTextBackgroundOverlay";
        private static readonly BindingFlags InstanceBindings = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Private NCard fields are read by reflection. GetField yields null when a field is
        /// absent, and every use goes through ?. or a type test, so a missing field just skips that
        /// layer.
        /// </summary>
        private static readonly FieldInfo PortraitField = typeof(NCard).GetField("_portrait", InstanceBindings);
        private static readonly FieldInfo AncientPortraitField = typeof(NCard).GetField("_ancientPortrait", InstanceBindings);
        private static readonly FieldInfo FrameField = typeof(NCard).GetField("_frame", InstanceBindings);
        private static readonly FieldInfo BannerField = typeof(NCard).GetField("_banner", InstanceBindings);
        private static readonly FieldInfo PortraitBorderField = typeof(NCard).GetField("_portraitBorder", InstanceBindings);
        private static readonly FieldInfo EnergyIconField = typeof(NCard).GetField("_energyIcon", InstanceBindings);
        /// <summary>
        /// Created once on first need and shared by every card that hides its normal text
        /// background.
        /// </summary>
        private static Texture2D _normalTextBackgroundCoverTexture;

        /// <summary>
        /// Reapplies the overrides after every visual refresh, so the game's own refresh cannot
        /// leave the original art in place. pileType and previewMode are not used.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(NCard), nameof(NCard.UpdateVisuals))]
        private static void UpdateVisualsPostfix(NCard __instance, PileType pileType, CardPreviewMode previewMode)
        {
            ApplyOverrides(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(NCard), "_EnterTree")]
        private static void EnterTreePostfix(NCard __instance)
        {
            ApplyOverrides(__instance);
        }

        /// <summary>
        /// The order of steps matters. ApplyAncientModeState sets which mode's layers are shown and
        /// fills empty ancient layers with default art. ApplyLayer then swaps in configured art,
        /// leaving each layer's visibility as the mode step set it. ApplyFrameLayerVisibilityState
        /// runs afterwards so explicit visibility flags override the mode step. The ancient
        /// border, banner and highlight get the same paths as their normal counterparts.
        /// </summary>
        private static void ApplyOverrides(NCard cardNode)
        {
            var model = cardNode.Model;
            if (model == null)
            {
                return;
            }

            var modelTypeName = model.GetType().FullName ?? model.GetType().Name;
            if (!FrameReplacementRegistry.TryGetEntry(modelTypeName, out var entry))
            {
                return;
            }

            ApplyAncientModeState(cardNode, entry);
            ApplyLayer(FrameField, cardNode, entry.Frame, entry.FrameMaterial);
            ApplyLayer(BannerField, cardNode, entry.BannerTexture, entry.BannerMaterial);
            ApplyLayer(PortraitBorderField, cardNode, entry.PortraitBorder, entry.PortraitBorderMaterial);
            // The empty material path means ApplyLayer never replaces the energy icon's material.
            ApplyLayer(EnergyIconField, cardNode, entry.EnergyIcon, string.Empty);
            ApplyLayer(FindTextureRectField(cardNode, "CardHighlight"), entry.Highlight, entry.HighlightMaterial);
            ApplyLayer(FindTextureRectNode(cardNode, "AncientBorder"), entry.Frame, entry.FrameMaterial);
            ApplyLayer(FindTextureRectNode(cardNode, "AncientBanner"), entry.BannerTexture, entry.BannerMaterial);
            ApplyLayer(FindTextureRectNode(cardNode, "AncientTextBg"), entry.AncientTextBackground, entry.TextBackgroundMaterial);
            ApplyLayer(FindTextureRectNode(cardNode, "AncientHighlight"), entry.Highlight, entry.HighlightMaterial);
            ApplyFrameLayerVisibilityState(cardNode, entry);
            ApplyInfectionOverlayVisibility(cardNode, entry);
        }

        /// <summary>
        /// Shows the normal portrait, frame, banner, portrait border and highlight when not in
        /// ancient mode, and shows their ancient counterparts when it is. A Fire sprite, if
        /// present, plays only in ancient mode. The ancient portrait comes from its field when that
        /// exists, otherwise from a node search.
        /// </summary>
        private static void ApplyAncientModeState(NCard cardNode, FrameReplacementRegistry.FrameReplacementEntry entry)
        {
            bool useAncient = IsAncientUiEnabled(cardNode, entry);
            var normalPortrait = PortraitField?.GetValue(cardNode) as TextureRect;
            var ancientPortrait = AncientPortraitField?.GetValue(cardNode) as TextureRect ?? FindTextureRectNode(cardNode, "AncientPortrait");
            var normalFrame = FrameField?.GetValue(cardNode) as TextureRect;
            var normalBanner = BannerField?.GetValue(cardNode) as TextureRect;
            var normalPortraitBorder = PortraitBorderField?.GetValue(cardNode) as TextureRect;
            var normalHighlight = FindTextureRectField(cardNode, "CardHighlight");

            var ancientBorder = FindTextureRectNode(cardNode, "AncientBorder");
            var ancientBanner = FindTextureRectNode(cardNode, "AncientBanner");
            var ancientTextBackground = FindTextureRectNode(cardNode, "AncientTextBg");
            var ancientHighlight = FindTextureRectNode(cardNode, "AncientHighlight");
            // Searches the whole card subtree by name and keeps the result only if it is an
            // AnimatedSprite2D.
            var fire = FindNodeByName(cardNode, "Fire") as AnimatedSprite2D;

            SetVisible(normalPortrait, !useAncient);
            SetVisible(normalFrame, !useAncient);
            SetVisible(normalBanner, !useAncient);
            SetVisible(normalPortraitBorder, !useAncient);
            SetVisible(normalHighlight, !useAncient);
            SetVisible(ancientPortrait, useAncient);

            SetVisible(ancientBorder, useAncient);
            SetVisible(ancientBanner, useAncient);
            SetVisible(ancientTextBackground, useAncient);
            SetVisible(ancientHighlight, useAncient);

            if (fire != null)
            {
                fire.Visible = useAncient;
                if (useAncient)
                {
                    fire.Play();
                }
                else
                {
                    fire.Stop();
                }
            }

            if (useAncient)
            {
                // Default game art is loaded only into empty ancient layers. Entry art written by
                // ApplyLayer on an earlier pass is therefore not overwritten, and ApplyLayer
                // replaces these defaults later in the same pass.
                if (ancientBorder != null && ancientBorder.Texture == null)
                {
                    ancientBorder.Texture = GD.Load<Texture2D>("res://images/atlases/compressed.sprites/card_template/ancient_card_border.tres");
                }

                if (ancientBanner != null && ancientBanner.Texture == null)
                {
                    ancientBanner.Texture = GD.Load<Texture2D>("res://images/atlases/ui_atlas.sprites/card/ancient_banner.tres");
                }

                if (ancientBanner != null && ancientBanner.Material == null)
                {
                    ancientBanner.Material = GD.Load<Material>("res://materials/cards/banners/card_banner_ancient_mat.tres");
                }

                if (ancientTextBackground != null && ancientTextBackground.Texture == null)
                {
                    // The default ancient text panel depends on the card type; see
                    // ResolveAncientTextBackgroundPath.
                    ancientTextBackground.Texture = GD.Load<Texture2D>(ResolveAncientTextBackgroundPath(cardNode.Model));
                }

                if (ancientHighlight != null && ancientHighlight.Texture == null)
                {
                    ancientHighlight.Texture = GD.Load<Texture2D>("res://images/atlases/compressed.sprites/card_template/card_highlight_ancient.tres");
                }
            }
        }

        /// <summary>
        /// Each nullable flag left null keeps the state that earlier steps set. A set flag applies
        /// to the active mode's layer and always hides the other mode's layer. Example:
        /// FrameVisible true outside ancient mode shows the normal frame and hides AncientBorder,
        /// while false hides both.
        /// </summary>
        private static void ApplyFrameLayerVisibilityState(NCard cardNode, FrameReplacementRegistry.FrameReplacementEntry entry)
        {
            bool useAncient = IsAncientUiEnabled(cardNode, entry);
            var normalFrame = FrameField?.GetValue(cardNode) as TextureRect;
            var normalBanner = BannerField?.GetValue(cardNode) as TextureRect;
            var normalPortraitBorder = PortraitBorderField?.GetValue(cardNode) as TextureRect;
            var normalEnergyIcon = EnergyIconField?.GetValue(cardNode) as TextureRect;
            var normalHighlight = FindTextureRectField(cardNode, "CardHighlight");
            var ancientBorder = FindTextureRectNode(cardNode, "AncientBorder");
            var ancientBanner = FindTextureRectNode(cardNode, "AncientBanner");
            var ancientTextBackground = FindTextureRectNode(cardNode, "AncientTextBg");
            var ancientHighlight = FindTextureRectNode(cardNode, "AncientHighlight");
            var typePlaque = FindCardBodyControl(cardNode, "TypePlaque");
            var typeLabel = FindCardBodyControl(cardNode, "TypeLabel");
            var description = FindCardBodyControl(cardNode, "DescriptionLabel");

            if (entry.FrameVisible.HasValue)
            {
                SetVisible(normalFrame, entry.FrameVisible.Value && !useAncient);
                SetVisible(ancientBorder, entry.FrameVisible.Value && useAncient);
            }

            if (entry.BannerVisible.HasValue)
            {
                SetVisible(normalBanner, entry.BannerVisible.Value && !useAncient);
                SetVisible(ancientBanner, entry.BannerVisible.Value && useAncient);
            }

            // Ancient mode uses the scene's own AncientTextBg, whereas normal mode uses the
            // inserted overlay.
            if (useAncient)
            {
                // A card can switch mode between calls, so any overlay left over from normal mode
                // is dropped here.
                RemoveNormalTextBackgroundOverlay(cardNode);

                if (entry.TextBackgroundVisible.HasValue)
                {
                    SetVisible(ancientTextBackground, entry.TextBackgroundVisible.Value);
                }
            }
            else
            {
                ApplyNormalTextBackgroundState(cardNode, entry);
            }

            if (entry.PortraitBorderVisible.HasValue)
            {
                SetVisible(normalPortraitBorder, entry.PortraitBorderVisible.Value && !useAncient);
            }

            // The energy icon has only a normal layer, so its flag applies in both modes.
            if (entry.EnergyIconVisible.HasValue)
            {
                SetVisible(normalEnergyIcon, entry.EnergyIconVisible.Value);
            }

            if (entry.HighlightVisible.HasValue)
            {
                SetVisible(normalHighlight, entry.HighlightVisible.Value && !useAncient);
                SetVisible(ancientHighlight, entry.HighlightVisible.Value && useAncient);
            }

            // Missing flags default to shown, but these controls are only touched when at least
            // one of the two flags is set.
            bool typePlaqueVisible = entry.TypePlaqueVisible ?? true;
            bool typeLabelVisible = entry.TypeLabelVisible ?? true;

            if (entry.TypePlaqueVisible.HasValue || entry.TypeLabelVisible.HasValue)
            {
                ApplyTypePlaqueSurfaceVisibility(typePlaque, typePlaqueVisible, typeLabelVisible);
                SetVisible(typeLabel, typeLabelVisible);
            }

            if (entry.DescriptionVisible.HasValue)
            {
                SetVisible(description, entry.DescriptionVisible.Value);
            }
        }

        /// <summary>
        /// Does nothing unless the entry sets a flag. Any CanvasItem named Infection anywhere under
        /// the card is affected.
        /// </summary>
        private static void ApplyInfectionOverlayVisibility(NCard cardNode, FrameReplacementRegistry.FrameReplacementEntry entry)
        {
            if (!entry.InfectionOverlayVisible.HasValue)
            {
                return;
            }

            if (FindNodeByName(cardNode, "Infection") is CanvasItem infectionOverlay)
            {
                infectionOverlay.Visible = entry.InfectionOverlayVisible.Value;
            }
        }

        /// <summary>
        /// A UiMode of "Ancient" in any letter case forces ancient mode. Otherwise Rarity is read
        /// through the patched getter, so the result can be the spoofed Ancient when the stack
        /// passes through an allowed type.
        /// </summary>
        private static bool IsAncientUiEnabled(NCard cardNode, FrameReplacementRegistry.FrameReplacementEntry entry)
        {
            if (string.Equals(entry.UiMode, "Ancient", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var model = cardNode.Model;
            return model != null && model.Rarity == CardRarity.Ancient;
        }

        /// <summary>
        /// Returns silently when the field is missing, or when its value is null or not a
        /// TextureRect.
        /// </summary>
        private static void ApplyLayer(FieldInfo field, NCard cardNode, string texturePath, string materialPath)
        {
            if (field?.GetValue(cardNode) is not TextureRect textureRect)
            {
                return;
            }

            ApplyLayer(textureRect, texturePath, materialPath);
        }

        /// <summary>
        /// A blank path or a failed load leaves the current texture or material untouched. The
        /// layer's visibility is left as it is.
        /// </summary>
        private static void ApplyLayer(TextureRect textureRect, string texturePath, string materialPath)
        {
            if (textureRect == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(texturePath))
            {
                var texture = GD.Load<Texture2D>(texturePath);
                if (texture != null)
                {
                    textureRect.Texture = texture;
                }
            }

            if (!string.IsNullOrWhiteSpace(materialPath))
            {
                var material = GD.Load<Material>(materialPath);
                if (material != null)
                {
                    textureRect.Material = material;
                }
            }
        }

        /// <summary>
        /// The visibility flag defaults to true. When visible, the overlay shows the configured
        /// text-background texture with an optional material. With no configured path the texture
        /// stays null and the overlay is hidden, leaving the scene's own panel as it is. When
        /// hidden, the solid cover texture is drawn over the original panel instead. The material
        /// is reset on every call.
        /// </summary>
        private static void ApplyNormalTextBackgroundState(NCard cardNode, FrameReplacementRegistry.FrameReplacementEntry entry)
        {
            var overlay = EnsureNormalTextBackgroundOverlay(cardNode);
            if (overlay == null)
            {
                return;
            }

            bool visible = entry.TextBackgroundVisible ?? true;
            Texture2D texture = null;
            Material material = null;
            if (visible)
            {
                if (!string.IsNullOrWhiteSpace(entry.AncientTextBackground))
                {
                    texture = GD.Load<Texture2D>(entry.AncientTextBackground);
                    if (!string.IsNullOrWhiteSpace(entry.TextBackgroundMaterial))
                    {
                        material = GD.Load<Material>(entry.TextBackgroundMaterial);
                    }
                }
            }
            else
            {
                texture = GetOrCreateNormalTextBackgroundCoverTexture();
            }

            overlay.Texture = texture;
            overlay.Material = material;
            overlay.Visible = texture != null;
        }

        /// <summary>
        /// Returns null when the card has no body. An existing overlay is reused and re-laid out on
        /// each call, because the description label's size can change between refreshes.
        /// </summary>
        private static TextureRect EnsureNormalTextBackgroundOverlay(NCard cardNode)
        {
            var body = cardNode.Body;
            if (body == null)
            {
                return null;
            }

            var existing = body.GetNodeOrNull<TextureRect>(NormalTextBackgroundOverlayNodeName);
            if (existing != null)
            {
                UpdateNormalTextBackgroundOverlayLayout(body, existing);
                return existing;
            }

            var overlay = new TextureRect
            {
                Name = NormalTextBackgroundOverlayNodeName,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                TextureFilter = CanvasItem.TextureFilterEnum.Linear,
                Visible = false
            };

            // The node is added under its fixed name with no internal mode, so GetNodeOrNull can
            // find it by that name on later calls.
            body.AddChild(overlay, forceReadableName: false, Node.InternalMode.Disabled);
            var descriptionLabel = FindControlNode(body, "DescriptionLabel");
            if (descriptionLabel != null)
            {
                // Moves the overlay to the description label's reported index, clamped to be
                // non-negative. Earlier siblings draw first in Godot, so this puts the overlay
                // under a label that shares the body as parent.
                int insertIndex = Math.Max(0, descriptionLabel.GetIndex());
                body.MoveChild(overlay, insertIndex);
            }

            UpdateNormalTextBackgroundOverlayLayout(body, overlay);
            return overlay;
        }

        /// <summary>
        /// Pads the description label's rectangle and widens it to take in the type plaque.
        /// Example: a label at (20,300) sized (260,120) gives left 6, top 282, right 294, bottom
        /// 432. A plaque at (100,270) sized (100,30) raises top to 252, and the overlay becomes
        /// (6,252) sized (288,180). The plaque never extends the bottom edge, and neither dimension
        /// is allowed below 1.
        /// </summary>
        private static void UpdateNormalTextBackgroundOverlayLayout(Control body, TextureRect overlay)
        {
            var descriptionLabel = FindControlNode(body, "DescriptionLabel");
            var typePlaque = FindControlNode(body, "TypePlaque");
            if (descriptionLabel == null)
            {
                return;
            }

            var descriptionPosition = descriptionLabel.Position;
            var descriptionSize = descriptionLabel.Size;
            float left = descriptionPosition.X - 14f;
            float top = descriptionPosition.Y - 18f;
            float right = descriptionPosition.X + descriptionSize.X + 14f;
            float bottom = descriptionPosition.Y + descriptionSize.Y + 12f;

            if (typePlaque != null)
            {
                left = Mathf.Min(left, typePlaque.Position.X - 18f);
                top = Mathf.Min(top, typePlaque.Position.Y - 18f);
                right = Mathf.Max(right, typePlaque.Position.X + typePlaque.Size.X + 18f);
            }

            overlay.Position = new Vector2(left, top);
            overlay.Size = new Vector2(Mathf.Max(1f, right - left), Mathf.Max(1f, bottom - top));
        }

        private static void RemoveNormalTextBackgroundOverlay(NCard cardNode)
        {
            var overlay = cardNode.Body?.GetNodeOrNull<TextureRect>(NormalTextBackgroundOverlayNodeName);
            // QueueFree defers deletion to the end of the frame rather than removing the node at
            // once.
            overlay?.QueueFree();
        }

        private static Texture2D GetOrCreateNormalTextBackgroundCoverTexture()
        {
            if (_normalTextBackgroundCoverTexture != null)
            {
                return _normalTextBackgroundCoverTexture;
            }

            // A tiny single-colour image is enough because the overlay's Scale stretch mode
            // stretches it over the whole panel area.
            var image = Image.CreateEmpty(8, 8, false, Image.Format.Rgba8);
            image.Fill(new Color(0.11f, 0.10f, 0.08f, 0.92f));
            _normalTextBackgroundCoverTexture = ImageTexture.CreateFromImage(image);
            return _normalTextBackgroundCoverTexture;
        }

        /// <summary>
        /// The plaque stays rendered whenever either the plaque or the label should show. If only
        /// the label should show, the plaque's SelfModulate alpha goes to 0; SelfModulate does not
        /// pass to children, so the plaque's own drawing disappears while its children still draw.
        /// </summary>
        private static void ApplyTypePlaqueSurfaceVisibility(Control typePlaque, bool plaqueVisible, bool labelVisible)
        {
            if (typePlaque == null)
            {
                return;
            }

            bool shouldRender = plaqueVisible || labelVisible;
            SetVisible(typePlaque, shouldRender);

            typePlaque.SelfModulate = plaqueVisible
                ? Colors.White
                : Colors.Transparent;
        }

        private static Control FindCardBodyControl(NCard cardNode, string nodeName)
        {
            var body = cardNode.Body;
            return body == null ? null : FindControlNode(body, nodeName);
        }

        /// <summary>
        /// Depth-first, pre-order, case-insensitive search that returns the first matching Control,
        /// or null when nothing matches.
        /// </summary>
        private static Control FindControlNode(Node root, string nodeName)
        {
            foreach (Node child in root.GetChildren())
            {
                if (child is Control control && string.Equals(control.Name.ToString(), nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    return control;
                }

                var found = FindControlNode(child, nodeName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as FindControlNode, but it accepts a node of any type.
        /// </summary>
        private static Node FindNodeByName(Node root, string nodeName)
        {
            foreach (Node child in root.GetChildren())
            {
                if (string.Equals(child.Name.ToString(), nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }

                var found = FindNodeByName(child, nodeName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first TextureRect-typed field whose name contains the given text, ignoring
        /// case. GetFields does not promise any order, so several matching fields would make the
        /// choice unpredictable. Returns null when the field's value is null.
        /// </summary>
        private static TextureRect FindTextureRectField(NCard cardNode, string partialName)
        {
            foreach (FieldInfo field in cardNode.GetType().GetFields(InstanceBindings))
            {
                if (!typeof(TextureRect).IsAssignableFrom(field.FieldType))
                {
                    continue;
                }

                if (field.Name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                return field.GetValue(cardNode) as TextureRect;
            }

            return null;
        }

        /// <summary>
        /// A node with the right name but another type does not match, and the search continues
        /// into its children.
        /// </summary>
        private static TextureRect FindTextureRectNode(Node root, string nodeName)
        {
            foreach (Node child in root.GetChildren())
            {
                if (child is TextureRect textureRect && string.Equals(textureRect.Name.ToString(), nodeName, StringComparison.OrdinalIgnoreCase))
                {
                    return textureRect;
                }

                var found = FindTextureRectNode(child, nodeName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static void SetVisible(CanvasItem item, bool visible)
        {
            if (item != null)
            {
                item.Visible = visible;
            }
        }

        /// <summary>
        /// A null model and every type other than Attack or Power fall back to the skill panel.
        /// </summary>
        private static string ResolveAncientTextBackgroundPath(CardModel model)
        {
            if (model == null)
            {
                return "res://images/atlases/compressed.sprites/card_template/ancient_card_text_bg_skill.tres";
            }

            return model.Type switch
            {
                CardType.Attack => "res://images/atlases/compressed.sprites/card_template/ancient_card_text_bg_attack.tres",
                CardType.Power => "res://images/atlases/compressed.sprites/card_template/ancient_card_text_bg_power.tres",
                _ => "res://images/atlases/compressed.sprites/card_template/ancient_card_text_bg_skill.tres"
            };
        }
    }
}
