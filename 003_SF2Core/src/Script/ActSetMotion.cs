/*
 * Immutable script command holding one integer Value; passes 20 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetMotion(int Value) : ActCommand(20);
