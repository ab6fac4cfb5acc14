// Stand-in for the game's card model. Rarity and Type are not virtual, as the mod patches the
// Rarity getter of CardModel itself.
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;

namespace MegaCrit.Sts2.Core.Models;

public abstract class CardModel(string title, string description, CardType type, CardRarity rarity)
{
    public LocString TitleLocString { get; } = new(title);

    public CardType Type { get; } = type;

    public CardRarity Rarity { get; } = rarity;

    public object? CurrentTarget { get; set; }

    public virtual IEnumerable<IHoverTip> HoverTips => [];

    public virtual string GetDescriptionForPile(PileType pile, object? target) => description;
}
