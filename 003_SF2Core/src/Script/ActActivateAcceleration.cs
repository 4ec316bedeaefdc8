/*
 * Immutable script command holding an X, Y pair; passes 18 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActActivateAcceleration(int X, int Y) : ActCommand(18);
