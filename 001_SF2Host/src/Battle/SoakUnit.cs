/*
 * An immutable value holding a combatant number, X and Y position, facing, and Moving and Steered
 * flags.
 */
namespace SF2.Host.Battle;

public readonly record struct SoakUnit(
	int Combatant,
	int X,
	int Y,
	int Facing,
	bool Moving,
	bool Steered);
