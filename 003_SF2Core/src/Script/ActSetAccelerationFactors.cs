/*
 * Immutable script command holding an X, Y pair; passes 17 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetAccelerationFactors(int X, int Y) : ActCommand(17);
