/*
 * Step that pairs a combatant with a spell to animate; neither has a default.
 */
namespace
SF2.Core.Battle.Loop;

public sealed record AnimateSpell (int Combatant,
int Spell) : BattlesceneStep;
