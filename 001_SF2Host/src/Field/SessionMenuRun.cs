using SF2.Core.Game;
namespace SF2.Host.Field;
/// <summary>Drives a raw <see cref="GameSession"/> as an overworld menu (docs/15). Replicas of one master seed
/// stay in lock-step because every client runs the identical state machine.</summary>
public sealed class SessionMenuRun(GameSession session) : IMenuRun
{
    /// <summary>The game as the menu left it: the session's copy while it asks, else its state.</summary>
    public GameState State => session.Waiting ?? session.State;
    public Question? Pending => session.Pending;
    /// <summary>
    /// Finished means no question is pending.
    /// </summary>
    public bool Finished => session.Pending is null;
    /// <summary>The events the menu opens with: those the <see cref="GameSession"/> told when it opened it.</summary>
    public IReadOnlyList<GameEvent> Opened { get; init; } = Array.Empty<GameEvent>();
    /// <summary>
    /// Start never advances the session; it only returns the opening events, empty unless Opened
    /// was set.
    /// </summary>
    public IReadOnlyList<GameEvent> Start() => Opened;
    public IReadOnlyList<GameEvent> Answer(Answer answer) => session.Answer(answer);
}
