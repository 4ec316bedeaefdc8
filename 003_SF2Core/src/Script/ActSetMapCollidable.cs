/*
 * Immutable script command holding one integer Value; passes 25 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetMapCollidable(int Value) : ActCommand(25);
