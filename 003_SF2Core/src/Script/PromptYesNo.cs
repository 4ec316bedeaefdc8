/*
 * Parameterless script command whose only distinguishing data is the constant 0x11 given to
 * ScriptCommand.
 */
namespace SF2.Core.Script;

public sealed record PromptYesNo() : ScriptCommand(0x11);
