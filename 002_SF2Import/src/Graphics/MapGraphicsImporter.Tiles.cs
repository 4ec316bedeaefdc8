using System.Collections.Immutable;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

using TileSet = SF2.Core.Data.Graphics.TileSet;

public static partial class MapGraphicsImporter
{
    /// <summary>The slot every tileset is decompressed into; a tileset may not be larger.</summary>
    public const int TilesetSlotBytes = 4096;

    /// <summary>
    /// Import a map's whole layer graphics from the ROM: its palette, its tilesets, the 16x16
    /// block list, the 4x4 layout, the flag-block copies, the chests and its tile animation.
    /// </summary>
    public static MapGraphics Import(RomImage rom, int map)
    {
        var header = MapHeader.Read(rom, map);

        // Five tileset slots; a slot the header leaves empty loads nothing.
        var tilesets = ImmutableArray.CreateBuilder<TileSet?>(5);
        // The header always holds exactly five entries, which MoveToImmutable needs, since it
        // throws unless the count equals the capacity of 5.
        foreach (var index in header.TilesetIndices)
            tilesets.Add(index is { } set ? ImportTileset(rom, set) : null);

        // This is null when bit 31 of the header's animation pointer is set, and then no animation
        // is imported.
        var animationAddress = header.AnimationsAddress;
        // Any part that refuses its data throws out of the whole import, so no partial MapGraphics
        // is ever returned.
        return new MapGraphics(
            map,
            ImportPalette(rom, header.PaletteIndex),
            tilesets.MoveToImmutable(),
            ImportBlocks(rom, header.BlocksAddress),
            ImportLayout(rom, header.LayoutAddress),
            ReadFlagBlockCopies(rom, header.FlagBlockCopiesAddress),
            ReadChests(rom, header.ChestItemsAddress),
            animationAddress is { } address ? ImportAnimation(rom, address) : null);
    }
}
