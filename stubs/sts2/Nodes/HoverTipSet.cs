// Stand-in for the game's hover tip set: it keeps the sets that are shown, with their tips and the
// control and side they are aligned to.
using Godot;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Nodes.Cards.Holders;

namespace MegaCrit.Sts2.Core.Nodes.HoverTips;

public partial class NHoverTipSet : Control
{
    private static readonly List<NHoverTipSet> ShownSets = new();

    public static IReadOnlyList<NHoverTipSet> Shown => ShownSets;

    public IReadOnlyList<IHoverTip> Tips { get; private init; } = [];

    public HoverTipAlignment Alignment { get; private set; }

    public Control? AlignedTo { get; private set; }

    public static NHoverTipSet CreateAndShow(Control owner, IEnumerable<IHoverTip> hoverTips, HoverTipAlignment alignment = HoverTipAlignment.None)
    {
        var set = new NHoverTipSet { Name = "HoverTipSet", Tips = hoverTips.ToList(), Alignment = alignment };
        ShownSets.Add(set);
        return set;
    }

    public static void Clear()
    {
        ShownSets.ForEach(set => set.QueueFree());
        ShownSets.Clear();
    }

    public void SetAlignmentForCardHolder(NCardHolder holder)
    {
        SetAlignment(holder, HoverTip.GetHoverTipAlignment(holder, 0.5f));
    }

    public void SetAlignment(Control? node, HoverTipAlignment alignment)
    {
        AlignedTo = node;
        Alignment = alignment;
    }
}
