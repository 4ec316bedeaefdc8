using SF2.Core.Data;
namespace SF2.Core.Battle.Rules;

/// <summary>
/// The remaining party: what the field machine needs from a battle to decide the
/// present query. BuildRemainingCombatantLists fills CharacterRemainingList and
/// EnemyRemainingList; the present query counts the two arrays' bytes
/// (DetermineAndPresentRemaining, battleinputs.asm:42-53), so the edge only needs
/// the two counts.
/// </summary>
public sealed record RemainingCombatants(int Allies, int Enemies);
