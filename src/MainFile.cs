/*
 * Mod entry point, run through the ModInitializer attribute. It preloads the JSON-backed
 * registries, then applies every Harmony patch in the assembly under ModId.
 */
using System.Runtime.CompilerServices;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens;

namespace mivira;

[ModInitializer(nameof(Initialize))]
public partial class MainFile : Node
{
    internal const string ModId = "galdador.2";

    public static void Initialize()
    {
        var harmony = new Harmony(ModId);
        // Loading happens before PatchAll, so the files are read before any patched method can
        // run. Each registry would also load itself on first lookup.
        CardReplacementRegistry.EnsureLoaded();
        FrameReplacementRegistry.EnsureLoaded();
        TextReplacementRegistry.EnsureLoaded();
        HoverTooltipTargetRegistry.EnsureLoaded();
        harmony.PatchAll();
        GD.Print($"[{ModId}] initialized.");
    }
}
