/*
 * Declares immutable script command records for loading map entities, moving the camera, quakes,
 * map resets and fades, each passing a fixed number to the ScriptCommand base constructor.
 */
namespace SF2.Core.Script;

public sealed record LoadMapEntities(EntityListLabel List) : ScriptCommand(66);
public sealed record ReloadEntities(EntityListLabel List) : ScriptCommand(68);
public sealed record LoadEntitiesFromMapSetup(int X, int Y, int Facing) : ScriptCommand(73);

/// <summary>
/// Unlike its neighbours, this is a value type with no ScriptCommand base; it only pairs a kind
/// with an amount.
/// </summary>
public readonly record struct EntityAction(EntityActionKind Kind, int Amount);

public sealed record SetCameraDestination(int X, int Y) : ScriptCommand(50);
public sealed record SetQuake(int Amount) : ScriptCommand(51);
public sealed record ResetMap() : ScriptCommand(54);
public sealed record LoadMapAndFadeIn(int Map, int CameraX, int CameraY) : ScriptCommand(55);
public sealed record FadeInFromBlack() : ScriptCommand(57);
public sealed record FadeOutToBlack() : ScriptCommand(58);
