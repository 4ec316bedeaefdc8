/*
 * Script command with one integer Sound value; record equality compares that value and the base.
 */
namespace SF2.Core.Script;

public sealed record PlaySound(int Sound) : ScriptCommand(0x05);
