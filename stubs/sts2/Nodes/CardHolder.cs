// Stand-in for the game's card holder: hovering it shows the held card's own tips.
using Godot;
using MegaCrit.Sts2.Core.Nodes.HoverTips;

namespace MegaCrit.Sts2.Core.Nodes.Cards.Holders;

public partial class NCardHolder : Control
{
    public NCard? CardNode { get; private set; }

    public void SetCard(NCard card)
    {
        CardNode = card;
        AddChild(card);
    }

    public void OnMouseEntered()
    {
        CreateHoverTips();
    }

    private void CreateHoverTips()
    {
        if (CardNode?.Model is { } model)
        {
            NHoverTipSet.CreateAndShow(this, model.HoverTips).SetAlignmentForCardHolder(this);
        }
    }
}
