using System.Collections.Immutable;
using SF2.Core.Data.Maps;

namespace SF2.Core.Sound;

/// <summary>
/// One row of the map's music-area scan.
/// </summary>
public readonly record struct MapMusicArea(int StartX, int StartY, int EndX, int EndY, int Music);

/// <summary>
/// The music index for a tile. The scan is inclusive at both ends and breaks at the first
/// match, so overlapping rows resolve to the first matching row.
/// </summary>
public static class MapMusic
{
    public static int MusicAt(ImmutableArray<MapMusicArea> areas, int x, int y)
    {
        // An empty or default table throws here, because the no-match fallback reads row 0.
        if (areas.IsDefaultOrEmpty)
            throw new InvalidOperationException("The map has no area table: there is no music index to read.");

        foreach (var area in areas)
        {
            // Both ends count, so a row spanning x 0..3 covers x = 3.
            if (x < area.StartX || x > area.EndX ||
                y < area.StartY || y > area.EndY)
                continue;
            return area.Music;
        }

        // A miss falls through to the first row.
        return areas[0].Music;
    }

    /// <summary>The same scan over a map definition's decoded areas.</summary>
    public static int MusicAt(ImmutableArray<MapAreaDefinition> areas, int x, int y)
    {
        if (areas.IsDefaultOrEmpty)
            throw new InvalidOperationException("The map has no area table: there is no music index to read.");

        foreach (var area in areas)
        {
            if (x < area.MainLayerStartX || x > area.MainLayerEndX ||
                y < area.MainLayerStartY || y > area.MainLayerEndY)
                continue;
            return area.Music;
        }

        // A tile no row covers plays the first row's music, so row 0 also serves as the map's
        // default.
        return areas[0].Music;
    }
}
