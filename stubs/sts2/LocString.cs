// Stand-in for the game's localized string: it holds its text, as no localization tables are here.
namespace MegaCrit.Sts2.Core.Localization;

public sealed class LocString(string text)
{
    public string GetFormattedText() => text;
}
