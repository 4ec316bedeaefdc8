/*
 * Script command pairing an integer Ally with a boolean SadJoin flag; base constant 0x08.
 */
namespace SF2.Core.Script;

public sealed record JoinForce(int Ally, bool SadJoin) : ScriptCommand(0x08);
