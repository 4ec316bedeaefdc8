/*
 * Immutable records describing map-setup event tables: entity events keyed by entity with a
 * default entry, and zone events keyed by optional X and Y with a default handler, all pointing at
 * handlers by integer id.
 */
namespace SF2.Core.Data.MapSetups;

public readonly record struct MapEventHandlerRef(int Id);

public readonly record struct EntityEventOptions(bool TurnToFacePlayer, bool RestoreFacing, int UpperBits)
{
    /// <summary>
    /// Bit 0 and bit 1 become flags and every other bit stays in UpperBits, so ToByte round-trips:
    /// 0x07 gives true, true, 0x04, then 0x07 again.
    /// </summary>
    public static EntityEventOptions FromByte(int value) => new(
        TurnToFacePlayer: (value & 0x01) != 0,
        RestoreFacing: (value & 0x02) != 0,
        UpperBits: value & ~0x03);

    public int ToByte() => (TurnToFacePlayer ? 0x01 : 0)
        | (RestoreFacing ? 0x02 : 0)
        | UpperBits;
}

public sealed record MapSetupEntityEvent(
    int Entity,
    EntityEventOptions Options,
    MapEventHandlerRef Handler);

public sealed record DefaultMapSetupEntityEvent(
    EntityEventOptions Options,
    MapEventHandlerRef Handler);

public sealed record EntityEventTable(
    System.Collections.Immutable.ImmutableArray<MapSetupEntityEvent> Entries,
    DefaultMapSetupEntityEvent Default);

public sealed record MapSetupZoneEvent(
    int? X,
    int? Y,
    MapEventHandlerRef Handler);

public sealed record ZoneEventTable(
    System.Collections.Immutable.ImmutableArray<MapSetupZoneEvent> Entries,
    MapEventHandlerRef Default);
