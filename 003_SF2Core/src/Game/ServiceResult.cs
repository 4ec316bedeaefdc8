using System.Collections.Generic;
using System.Collections.Immutable;

namespace SF2.Core.Game;

/// <summary>
/// AnswersUsed counts the questions answered in this run; a pending question is not counted.
/// Finished means nothing was pending.
/// </summary>
public sealed record ServiceResult(
    GameState State,
    IReadOnlyList<GameEvent> Events,
    IReadOnlyList<Question> Asked,
    Question? Pending,
    int AnswersUsed
)
{
    /// <summary>No more answers are wanted: the service had what it needed</summary>
    public bool Finished => Pending is null;
}
