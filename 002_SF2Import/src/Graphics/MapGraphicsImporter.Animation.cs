using System;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

using TileSet = SF2.Core.Data.Graphics.TileSet;

public static partial class MapGraphicsImporter
{
    /// <summary>
    /// The tile-animation script: a tileset and the number of its tiles that are copied,
    /// then eight-byte steps until one whose first word has bit 15 set.
    /// </summary>
    public static MapTileAnimation ImportAnimation(RomImage rom, uint address)
    {
        int tileset = rom.U16(address);
        int copyTiles = rom.U16(address + 2);

        // The ROM copies srcTiles tiles and never looks at the buffer's decompressed size,
        // so a count past the tileset repeats the fixed slot's stale bytes. Import refuses it.
        var tileSet = ImportTileset(rom, tileset);
        if (copyTiles > tileSet.TileCount)
            throw new NotSupportedException($"The tile animation at ${address:X} copies {copyTiles} tiles of tileset {tileset}, which has {tileSet.TileCount}: the ROM would copy stale buffer bytes.");
        // Only the first copyTiles tiles are kept, so a step's SourceTile indexes this trimmed set
        // and not the whole tileset.
        var source = new TileSet(ImmutableArray.Create<byte>(tileSet.Pixels.Slice(0, copyTiles * TileSet.PixelsPerTile)));

        var steps = ImmutableArray.CreateBuilder<TileAnimationStep>();
        uint entry = address + 4;
        // Each step is four words. The word with bit 15 set ends the list and is not read as a
        // step.
        while ((rom.U16(entry) & 0x8000) == 0)
        {
            var step = new TileAnimationStep(
                rom.U16(entry), rom.U16(entry + 2), rom.U16(entry + 4), rom.U16(entry + 6));
            // The source range must end within the copied tiles. With copyTiles 8, source 6 with 2
            // tiles ends at 8 and passes, but 3 tiles are refused.
            if (step.TileCount == 0 || step.SourceTile + step.TileCount > copyTiles)
                throw new NotSupportedException($"The tile animation at ${address:X} has an entry reading tiles {step.SourceTile}..{step.SourceTile + step.TileCount - 1} of {copyTiles} copied.");
            // Writes must stay within tiles 256-895. Destination 890 with 6 tiles ends at 896 and
            // passes, but 7 tiles are refused.
            if (step.DestinationTile < 256
                || step.DestinationTile + step.TileCount > 896)
                throw new NotSupportedException($"The tile animation at ${address:X} has an entry writing tiles ${step.DestinationTile:X}+{step.TileCount} outside the map's tilesets.");
            if (step.Frames == 0)
                throw new NotSupportedException($"The tile animation at ${address:X} has an entry held for 0 frames (the ROM's counter would wrap).");
            steps.Add(step);
            entry += 8;
            // This caps the scan when no terminator appears, so the 65th step throws.
            if (steps.Count > 64) throw new InvalidDataException($"The tile animation at ${address:X} is not terminated.");
        }
        // A terminator in the first step gives an empty list, which is refused.
        if (steps.Count == 0) throw new NotSupportedException($"The tile animation at ${address:X} has no entries.");
        return new MapTileAnimation(source, steps.ToImmutable());
    }
}
