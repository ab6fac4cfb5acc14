/*
 * Exercises each job the mod performs by building the game's card nodes, screens and models,
 * running them, and reading back node visibility, texture and material paths, label text, colours
 * and hover-tip sets. Each test instance first runs Game.Start, and the tests rely on the
 * registries and Harmony patches it installs. Cards are either added to the scene tree by hand and
 * refreshed with UpdateVisuals, or shown through Game.Show, before their child nodes are looked up
 * by name. Two helpers read the tiny-card banner colour, one through a card and one by calling the
 * banner method straight from test code.
 */
using System.Reflection;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;
using MegaCrit.Sts2.Core.Nodes.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Screens;
using Xunit;

namespace mivira.Tests;

/// <summary>One test for each job in the mod's list, through the stand-in game's own objects.</summary>
public class JobTests
{
    /// <summary>
    /// Material path expected on PortraitCanvasGroup once a replacement portrait is drawn in the
    /// ancient layout.
    /// </summary>
    private const string Mask = "res://scenes/cards/card_canvas_group_mask_material.tres";
    /// <summary>
    /// Folder prefix of the game's own card template art, which layers with no configured
    /// replacement keep.
    /// </summary>
    private const string CardTemplate = "res://images/atlases/compressed.sprites/card_template/";
    /// <summary>
    /// Banner tint expected on a tiny card whose card asks for the ancient colour; compared by
    /// exact Color equality.
    /// </summary>
    private static readonly Color Gold = new(0.82f, 0.68f, 0.34f, 1f);

    /// <summary>
    /// xUnit builds a new instance per test, so every test begins from Game.Start.
    /// </summary>
    public JobTests() => Game.Start();

    [Fact]
    public void Start_LoadsTheRegistriesPatchesTheGameAndSaysSo()
    {
        // One assertion per registry proves each loaded at least its test card's entry.
        Assert.Contains("[galdador.2] initialized.", Game.StartOutput);
        Assert.True(CardReplacementRegistry.TryGetTexture(typeof(ArtCard).FullName, out _));
        Assert.True(FrameReplacementRegistry.TryGetEntry(typeof(CoverCard).FullName, out _));
        Assert.True(TextReplacementRegistry.TryGetEntry(typeof(TextCard).FullName!, out _));
        Assert.True(HoverTooltipTargetRegistry.ShouldShowFor(typeof(TipCard).FullName));
        // Names are built as DeclaringType.MethodName, so property getters appear as get_Rarity.
        var patched = Harmony.GetAllPatchedMethods().Select(method => $"{method.DeclaringType!.Name}.{method.Name}");
        // Ordinal sorting keeps the comparison independent of culture and patch order, and
        // Assert.Equal on the whole sequence fails on any extra or missing patch.
        Assert.Equal(
            ["CardModel.get_Rarity", "NCard.UpdateTypePlaqueSizeAndPosition", "NCard.UpdateVisuals", "NCard._EnterTree",
             "NCardHolder.CreateHoverTips", "NInspectCardScreen.UpdateCardDisplay", "NTinyCard.GetBannerColor"],
            patched.Order(StringComparer.Ordinal));
    }

    [Fact]
    public void Portrait_ShowsTheReplacementInTheAncientPortrait()
    {
        var card = new NCard { Model = new ArtCard() };
        Game.Tree.Root.AddChild(card);
        // The replacement texture is already in place after AddChild, before any UpdateVisuals
        // call.
        Assert.Equal("res://art/portrait.png", card.TexturePath("AncientPortrait"));

        card.UpdateVisuals(PileType.Hand, CardPreviewMode.Normal);
        // Among these eight nodes only the ancient portrait, ancient border and plain banner are
        // expected visible after the refresh.
        Assert.Equal(
            "AncientPortrait,AncientBorder,Banner",
            card.Shown("Portrait", "PortraitBorder", "Frame", "AncientPortrait", "AncientBorder", "AncientTextBg", "AncientBanner", "Banner"));
        Assert.Equal(CardTemplate + "ancient_card_border.tres", card.TexturePath("AncientBorder"));
        Assert.Equal(Mask, card.Find<CanvasGroup>("PortraitCanvasGroup").Material?.ResourcePath);
    }

    [Fact]
    public void TypePlaque_SitsAboveTheBottomOfListedCardsThatAreNotStatus()
    {
        // The plaque's bottom edge ends 14 units above half the default card height, the card's
        // lower edge when it is centred on its origin.
        var plaque = Game.Show(new ArtCard()).Find<Control>("TypePlaque");
        Assert.Equal(NCard.defaultSize.Y / 2 - plaque.Size.Y - 14f, plaque.Position.Y);

        var unlisted = Game.Show(new PlainCard()).Find<Control>("TypePlaque");
        // Status cards are left where an unlisted card puts its plaque, even when listed.
        Assert.Equal(unlisted.Position.Y, Game.Show(new StatusArtCard()).Find<Control>("TypePlaque").Position.Y);
    }

    [Fact]
    public void Frame_ShowsTheAncientLayersWithTheConfiguredArtAndFlags()
    {
        var card = Game.Show(new AncientUiCard());

        // Expected visible subset of the sixteen nodes, in the order they are asked for.
        Assert.Equal(
            "AncientPortrait,AncientBorder,EnergyIcon,AncientHighlight,Fire,TypePlaque,TypeLabel,DescriptionLabel,Infection",
            card.Shown("Portrait", "AncientPortrait", "Frame", "AncientBorder", "Banner", "AncientBanner", "PortraitBorder", "EnergyIcon",
                "CardHighlight", "AncientHighlight", "AncientTextBg", "Fire", "TypePlaque", "TypeLabel", "DescriptionLabel", "Infection"));
        Assert.True(card.Find<AnimatedSprite2D>("Fire").IsPlaying());
        Assert.Equal("res://art/frame.png", card.TexturePath("AncientBorder"));
        Assert.Equal("res://art/frame.tres", card.Find<TextureRect>("AncientBorder").Material?.ResourcePath);
        Assert.Equal("res://art/banner.png", card.TexturePath("AncientBanner"));
        Assert.Equal("res://materials/cards/banners/card_banner_ancient_mat.tres", card.Find<TextureRect>("AncientBanner").Material?.ResourcePath);
        Assert.Equal(CardTemplate + "ancient_card_text_bg_power.tres", card.TexturePath("AncientTextBg"));
        Assert.Equal("res://art/energy.png", card.TexturePath("EnergyIcon"));
        Assert.Equal("res://art/glow.png", card.TexturePath("AncientHighlight"));
        // The plaque is hidden by alpha 0 rather than Visible, so TypeLabel still counts as shown
        // above.
        Assert.Equal(0f, card.Find<Control>("TypePlaque").SelfModulate.A);
    }

    [Fact]
    public void Rarity_IsAncientToTheGamesCardCodeForAnAncientUiCard()
    {
        // Read from test code the getter gives the card's own Rare, yet the tiny banner, asked
        // from game code, still turns gold.
        Assert.Equal(CardRarity.Rare, new AncientUiCard().Rarity);
        Assert.Equal(Gold, TinyBanner(new AncientUiCard()));
    }

    [Fact]
    public void TinyCardBanner_IsGoldOnlyWhenCardCodeAsksForTheAncientColour()
    {
        Assert.Equal(Gold, TinyBanner(new AncientCard()));
        // A card with no ancient request gets exactly the Common banner colour.
        Assert.Equal(BannerColor(CardRarity.Common), TinyBanner(new PlainCard()));
        // Calling the banner method directly from test code with Ancient does not give gold, so
        // the gold depends on who asks, not on the rarity alone.
        Assert.NotEqual(Gold, BannerColor(CardRarity.Ancient));
    }

    [Fact]
    public void Text_ReplacesTheLabelsDrawsFormattedTextAndRestoresUnlistedCards()
    {
        var card = Game.Show(new TextCard());

        Assert.Equal("Spell", card.Find<Label>("TypeLabel").Text);
        Assert.Equal("[center]New text[/center]", card.Find<RichTextLabel>("DescriptionLabel").Text);
        Assert.Equal("New Title", card.Find<Label>("TitleLabel").Text);
        // The formatted title is drawn by a RichTextLabel overlay, while TitleLabel keeps the
        // plain text.
        var title = card.Find<RichTextLabel>("__ProjectExportTitleFormatOverlay");
        Assert.Equal("[center][b]New[/b] Title[/center]", title.Text);
        // Of these four nodes only the title overlay is expected visible.
        Assert.Equal(
            "__ProjectExportTitleFormatOverlay",
            card.Shown("TitleLabel", "__ProjectExportTitleFormatOverlay", "DescriptionLabel", "__ProjectExportDescriptionFormatOverlay"));

        // Swapping to an unlisted card and refreshing must remove both overlays and show the
        // original labels again.
        card.Model = new PlainCard();
        card.UpdateVisuals(PileType.Hand, CardPreviewMode.Normal);
        Assert.Null(card.FindChild("__ProjectExportTitleFormatOverlay"));
        Assert.Null(card.FindChild("__ProjectExportDescriptionFormatOverlay"));
        Assert.Equal("TitleLabel,DescriptionLabel", card.Shown("TitleLabel", "DescriptionLabel"));
    }

    [Fact]
    public void HolderHover_ShowsATitleTipBeforeTheCardsOwnTips()
    {
        // NHoverTipSet.Shown is static, so it is cleared first for Assert.Single to see only this
        // hover's set.
        NHoverTipSet.Clear();
        var holder = new NCardHolder { Position = new Vector2(200f, 600f), Size = NCard.defaultSize };
        Game.Tree.Root.AddChild(holder);
        holder.SetCard(new NCard { Model = new TipCard() });
        // The pile passed here turns up in the title tip text as "Hits in Discard".
        holder.CardNode!.UpdateVisuals(PileType.Discard, CardPreviewMode.Normal);

        holder.OnMouseEntered();
        var set = Assert.Single(NHoverTipSet.Shown);
        // The title tip comes first, followed by the card's own tip.
        Assert.Equal(["Tipped: Hits in Discard.", "Own: Own tip."], set.Tips.Select(tip => $"{tip.Title}: {tip.Description}"));
        Assert.Same(holder, set.AlignedTo);
        Assert.Equal(HoverTipAlignment.Right, set.Alignment);
    }

    [Fact]
    public void InspectScreen_ShowsTheTitleTipSetOnTheLeftOfItsHoverTipRect()
    {
        var screen = new NInspectCardScreen();
        Game.Tree.Root.AddChild(screen);
        screen.Open(new TipCard());

        var set = Assert.Single(NHoverTipSet.Shown);
        // Opened outside any pile, the title tip reads "Hits in None".
        Assert.Equal(["Tipped: Hits in None.", "Own: Own tip."], set.Tips.Select(tip => $"{tip.Title}: {tip.Description}"));
        Assert.Equal("HoverTipRect", set.AlignedTo?.Name.ToString());
        Assert.Equal(HoverTipAlignment.Left, set.Alignment);
    }

    /// <summary>
    /// Builds a tiny card for the model and returns the tint applied to its Banner node.
    /// </summary>
    internal static Color TinyBanner(CardModel model)
    {
        var tiny = new NTinyCard();
        tiny.SetCard(model);
        return tiny.Find<TextureRect>("Banner").SelfModulate;
    }

    /// <summary>The banner colour, asked for by code that is not the game's card code.</summary>
    internal static Color BannerColor(CardRarity rarity) =>
        (Color)typeof(NTinyCard).GetMethod("GetBannerColor", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [rarity])!;
}
