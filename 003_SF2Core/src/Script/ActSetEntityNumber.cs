/*
 * Immutable script command holding one integer Value; passes 22 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetEntityNumber(int Value) : ActCommand(22);
