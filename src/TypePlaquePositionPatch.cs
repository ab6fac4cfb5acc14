/*
 * After NCard lays out its type plaque, this moves the plaque vertically for non-status cards
 * whose model type has a texture in the card replacement registry. The plaque is read from a
 * private field by reflection. If that field is missing or does not hold a NinePatchRect, nothing
 * changes.
 */
using Godot;
using MegaCrit.Sts2.Core.Nodes.Cards;
using System.Reflection;

namespace mivira;

/// <summary>
/// 拦截 NCard.UpdateTypePlaqueSizeAndPosition，在原方法执行完毕后把类型牌的纵向位置改为
/// 卡牌默认高度的一半减去类型牌高度，再上移 BottomMargin。
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(NCard), nameof(NCard.UpdateTypePlaqueSizeAndPosition))]
internal static class TypePlaquePositionPatch
{
	/// <summary>
	/// 类型牌距离底部的上移距离（像素）。
	/// </summary>
	private const float BottomMargin = 14f;

	/// <summary>
	/// Looked up once; it is null when the field does not exist, and then the postfix never moves
	/// anything.
	/// </summary>
	private static readonly FieldInfo? TypePlaqueField = typeof(NCard).GetField(
		"_typePlaque",
		BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

	[HarmonyLib.HarmonyPostfix]
	private static void Postfix(NCard __instance)
	{
		if (__instance.Model is not { } model)
		{
			return;
		}

		if (model.Rarity == MegaCrit.Sts2.Core.Entities.Cards.CardRarity.Status)
		{
			return;
		}

		string cardId = model.GetType().FullName ?? model.GetType().Name;
		if (!CardReplacementRegistry.TryGetTexture(cardId, out _))
		{
			return;
		}

		if (TypePlaqueField?.GetValue(__instance) is not NinePatchRect ninePatch)
		{
			return;
		}

		float controlHalfHeight = NCard.defaultSize.Y * 0.5f;
		Vector2 current = ninePatch.Position;
		// Only Y changes. With a plaque 30 high, Y becomes half the default card height minus 44.
		current.Y = controlHalfHeight - ninePatch.Size.Y - BottomMargin;
		ninePatch.Position = current;
	}
}
