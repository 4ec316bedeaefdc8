/*
 * Immutable script command holding one integer Menu value; its base ScriptCommand receives the
 * constant 0x12.
 */
namespace SF2.Core.Script;

public sealed record ContextMenu(int Menu) : ScriptCommand(0x12);
