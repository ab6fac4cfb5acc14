// Stand-in for the game's hover tips: a tip's title and description, and the side a tip set opens on.
using Godot;
using MegaCrit.Sts2.Core.Localization;

namespace MegaCrit.Sts2.Core.HoverTips;

public enum HoverTipAlignment
{
    None,
    Left,
    Right,
}

public interface IHoverTip
{
    string Title { get; }

    string Description { get; }
}

public sealed class HoverTip(LocString title, string description) : IHoverTip
{
    private const float ScreenWidth = 1920f;

    public string Title => title.GetFormattedText();

    public string Description => description;

    // Tips open on the left of a control whose point at `fraction` of its width lies right of the
    // screen's middle, and on its right otherwise.
    public static HoverTipAlignment GetHoverTipAlignment(Control control, float fraction) =>
        control.Position.X + control.Size.X * fraction > ScreenWidth / 2f ? HoverTipAlignment.Left : HoverTipAlignment.Right;
}
