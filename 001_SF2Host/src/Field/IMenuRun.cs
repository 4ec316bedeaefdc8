using SF2.Core.Game;

namespace SF2.Host.Field;

/// <summary>A menu run that the field menu drives: questions asked, answers given.</summary>
public interface IMenuRun
{
    /// <summary>The game state that the run changes.</summary>
    GameState State { get; }

    /// <summary>The question waiting for an answer, if any.</summary>
    Question? Pending { get; }

    /// <summary>True once the run has ended.</summary>
    bool Finished { get; }

    /// <summary>Starts the run.</summary>
    IReadOnlyList<GameEvent> Start();

    /// <summary>Answers the pending question.</summary>
    IReadOnlyList<GameEvent> Answer(Answer answer);
}
