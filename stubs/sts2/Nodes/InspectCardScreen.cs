// Stand-in for the game's inspect screen: it shows one card, large, with its own tips beside the
// hover tip rect.
using Godot;
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes.Cards;
using MegaCrit.Sts2.Core.Nodes.HoverTips;

namespace MegaCrit.Sts2.Core.Nodes.Screens;

public partial class NInspectCardScreen : Control
{
    private NCard? _card;
    private Control? _hoverTipRect;

    public NInspectCardScreen()
    {
        Name = "NInspectCardScreen";
        Size = new Vector2(1920f, 1080f);
        _card = new NCard { Position = new Vector2(960f, 540f) };
        _hoverTipRect = new Control { Name = "HoverTipRect", Position = new Vector2(1140f, 300f), Size = new Vector2(360f, 480f) };
        AddChild(_card);
        AddChild(_hoverTipRect);
    }

    public void Open(CardModel card)
    {
        _card!.Model = card;
        UpdateCardDisplay();
    }

    public void UpdateCardDisplay()
    {
        if (_card?.Model is not { } model)
        {
            return;
        }

        _card.UpdateVisuals(PileType.None, CardPreviewMode.Normal);
        NHoverTipSet.Clear();
        NHoverTipSet.CreateAndShow(this, model.HoverTips, HoverTipAlignment.Right).SetAlignment(_hoverTipRect, HoverTipAlignment.Right);
    }
}
