/*
 * Holds an entity list as immutable data: a label, an optional main-entity start, and map entities
 * that each carry one behavior record.
 */
#nullable enable

using System.Collections.Generic;

namespace SF2.Core.Script;

public readonly record struct MainEntityStart(int X, int Y, int Facing);

public sealed class EntityList
{
    public EntityList(EntityListLabel label, MainEntityStart? main, IReadOnlyList<MapEntity> entities)
    {
        Label = label;
        Main = main;
        Entities = entities;
    }

    public EntityListLabel Label { get; }
    /// <summary>
    /// Null means no main-entity start is set.
    /// </summary>
    public MainEntityStart? Main { get; }
    public IReadOnlyList<MapEntity> Entities { get; }
}

public sealed record MapEntity(
    int X,
    int Y,
    int Facing,
    int Mapsprite,
    EntityBehavior Behavior);

/// <summary>
/// Behaviors are told apart by record subtype; two are defined here.
/// </summary>
public abstract record EntityBehavior;

public sealed record RunsActscript(ActscriptRef Actscript) : EntityBehavior;

public sealed record RandomWalk(int OriginX, int OriginY, int Range) : EntityBehavior;
