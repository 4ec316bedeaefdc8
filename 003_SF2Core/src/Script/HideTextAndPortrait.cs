/*
 * Parameterless script command with no data of its own; passes constant 0x09 to ScriptCommand.
 */
namespace SF2.Core.Script;

public sealed record HideTextAndPortrait() : ScriptCommand(0x09);
