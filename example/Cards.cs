// The example's own cards: an Attack, a Skill and a Power of different rarities, one with a hover
// tip of its own, and one (Ember) that the sample data leaves out.
using MegaCrit.Sts2.Core.Entities.Cards;
using MegaCrit.Sts2.Core.HoverTips;
using MegaCrit.Sts2.Core.Localization;
using MegaCrit.Sts2.Core.Models;

namespace Example.Cards;

public sealed class Strike() : CardModel("Strike", "Deal 6 damage.", CardType.Attack, CardRarity.Common);

public sealed class Ward() : CardModel("Ward", "Gain 8 Block.", CardType.Skill, CardRarity.Uncommon);

public sealed class Bloom() : CardModel("Bloom", "Gain 3 Thorns.", CardType.Power, CardRarity.Rare);

public sealed class Echo() : CardModel("Echo", "Play the next card twice.", CardType.Skill, CardRarity.Common)
{
    public override IEnumerable<IHoverTip> HoverTips => [new HoverTip(new LocString("Replay"), "Played again at once.")];
}

public sealed class Ember() : CardModel("Ember", "Deal 12 damage.", CardType.Attack, CardRarity.Ancient);
