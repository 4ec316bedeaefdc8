/*
 * Carries a text line number, with its command base fixed at 0x4.
 */
namespace SF2.Core.Script;

public sealed record SetTextIndex(int Line) : ScriptCommand(0x4);
