/*
 * Step that animates one combatant by type; Spell defaults to zero.
 */
namespace
SF2.Core.Battle.Loop;

public sealed record Animate (int Combatant, int
Type, int Spell = 0) : BattlesceneStep;
