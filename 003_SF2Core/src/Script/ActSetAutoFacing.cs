/*
 * Immutable script command holding one integer Value; passes 21 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetAutoFacing(int Value) : ActCommand(21);
