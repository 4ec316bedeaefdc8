/*
 * Immutable script command holding an X, Y pair; passes 19 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActActivateDeceleration(int X, int Y) : ActCommand(19);
