namespace SF2.Core.Game;

/// <summary>
/// What a game session is doing. The host's names for the same modes stand as aliases:
/// <see cref="Dialogue"/> and <see cref="Service"/> are <see cref="Asking"/>, and
/// <see cref="GameOver"/> is <see cref="Finished"/>.
/// </summary>
public enum GameMode
{
    /// <summary>Exploring the field, between commands.</summary>
    Field,

    /// <summary>A question is waiting for its answer (a screen, a field dialogue or a service).</summary>
    Asking,

    /// <summary>A battle is running.</summary>
    Battle,

    /// <summary>The marathon's camp between battles.</summary>
    Camp,

    /// <summary>The session is over: the battle was suspended, or the schedule has no battle left.</summary>
    Finished,

    /// <summary>A field dialogue is waiting: <see cref="Asking"/>.</summary>
    Dialogue = Asking,

    /// <summary>A camp service is waiting: <see cref="Asking"/>.</summary>
    Service = Asking,

    /// <summary>The run is over: <see cref="Finished"/>.</summary>
    GameOver = Finished,
}
