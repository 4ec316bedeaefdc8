using System.Collections.Immutable;

namespace SF2.Core.Grass;

/// <summary>
/// The battles that put people in the grass: every battle but two, which would have to
/// share their slot with a neutral that appeared when the next battle's flag fell.
/// </summary>
/// <remarks>
/// <paramref name="ByBattle"/> is the entity rows on the battle's own plan, blank rows
/// stripped: every one of them is drawn.
/// </remarks>
public sealed record NeutralBattleEntityTable(
	ImmutableDictionary<int, ImmutableArray<NeutralBattleEntity>> ByBattle)
{
	/// <summary>
	/// <c>nbsMapPlatform</c> looks up the completed-flag before it reads the plan: once the
	/// battle is over, its runaways are not hiding any more.
	/// </summary>
	public const int BattleCompletedFlagsStart = 500;

	/// <summary>
	/// The rows that are there to be drawn for <paramref name="battle"/>, or none. There
	/// is nothing to go on in the rows themselves, and the flag is asked once rather than
	/// per row: a finished battle puts nobody anywhere.
	/// </summary>
	public ImmutableArray<NeutralBattleEntity> For(int battle, Func<int, bool> isFlagSet) =>
		!isFlagSet(BattleCompletedFlagsStart + battle) && ByBattle.TryGetValue(battle, out var row)
			? row
			: [];
}
