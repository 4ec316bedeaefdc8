using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Maps;
using SF2.Core.Script;

namespace SF2.Core.Field;

/// <summary>
/// Bundle of the map loaders and shared tables used to set up exploration maps.
///
/// <see cref="Sections"/> maps a map index to its <see cref="MapSections"/>.
/// <see cref="Layout"/> maps a map index plus a per-cell occupancy predicate to the
/// map's <see cref="MapCellInfo"/>[]. <see cref="SharedActscriptAddress"/> resolves
/// a shared <see cref="ActscriptRef"/> to its address.
/// </summary>
public sealed record FieldMapData(
    Func<int, MapSections> Sections,
    Func<int, Func<int, bool>, MapCellInfo[]> Layout,
    MapSetupTables Setups,
    MapGlobalData Globals,
    CombatantMapSprites Sprites,
    Func<ActscriptRef, uint> SharedActscriptAddress
);
