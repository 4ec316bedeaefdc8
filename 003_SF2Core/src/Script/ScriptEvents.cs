/*
 * Immutable positional records, each a ScriptEvent, that carry entity numbers, tile coordinates,
 * sizes and settings as plain values and compare by value.
 */
using System.Collections.Generic;

namespace SF2.Core.Script;

public sealed record EntityActscriptStarted(int Entity, bool Waited, ActscriptRef Actscript) : ScriptEvent;

/// <summary>
/// Record equality compares Actions through the list object's own Equals, which for List&lt;T&gt;
/// and arrays is reference identity, so two events with equal elements in different lists are
/// unequal.
/// </summary>
public sealed record EntityActionsRun(int Entity, bool Waited, IReadOnlyList<EntityAction> Actions) : ScriptEvent;

public sealed record EntityAnimationStopped(int Entity) : ScriptEvent;

public sealed record EntityShivered(int Entity) : ScriptEvent;

public sealed record TextCursorSet(int Line) : ScriptEvent;

public sealed record CameraSpeedSet(int Speed) : ScriptEvent;

public sealed record CameraFollowing(int Entity) : ScriptEvent;

public sealed record CameraScrolledTo(int TileX, int TileY) : ScriptEvent;

public sealed record MapBlocksCopied(
    int SourceX,
    int SourceY,
    int Width,
    int Height,
    int DestinationX,
    int DestinationY) : ScriptEvent;

public sealed record EntityFacingSet(int Entity, int Facing) : ScriptEvent;
