/*
 * Step that returns one combatant to idle; steps with the same combatant compare equal.
 */
namespace SF2.Core.Battle.Loop;

public sealed record MakeIdle (int Combatant) : BattlesceneStep;
