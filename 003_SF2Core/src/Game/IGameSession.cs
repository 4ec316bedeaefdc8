namespace SF2.Core.Game;

/// <summary>A running game: the story's or the marathon's.</summary>
public interface IGameSession
{
    /// <summary>The game as the session has it now.</summary>
    GameState State { get; }

    /// <summary>What the session is doing.</summary>
    GameMode Mode { get; }

    /// <summary>The question waiting for its answer, or null when none is.</summary>
    Question? Pending { get; }

    /// <summary>Answers the pending question and runs on until the next one, returning what was shown.</summary>
    IReadOnlyList<GameEvent> Answer(Answer answer);
}
