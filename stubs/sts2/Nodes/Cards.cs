// Stand-in for the game's card nodes: NCard builds the card's node tree that its scene would hold,
// and NTinyCard colours its banner by rarity. Positions are relative to the card's centre.
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.Models;

namespace MegaCrit.Sts2.Core.Nodes.Cards;

public partial class NCard : Control
{
    public static readonly Vector2 defaultSize = new(300f, 422f);

    private readonly CanvasGroup _portraitCanvasGroup = new() { Name = "PortraitCanvasGroup" };
    private readonly TextureRect _portrait;
    private readonly TextureRect _ancientPortrait;
    private readonly TextureRect _frame;
    private readonly TextureRect _ancientBorder;
    private readonly TextureRect _portraitBorder;
    private readonly TextureRect _ancientTextBg;
    private readonly TextureRect _banner;
    private readonly TextureRect _ancientBanner;
    private readonly TextureRect _energyIcon;
    private readonly TextureRect _cardHighlight;
    private readonly TextureRect _ancientHighlight;
    private readonly Label _titleLabel;
    private readonly RichTextLabel _descriptionLabel;
    private readonly NinePatchRect _typePlaque;
    private readonly Label _typeLabel;
    private readonly AnimatedSprite2D _fire = new() { Name = "Fire", Visible = false };

    public NCard()
    {
        Name = "NCard";
        Size = defaultSize;
        _cardHighlight = Add(this, new TextureRect { Visible = false }, "CardHighlight", -160f, -221f, 320f, 442f);
        _ancientHighlight = Add(this, new TextureRect { Visible = false }, "AncientHighlight", -160f, -221f, 320f, 442f);
        Body = Add(this, new Control(), "Body", 0f, 0f, 0f, 0f);
        Body.AddChild(_portraitCanvasGroup);
        _portrait = Add(_portraitCanvasGroup, new TextureRect(), "Portrait", -125f, -170f, 250f, 180f);
        _ancientPortrait = Add(_portraitCanvasGroup, new TextureRect { Visible = false }, "AncientPortrait", -150f, -211f, 300f, 422f);
        _frame = Add(Body, new TextureRect(), "Frame", -150f, -211f, 300f, 422f);
        _ancientBorder = Add(Body, new TextureRect { Visible = false }, "AncientBorder", -150f, -211f, 300f, 422f);
        _portraitBorder = Add(Body, new TextureRect(), "PortraitBorder", -130f, -175f, 260f, 190f);
        _ancientTextBg = Add(Body, new TextureRect { Visible = false }, "AncientTextBg", -140f, 20f, 280f, 180f);
        _banner = Add(Body, new TextureRect(), "Banner", -160f, -205f, 320f, 60f);
        _ancientBanner = Add(Body, new TextureRect { Visible = false }, "AncientBanner", -160f, -205f, 320f, 60f);
        _titleLabel = Add(Body, new Label(), "TitleLabel", -120f, -200f, 240f, 40f);
        _descriptionLabel = Add(Body, new RichTextLabel { BbcodeEnabled = true }, "DescriptionLabel", -125f, 60f, 250f, 130f);
        _typePlaque = Add(Body, new NinePatchRect(), "TypePlaque", -45f, 22f, 90f, 30f);
        _typeLabel = Add(_typePlaque, new Label(), "TypeLabel", 0f, 0f, 90f, 30f);
        _energyIcon = Add(Body, new TextureRect(), "EnergyIcon", -160f, -225f, 60f, 60f);
        Body.AddChild(_fire);
        Add(Body, new TextureRect { Visible = false }, "Infection", -150f, -211f, 300f, 422f);
    }

    public CardModel? Model { get; set; }

    public Control Body { get; }

    public PileType DisplayingPile { get; private set; }

    public override void _EnterTree()
    {
        base._EnterTree();
    }

    public void UpdateVisuals(PileType pileType, CardPreviewMode previewMode)
    {
        if (Model == null)
        {
            return;
        }

        DisplayingPile = pileType;
        _titleLabel.Text = Model.TitleLocString.GetFormattedText();
        _descriptionLabel.Text = Model.GetDescriptionForPile(pileType, Model.CurrentTarget);
        _typeLabel.Text = Model.Type.ToString();
        UpdateFrame(Model);
        UpdateTypePlaqueSizeAndPosition();
    }

    public void UpdateTypePlaqueSizeAndPosition()
    {
        var width = Mathf.Max(90f, _typeLabel.Text.Length * 11f + 40f);
        _typePlaque.Size = new Vector2(width, 30f);
        _typePlaque.Position = new Vector2(-width / 2f, 22f);
        _typeLabel.Size = _typePlaque.Size;
    }

    private void UpdateFrame(CardModel model)
    {
        var ancient = model.Rarity == CardRarity.Ancient;
        foreach (var layer in new CanvasItem[] { _portrait, _frame, _banner, _portraitBorder })
        {
            layer.Visible = !ancient;
        }

        foreach (var layer in new CanvasItem[] { _ancientPortrait, _ancientBorder, _ancientBanner, _ancientTextBg })
        {
            layer.Visible = ancient;
        }
    }

    private static T Add<T>(Node parent, T control, string name, float x, float y, float width, float height)
        where T : Control
    {
        control.Name = name;
        control.Position = new Vector2(x, y);
        control.Size = new Vector2(width, height);
        parent.AddChild(control);
        return control;
    }
}

public partial class NTinyCard : Control
{
    private readonly TextureRect _banner = new() { Name = "Banner" };

    public NTinyCard()
    {
        Name = "NTinyCard";
        AddChild(_banner);
    }

    public void SetCard(CardModel card)
    {
        _banner.SelfModulate = GetBannerColor(card.Rarity);
    }

    private static Color GetBannerColor(CardRarity rarity) => rarity switch
    {
        CardRarity.Uncommon => new Color(0.35f, 0.6f, 0.9f),
        CardRarity.Rare => new Color(0.95f, 0.8f, 0.3f),
        CardRarity.Ancient => new Color(0.55f, 0.35f, 0.8f),
        CardRarity.Curse => new Color(0.45f, 0.2f, 0.45f),
        _ => new Color(0.6f, 0.6f, 0.6f),
    };
}
