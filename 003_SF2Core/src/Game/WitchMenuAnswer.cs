/*
 * An answer holding a nullable choice, offered to a waiting service through ServiceRun.Answer
 */
namespace SF2.Core.Game;

public sealed record WitchMenuAnswer(int? Choice) : Answer;
