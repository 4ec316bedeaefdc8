/*
 * Declares a script command with no parameters, passing 74 to ScriptCommand.
 */
namespace SF2.Core.Script;

public sealed record FadeInFromBlackHalf() : ScriptCommand(74);
