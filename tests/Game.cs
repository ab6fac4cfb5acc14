/*
 * Writes a res folder of empty art files and registry JSON, makes it the current directory, and
 * starts the mod in the static constructor, keeping its printed output. Start is empty, so calling
 * it only forces that constructor to run. Show puts cards in the shared tree, and the Find,
 * TexturePath and Shown helpers read their layers by name. Parallel tests are off because all of
 * them share that tree and the current directory.
 */
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace mivira.Tests;

/// <summary>
/// Starts the mod once, as the game does, on res data written here. The registries load once per
/// process, so every test shares this data; each file starts with an entry without a card id,
/// which the registries skip.
/// </summary>
internal static class Game
{
    public static readonly string Res = Directory.CreateTempSubdirectory("mivira-res").FullName;
    public static readonly SceneTree Tree = new();
    /// <summary>
    /// Only standard output is captured; the stub's GD warnings and errors go to standard error and
    /// are missing from it.
    /// </summary>
    public static readonly string StartOutput;

    /// <summary>
    /// Each path becomes an empty file, which is enough for the stub's GD.Load, since it only
    /// checks that the file exists.
    /// </summary>
    private static readonly string[] Art =
    [
        "art/portrait.png", "art/frame.png", "art/frame.tres", "art/banner.png", "art/energy.png", "art/glow.png",
        "art/border.png", "art/textbg.png", "art/textbg.tres", "scenes/cards/card_canvas_group_mask_material.tres",
        "images/atlases/compressed.sprites/card_template/ancient_card_border.tres",
        "images/atlases/compressed.sprites/card_template/ancient_card_text_bg_power.tres",
        "images/atlases/compressed.sprites/card_template/card_highlight_ancient.tres",
        "images/atlases/ui_atlas.sprites/card/ancient_banner.tres",
        "materials/cards/banners/card_banner_ancient_mat.tres",
    ];

    /// <summary>
    /// Each key names a file under generated, and each value is the entries array; card ids are the
    /// full type names of the test cards at the end of this file.
    /// </summary>
    public static readonly Dictionary<string, string> Registries = new()
    {
        ["card_replacements"] = """
            [{"cardId":null},{"cardId":"mivira.Tests.ArtCard","texture":"res://art/portrait.png"},
             {"cardId":"mivira.Tests.StatusArtCard","texture":"res://art/portrait.png"}]
            """,
        ["frame_replacements"] = """
            [{"cardId":null},
             {"cardId":"mivira.Tests.AncientUiCard","uiMode":"ancient","frame":"res://art/frame.png",
              "frameMaterial":"res://art/frame.tres","frameVisible":true,"bannerTexture":"res://art/banner.png",
              "bannerVisible":false,"energyIcon":"res://art/energy.png","highlight":"res://art/glow.png",
              "highlightVisible":true,"textBackgroundVisible":false,"typePlaqueVisible":false,
              "typeLabelVisible":true,"infectionOverlayVisible":true},
             {"cardId":"mivira.Tests.NormalFrameCard","frame":"res://art/frame.png","frameVisible":true,
              "bannerTexture":"res://art/banner.png","portraitBorder":"res://art/border.png","portraitBorderVisible":false,
              "ancientTextBg":"res://art/textbg.png","textBackgroundMaterial":"res://art/textbg.tres"},
             {"cardId":"mivira.Tests.CoverCard","textBackgroundVisible":false},
             {"cardId":"mivira.Tests.TextCard","descriptionVisible":false}]
            """,
        ["text_replacements"] = """
            [{"cardId":null},
             {"cardId":"mivira.Tests.TextCard","titleText":"New Title","descriptionText":"New text","typeText":"Spell",
              "titleFormat":{"text":"New Title","spans":[{"start":0,"length":3,"flags":1}]},
              "descriptionFormat":{"text":"Deal [6] damage now","spans":[
                {"start":6,"length":2,"flags":16,"fontColor":"#FF0000"},{"start":0,"length":4,"flags":63,"fontSize":20},
                {"start":5,"length":1,"flags":16,"fontColor":"#ff0000"},{"start":16,"length":10,"flags":2}]}}]
            """,
        ["hover_tooltip_targets"] = """[{"cardId":null},{"cardId":"mivira.Tests.TipCard"}]""",
    };

    static Game()
    {
        WriteRes(Res, Registries);
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            ModLoader.Initialize(typeof(MainFile).Assembly);
        }
        finally
        {
            // Restored in finally, so a throwing initializer does not leave the console redirected
            // for every later test.
            Console.SetOut(console);
        }

        StartOutput = output.ToString();
    }

    public static void Start()
    {
    }

    public static void WriteRes(string folder, Dictionary<string, string> registries)
    {
        Directory.CreateDirectory(Path.Combine(folder, "generated"));
        foreach (var path in Art)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), string.Empty);
        }

        foreach (var (name, entries) in registries)
        {
            // For example, the key hover_tooltip_targets becomes
            // generated/hover_tooltip_targets.json holding
            // {"entries":[{"cardId":null},{"cardId":"mivira.Tests.TipCard"}]}; with $$, only
            // doubled braces interpolate.
            File.WriteAllText(Path.Combine(folder, "generated", name + ".json"), $$"""{"entries":{{entries}}}""");
        }

        Environment.CurrentDirectory = folder;
    }

    /// <summary>Puts a card of the model in the tree, then refreshes it for the pile.</summary>
    public static NCard Show(CardModel model, PileType pile = PileType.Hand)
    {
        var card = new NCard { Model = model };
        // Added before UpdateVisuals, so the card is in the tree and its _EnterTree has run before
        // its refresh.
        Tree.Root.AddChild(card);
        card.UpdateVisuals(pile, CardPreviewMode.Normal);
        return card;
    }

    /// <summary>
    /// A missing name gives null rather than an error, so the fault surfaces at the caller's first
    /// use; a node of another type throws on the cast.
    /// </summary>
    public static T Find<T>(this Node root, string name) where T : Node => (T)root.FindChild(name);

    public static string? TexturePath(this Node root, string name) => root.Find<TextureRect>(name).Texture?.ResourcePath;

    /// <summary>The names, among those given, of the layers that are visible.</summary>
    public static string Shown(this Node root, params string[] names) =>
        string.Join(",", names.Where(name => root.Find<CanvasItem>(name).Visible));
}

public sealed class ArtCard() : CardModel("Art", "Art.", CardType.Skill, CardRarity.Common);

public sealed class StatusArtCard() : CardModel("Burn", "Burn.", CardType.Status, CardRarity.Status);

/// <summary>
/// This card is Rare by its own data, while the frame registry gives it the ancient layout.
/// </summary>
public sealed class AncientUiCard() : CardModel("Relic", "Relic.", CardType.Power, CardRarity.Rare);

public sealed class NormalFrameCard() : CardModel("Framed", "Framed.", CardType.Attack, CardRarity.Uncommon);

public sealed class CoverCard() : CardModel("Covered", "Covered.", CardType.Skill, CardRarity.Common);

public sealed class TextCard() : CardModel("Old Title", "Old text.", CardType.Skill, CardRarity.Common);

/// <summary>
/// This and AncientCard appear in no registry, so they keep the default layers of their rarity.
/// </summary>
public sealed class PlainCard() : CardModel("Plain", "Plain.", CardType.Skill, CardRarity.Common);

public sealed class AncientCard() : CardModel("Elder", "Elder.", CardType.Attack, CardRarity.Ancient);

public sealed class TipCard() : CardModel("Tipped", "Hits.", CardType.Attack, CardRarity.Common)
{
    public override IEnumerable<IHoverTip> HoverTips => [new HoverTip(new LocString("Own"), "Own tip.")];

    /// <summary>
    /// The pile is part of the text, so Show with the default pile gives "Hits in Hand."
    /// </summary>
    public override string GetDescriptionForPile(PileType pile, object? target) => $"Hits in {pile}.";
}
