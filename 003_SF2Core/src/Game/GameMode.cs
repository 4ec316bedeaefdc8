namespace SF2.Core.Game;

/// <summary>
/// What a game session is doing.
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
}
