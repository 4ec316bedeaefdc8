/*
 * Immutable script command holding one integer Value; passes 24 to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetObstructable(int Value) : ActCommand(24);
