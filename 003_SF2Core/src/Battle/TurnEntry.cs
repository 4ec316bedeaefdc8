namespace SF2.Core.Battle;

/// <summary>
/// One entry in the battle turn order.
/// </summary>
/// <param name="Combatant"><c>Combatant_BattleSlot</c>.</param>
/// <param name="Score"><c>BattlePriority</c>.</param>
public sealed record TurnEntry(int Combatant, sbyte Score);
