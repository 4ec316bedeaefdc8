/*
 * Immutable script command holding one integer Value; passes 26 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetEntityCollidable(int Value) : ActCommand(26);
