using SF2.Core.Field;


namespace SF2.Core.Script;


/// <summary>
/// Flash a character pure white for a number of frames.
/// </summary>
public sealed record EntityFlashedWhite(int Entity, int Duration) : ScriptEvent;


/// <summary>
/// Where an entity belongs: its tile position and facing.
/// </summary>
public sealed record EntityPositionSet(int Entity, int X, int Y, int Facing) : ScriptEvent;


/// <summary>
/// The entities declared onto the map, together with their roles.
/// </summary>
public sealed record EntitiesDeclared(System.Collections.Generic.IReadOnlyList<DeclaredEntity> Entities, EntityRoles Roles) : ScriptEvent;

/// <summary>
/// One entity declared onto the map: its slot, its row, whether its init runs, and where it starts.
/// </summary>
public readonly record struct DeclaredEntity(int Slot, FieldEntity Row, bool RunsInit, ActPointer? Start = null);


/// <summary>
/// The map was reset for the given area.
/// </summary>
public sealed record MapReset(FieldArea Area) : ScriptEvent;

/// <summary>
/// The map was reloaded: camera position and area.
/// </summary>
public sealed record MapReloaded(int CameraX, int CameraY, FieldArea Area) : ScriptEvent;


/// <summary>
/// A map was loaded: which map, the camera position and the area.
/// </summary>
public sealed record MapLoaded(int Map, int CameraX, int CameraY, FieldArea Area) : ScriptEvent;


/// <summary>
/// A warp asked for by the script. Each part is optional; an absent one keeps what is already there.
/// </summary>
public sealed record WarpQueued(int? Map, int? X, int? Y, int? Facing) : ScriptEvent;
