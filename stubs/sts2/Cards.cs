// Stand-in for the game's card enums.
namespace MegaCrit.Sts2.Core.Entities.Cards;

public enum CardRarity
{
    None,
    Basic,
    Common,
    Uncommon,
    Rare,
    Ancient,
    Status,
    Curse,
}

public enum CardType
{
    None,
    Attack,
    Skill,
    Power,
    Status,
    Curse,
}

public enum PileType
{
    None,
    Draw,
    Hand,
    Discard,
    Exhaust,
    Deck,
}

public enum CardPreviewMode
{
    Normal,
    Upgrade,
}
