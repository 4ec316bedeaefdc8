/*
 * Parameterless script command, so all instances compare equal; its base receives constant 0x1E.
 */
namespace SF2.Core.Script;

public sealed record HidePortrait() : ScriptCommand(0x1E);
