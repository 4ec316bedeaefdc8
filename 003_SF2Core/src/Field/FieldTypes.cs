namespace SF2.Core.Field;

public enum ActscriptProgramKind
{
    GameData,
    Compiled,
}

public enum EntityActscriptKind
{
    None,
    Idle,
    PlayerControl,
    VehicleControl,
    Follower,
    Walker,
    Init,
    Other,
    Patrol,

    /// <summary>An actscript that starts in a script's own inline actscript text.</summary>
    Inline,

    /// <summary>An actscript that starts in the entity library, other than a patrol.</summary>
    Library,
}

/// <summary>
/// The cardinal directions come first as 0–3, in counterclockwise order starting from Right. The
/// diagonals follow as 4–7, also counterclockwise.
/// </summary>
public enum FieldDirection
{
    Right,
    Up,
    Left,
    Down,
    UpRight,
    UpLeft,
    DownLeft,
    DownRight,
}

public enum FieldPhase
{
    Exploring,
    Running,
    Asking,
    Leaving,
}

/// <summary>
/// These are sound identifiers, not counts or durations.
/// </summary>
public static class FieldSounds
{
    public const int DoorOpen = 92;
    public const int Warp = 89;
}

public enum MapEventKind
{
    None,
    Warp,
    IntoCaravan,
    IntoRaft,
    OutOfRaft,
    OutOfCaravan,
    ZoneEvent,
}

public enum ScriptEntry
{
    MapLoad,
    ZoneEvent,
    Interaction,
}
