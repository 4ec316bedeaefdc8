/*
 * Declares a script command with no parameters, passing 75 to ScriptCommand.
 */
namespace SF2.Core.Script;

public sealed record FadeOutToBlackHalf() : ScriptCommand(75);
