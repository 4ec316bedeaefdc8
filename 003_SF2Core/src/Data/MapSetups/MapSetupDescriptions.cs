/*
 * Immutable records that together describe one map's setup: entities, entity, zone and item event
 * tables, area descriptions and an init handler.
 */
using System.Collections.Immutable;
using SF2.Core.Script;

namespace SF2.Core.Data.MapSetups;

/// <summary>
/// X, Y and Facing are nullable, so an entry may leave any of them unset.
/// </summary>
public sealed record MapSetupItemEvent(
    int? X,
    int? Y,
    int? Facing,
    int Item,
    MapEventHandlerRef Handler
);

public sealed record ItemEventTable(
    ImmutableArray<MapSetupItemEvent> Entries,
    MapEventHandlerRef Default
);

/// <summary>
/// Abstract base for the two action records that follow.
/// </summary>
public abstract record AreaDescriptionAction;

public sealed record InvestigatedArea(
    int InvestigationKind,
    int DescriptionIndex
) : AreaDescriptionAction;

public sealed record RunsAreaDescriptionHandler(
    MapEventHandlerRef Handler
) : AreaDescriptionAction;

public sealed record MapSetupAreaDescription(
    int X,
    int Y,
    int Mode,
    AreaDescriptionAction Action
);

public sealed record AreaDescriptionSection(
    int BaseText,
    ImmutableArray<MapSetupAreaDescription> Entries
);

/// <summary>
/// Record equality compares the ImmutableArray fields by their underlying array, not element by
/// element.
/// </summary>
public sealed record MapSetup(
    ImmutableArray<MapEntity> Entities,
    EntityEventTable EntityEvents,
    ZoneEventTable ZoneEvents,
    AreaDescriptionSection AreaDescriptions,
    ItemEventTable ItemEvents,
    MapEventHandlerRef InitFunction
);
