using System.Collections.Immutable;

namespace SF2.Core.Data.MapSetups;

/// <summary>
/// A map's setup - base plus flag-switched variants - selected in the engine's priority
/// order: the last matching variant flag wins. Driven by the
/// <c>_MapScreenLayoutDataTablePointer_7</c> dispatch (flags set by the map's entities on
/// spawn), its companion, and the area-wide conditional table, in ROM readset
/// <c>MapSetupTables</c>.
/// </summary>
/// <remarks>SF2: 0x050C9E (<c>_MapScreenLayoutDataTablePointer_7</c> / <c>..._PointerAB_7</c>
/// / <c>..._PointerMapIndexOffset_7</c>) + 0x051C0A (<c>_MapScreenLayoutArea_5</c>'s
/// 11-byte flag-switched area layout).</remarks>
public sealed class MapSetupTables(ImmutableArray<MapSetupGroup> maps)
{
    /// <summary>All three tables' records, in ROM order.</summary>
    public ImmutableArray<MapSetupGroup> Maps { get; } = maps;

    /// <summary>
    /// The effective setup for <paramref name="map"/>: the base, overridden by every
    /// variant whose flag <paramref name="isFlagSet"/> reports set (later rows win).
    /// Returns <see langword="null"/> when the ROM records no setup for the map.
    /// </summary>
    public MapSetup? Current(int map, Func<int, bool> isFlagSet)
    {
        // Stays null when no group carries this map ID, which callers see as no setup recorded.
        MapSetup? result = null;
        foreach (MapSetupGroup g in Maps)
        {
            if (g.Map != map) continue;
            result = g.Default;
            // There is no early exit, so the last variant whose flag is set wins. With flags 5 and
            // 9 both set, the flag-9 setup is returned.
            foreach (FlaggedMapSetup v in g.Variants)
                if (isFlagSet(v.Flag)) result = v.Setup;
            // Only the first group with this map ID is used. Later groups with the same ID are
            // never read.
            break;
        }
        return result;
    }
}
