/*
 * Immutable script command holding one integer Value; passes 23 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetSprite(int Value) : ActCommand(23);
