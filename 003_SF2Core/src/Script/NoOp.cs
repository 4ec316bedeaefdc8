/*
 * Carries one slot number and passes it unchanged as the command's base value.
 */
namespace SF2.Core.Script;

public sealed record NoOp(int Slot) : ScriptCommand(Slot);
