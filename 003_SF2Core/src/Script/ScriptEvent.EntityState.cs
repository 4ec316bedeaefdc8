/*
 * Declares immutable script events for changes to entity state, each carrying the entity number
 * and the values of that change; being records, events with equal fields compare equal.
 */
namespace SF2.Core.Script;

public sealed record EntityIdleWaited(int Entity) : ScriptEvent;

public sealed record EntityCreated(int Entity, int X, int Y, int Facing, int Sprite) : ScriptEvent;

public sealed record FollowerAdded(int Follower, int Leader, int OffsetX, int OffsetY) : ScriptEvent;

public sealed record EntityHidden(int Entity) : ScriptEvent;

public sealed record EntityLayerSet(int Entity, int Layer) : ScriptEvent;

/// <summary>
/// Top is a flag, so this event records only one of two priority states.
/// </summary>
public sealed record EntityPrioritySet(int Entity, bool Top) : ScriptEvent;

public sealed record EntityShadowRemoved(int Entity) : ScriptEvent;

public sealed record EntitySized(int Entity, int Size) : ScriptEvent;

public sealed record AreaLayerAutoscrollSet(
    int Layer,
    ScrollAxis Axis,
    int Speed) : ScriptEvent;
