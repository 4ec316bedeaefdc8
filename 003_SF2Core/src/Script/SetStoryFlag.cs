/*
 * Script command carrying a single integer Battle value; ScriptCommand receives constant 0x13.
 */
namespace SF2.Core.Script;

public sealed record SetStoryFlag(int Battle) : ScriptCommand(0x13);
