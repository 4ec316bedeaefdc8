/*
 * Script command holding an integer Flag and the boolean Value it carries; base constant 0x10.
 */
namespace SF2.Core.Script;

public sealed record SetFlag(int Flag, bool Value) : ScriptCommand(0x10);
