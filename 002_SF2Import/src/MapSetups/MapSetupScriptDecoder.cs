using System.Collections.Immutable;
using SF2.Core.Data.MapSetups;

namespace SF2.Import.MapSetups;

/// <summary>
///     The addresses of one setup variant: its pointer table and the six addresses it points at.
///     <see cref="AreaDescriptionTable" /> is the table the description code refers to, when there is one.
/// </summary>
public sealed record MapSetupVariantAddresses(
    uint PointerTable,
    uint Entities,
    uint EntityEvents,
    uint ZoneEvents,
    uint AreaDescriptions,
    uint ItemEvents,
    uint InitFunction,
    uint? AreaDescriptionTable);

/// <summary>One setup row: a map, its default setup, and any flag-gated variants.</summary>
public sealed record MapSetupRowAddresses(
    int Map,
    MapSetupVariantAddresses Default,
    ImmutableArray<FlaggedMapSetupAddresses> Variants);

/// <summary>A variant together with the story flag that selects it.</summary>
public sealed record FlaggedMapSetupAddresses(int Flag, MapSetupVariantAddresses Setup);

/// <summary>
///     Everything decoded from the setup regions: the semantic tables, and the addresses the bytes came from, keyed by
///     the ids the tables reference. The addresses are kept apart from the tables, so the encoder works from the
///     same read.
/// </summary>
public sealed class DecodedMapSetupTables(
    MapSetupTables tables,
    ImmutableArray<MapSetupRowAddresses> rows,
    IReadOnlyDictionary<int, uint> handlerAddresses,
    IReadOnlyDictionary<int, uint> actscriptAddresses,
    IReadOnlyDictionary<int, uint> walkPathAddresses)
{
    /// <summary>
    /// Tables.Maps is read by index against Rows, so the two must describe the same maps in the
    /// same order.
    /// </summary>
    public MapSetupTables Tables { get; } = tables;

    /// <summary>
    /// The encoder writes these rows in this order. Each row's variants are matched to its group's
    /// variants by position.
    /// </summary>
    public ImmutableArray<MapSetupRowAddresses> Rows { get; } = rows;

    /// <summary>Every map-event handler the setups reference, at the address it has.</summary>
    public IReadOnlyDictionary<int, uint> HandlerAddresses { get; } = handlerAddresses;

    /// <summary>Every actscript a setup's entities run, at the address it has.</summary>
    public IReadOnlyDictionary<int, uint> ActscriptAddresses { get; } = actscriptAddresses;

    /// <summary>Every walk path a setup's entities cycle, at the address it begins.</summary>
    public IReadOnlyDictionary<int, uint> WalkPathAddresses { get; } = walkPathAddresses;
}
