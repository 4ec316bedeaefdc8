/*
 * Reads a map's header, then each area's main-layer rectangle and music index from its area table.
 */
using System.Collections.Immutable;
using SF2.Core.Sound;
using SF2.Import.Graphics;

namespace SF2.Import.Maps;

public static class MapAreaImporter
{
    public static ImmutableArray<MapMusicArea> Import(RomImage rom, int map)
        => MapSectionsImporter.ReadMusicAreas(
            rom, MapHeader.Read(rom, map).AreasAddress, map);
}
