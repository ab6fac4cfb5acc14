/*
 * Checks the finer rules behind the jobs: the BBCode built for formatted text, which calling types
 * see an Ancient rarity, how the normal-frame text background is sized and placed, and how the
 * four registries react to broken or missing JSON. Rarity is read from dynamically emitted types
 * whose full names copy game namespaces, because the tests show the patched getter's answer
 * changes with the caller. Registry reloads capture Console.Error as warnings and clear each
 * registry's private _loaded flag before calling EnsureLoaded.
 */
using System.Reflection;
using System.Reflection.Emit;
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;
using Xunit;

namespace mivira.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Name of the TextureRect added under the card body to hold the normal-frame text background.
    /// </summary>
    private const string Overlay = "__ProjectExportNormalTextBackgroundOverlay";

    /// <summary>
    /// One static module shared by all tests; DefineType throws on a repeated name, so each reader
    /// type name may be used only once per run.
    /// </summary>
    private static readonly ModuleBuilder Readers =
        AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Readers"), AssemblyBuilderAccess.Run).DefineDynamicModule("Readers");

    public RuleTests() => Game.Start();

    [Fact]
    public void FormattedText_NestsFlagsInOrderEscapesBracketsMergesSpansAndCutsThemAtTheEnd()
    {
        var overlay = Game.Show(new TextCard()).Find<RichTextLabel>("__ProjectExportDescriptionFormatOverlay");

        // The first span nests its flags in a fixed order and closes them in reverse; literal
        // brackets become [lb] and [rb], and the underline on "now" is closed before [/center].
        Assert.Equal(
            "[center][bgcolor=#FFF59D][font_size=20][color=#FFFFFF][s][u][b]Deal[/b][/u][/s][/color][/font_size][/bgcolor]"
            + " [color=#ff0000][lb]6[rb][/color] damage [u]now[/u][/center]",
            overlay.Text);
    }

    [Fact]
    public void Rarity_IsAncientOnlyForCardHoverTipMerchantAndDeckHistoryCode()
    {
        var card = new AncientUiCard();
        foreach (var reader in new[]
                 {
                     "MegaCrit.Sts2.Core.Nodes.Cards.Reader", "MegaCrit.Sts2.Core.Nodes.HoverTips.Reader",
                     "MegaCrit.Sts2.Core.Nodes.Screens.Shops.NMerchantCard",
                     "MegaCrit.Sts2.Core.Nodes.Screens.RunHistoryScreen.NDeckHistoryEntry",
                 })
        {
            // Types in the card and hover-tip namespaces, and these two exact screen types, all
            // see Ancient.
            Assert.Equal(CardRarity.Ancient, RarityReadBy(reader, card));
        }

        // Another type in the screens namespace still gets the card's Rare.
        Assert.Equal(CardRarity.Rare, RarityReadBy("MegaCrit.Sts2.Core.Nodes.Screens.Reader", card));
        // Only the ancient-listed card changes; an unlisted card stays Common even from a card
        // namespace.
        Assert.Equal(CardRarity.Common, RarityReadBy("MegaCrit.Sts2.Core.Nodes.Cards.PlainReader", new PlainCard()));
    }

    [Fact]
    public void NormalMode_KeepsAncientLayersHiddenAppliesFlagsAndTheTextBackgroundWrapsDescriptionAndPlaque()
    {
        var card = Game.Show(new NormalFrameCard());
        Assert.Equal("Frame,Banner", card.Shown("Frame", "AncientBorder", "PortraitBorder", "Banner", "AncientBanner", "AncientTextBg"));
        Assert.Equal("res://art/border.png", card.TexturePath("PortraitBorder"));

        // The overlay sits directly before DescriptionLabel, so it draws behind the text.
        var overlay = card.Body.Find<TextureRect>(Overlay);
        Assert.True(overlay.Visible);
        Assert.Equal("res://art/textbg.png", overlay.Texture?.ResourcePath);
        Assert.Equal("res://art/textbg.tres", overlay.Material?.ResourcePath);
        Assert.Equal(card.Find<Control>("DescriptionLabel").GetIndex() - 1, overlay.GetIndex());
        Assert.Equal((new Vector2(-139f, 4f), new Vector2(278f, 198f)), (overlay.Position, overlay.Size));

        card.Find<Control>("TypePlaque").QueueFree();
        card.UpdateVisuals(PileType.Hand, CardPreviewMode.Normal);
        // Without the plaque the top moves from 4 to 42 and the height drops from 198 to 160, so
        // the bottom stays at 202 and the background only wraps the description.
        Assert.Equal((new Vector2(-139f, 42f), new Vector2(278f, 160f)), (overlay.Position, overlay.Size));

        var cover = Game.Show(new CoverCard()).Body.Find<TextureRect>(Overlay);
        Assert.True(cover.Visible);
        // This card's text background is an ImageTexture built in code rather than a loaded
        // resource path.
        Assert.IsType<ImageTexture>(cover.Texture);
    }

    [Fact]
    public void Registries_EmptyThemselvesOnBadJsonAndStayQuietWithoutFiles()
    {
        try
        {
            // Every registry file is given the broken JSON "{".
            var bad = Game.Registries.ToDictionary(file => file.Key, _ => "{");
            // Splitting on "WARNING:" gives one more piece than there are warnings, so 4 means one
            // warning per registry.
            Assert.Equal(4, Reload(bad).Split("WARNING:").Length - 1);
            Assert.False(AnyListed());

            // A res folder with no registry files produces no warnings at all and leaves every
            // registry empty.
            Assert.Equal(string.Empty, Reload(new Dictionary<string, string>()));
            Assert.False(AnyListed());
        }
        finally
        {
            // Points the working directory back at the original res folder and reloads from it, so
            // later tests find their entries again.
            Environment.CurrentDirectory = Game.Res;
            Reload(null);
        }

        Assert.True(AnyListed());
    }

    /// <summary>Reads the card's Rarity from a method of a type made under the given full name.</summary>
    private static CardRarity RarityReadBy(string typeName, CardModel card)
    {
        // The full name decides the namespace the Rarity getter sees as its caller.
        var type = Readers.DefineType(typeName, TypeAttributes.Public);
        var il = type.DefineMethod("Read", MethodAttributes.Public | MethodAttributes.Static, typeof(CardRarity), [typeof(CardModel)])
            .GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Callvirt, typeof(CardModel).GetProperty(nameof(CardModel.Rarity))!.GetMethod!);
        il.Emit(OpCodes.Ret);
        // CreateType bakes the type; the static Read method is then invoked with the card.
        return (CardRarity)type.CreateType().GetMethod("Read")!.Invoke(null, [card])!;
    }

    /// <summary>Loads the four registries anew from a res folder of these files, and gives what they warned.</summary>
    private static string Reload(Dictionary<string, string>? registries)
    {
        // Null skips writing files and reloads from whatever the working directory holds.
        if (registries != null)
        {
            Game.WriteRes(Directory.CreateTempSubdirectory("mivira-res").FullName, registries);
        }

        var console = Console.Error;
        var warnings = new StringWriter();
        Console.SetError(warnings);
        try
        {
            foreach (var registry in new[] { typeof(CardReplacementRegistry), typeof(FrameReplacementRegistry), typeof(TextReplacementRegistry), typeof(HoverTooltipTargetRegistry) })
            {
                // Clearing _loaded forces EnsureLoaded to read the files again instead of
                // returning early.
                registry.GetField("_loaded", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);
                registry.GetMethod("EnsureLoaded")!.Invoke(null, null);
            }
        }
        finally
        {
            // Console.Error is restored even when a reload throws, so later output is not
            // swallowed.
            Console.SetError(console);
        }

        return warnings.ToString();
    }

    /// <summary>
    /// True when any registry still holds its test card's entry.
    /// </summary>
    private static bool AnyListed() =>
        CardReplacementRegistry.TryGetTexture(typeof(ArtCard).FullName, out _)
        || FrameReplacementRegistry.TryGetEntry(typeof(CoverCard).FullName, out _)
        || TextReplacementRegistry.TryGetEntry(typeof(TextCard).FullName!, out _)
        || HoverTooltipTargetRegistry.ShouldShowFor(typeof(TipCard).FullName);
}
