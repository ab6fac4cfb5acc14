/*
 * After the inspect screen updates its displayed card, it shows hover tips for cards on the
 * tooltip target list. Private fields of the screen are read through Harmony field refs, and the
 * card's model type full name serves as the lookup id.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens;

namespace mivira;

[HarmonyPatch(typeof(NInspectCardScreen), nameof(NInspectCardScreen.UpdateCardDisplay))]
internal static class InspectCardHoverTooltipPatch
{
    private static readonly AccessTools.FieldRef<NInspectCardScreen, NCard?> CardField =
        AccessTools.FieldRefAccess<NInspectCardScreen, NCard?>("_card");

    private static readonly AccessTools.FieldRef<NInspectCardScreen, Control?> HoverTipRectField =
        AccessTools.FieldRefAccess<NInspectCardScreen, Control?>("_hoverTipRect");

    [HarmonyPostfix]
    private static void UpdateCardDisplayPostfix(NInspectCardScreen __instance)
    {
        var card = CardField(__instance);
        var model = card?.Model;
        if (model == null)
        {
            return;
        }

        // The full type name, including its namespace, is the id format the tooltip registry
        // expects; the short name is used only when FullName is null.
        var modelTypeName = model.GetType().FullName ?? model.GetType().Name;
        if (!HoverTooltipTargetRegistry.ShouldShowFor(modelTypeName))
        {
            return;
        }

        var hoverTipRect = HoverTipRectField(__instance);
        // Existing tips are cleared before new ones are built, so each display update leaves only
        // this card's set on screen.
        NHoverTipSet.Clear();
        var tips = CardHoverTooltipPatch.BuildTips(card!, model);
        var hoverTipSet = NHoverTipSet.CreateAndShow(
            __instance,
            tips,
            HoverTipAlignment.Left);
        // The set is first created left-aligned and then realigned against the screen's private
        // hover tip rect.
        hoverTipSet.SetAlignment(
            hoverTipRect,
            HoverTip.GetHoverTipAlignment(__instance, 0.75f));
    }
}
