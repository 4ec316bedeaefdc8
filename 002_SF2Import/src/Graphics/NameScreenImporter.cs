using System;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the set-name screen: the alphabet window, the entry window and the highlight tiles
/// (<c>tiles_AlphabetHighlight</c>).
/// </summary>
/// <remarks>
/// The highlight tiles are the block at <see cref="BattlefieldScreensImporter.HighlightTiles"/>:
/// 12 tiles, the 4x2 wide highlight in tiles 0-7 and the 2x2 box in tiles 8-11. The code
/// names no address for the two window layouts, so <see cref="Import(RomImage)"/> throws;
/// <see cref="Import(RomImage, uint, uint)"/> reads them as tile words, as the other window
/// layouts are read, once their addresses are known.
/// </remarks>
public static class NameScreenImporter
{
    /// <summary>
    /// The name screen's graphics. The window layouts have no address in the code, so this
    /// throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static NameScreenGraphics Import(RomImage rom) =>
        throw new NotSupportedException(
            "The name screen's alphabet and entry window layouts have no address in the code; " +
            "call NameScreenImporter.Import(rom, alphabetWindow, entryWindow).");

    /// <summary>
    /// The name screen's graphics, with the window layouts read from the addresses given.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="alphabetWindow">The alphabet window's 28 x 7 tile words.</param>
    /// <param name="entryWindow">The entry window's 9 x 3 tile words.</param>
    public static NameScreenGraphics Import(RomImage rom, uint alphabetWindow, uint entryWindow)
    {
        // Only the decompressed length is checked, as BattlefieldScreensImporter does for the same
        // block.
        var highlight = StackCompression.Decompress(rom.Span[(int)BattlefieldScreensImporter.HighlightTiles..]).Bytes;
        if (highlight.Length != BattlefieldScreensImporter.HighlightTileBytes)
        {
            throw new InvalidDataException(
                $"tiles_AlphabetHighlight decompresses to {highlight.Length} bytes, expected {BattlefieldScreensImporter.HighlightTileBytes}.");
        }

        return new NameScreenGraphics(
            ReadTiles(rom, alphabetWindow, NameScreenGraphics.AlphabetWidth * NameScreenGraphics.AlphabetHeight),
            ReadTiles(rom, entryWindow, NameScreenGraphics.EntryWidth * NameScreenGraphics.EntryHeight),
            TileSet.FromPacked4Bpp(highlight));
    }

    /// <summary>Tile i is the 16-bit word at address + 2i, row by row.</summary>
    private static ImmutableArray<MapTile> ReadTiles(RomImage rom, uint address, int count)
    {
        var tiles = ImmutableArray.CreateBuilder<MapTile>(count);
        for (var i = 0; i < count; i++)
            tiles.Add(BattleUiImporter.DecodeTile(rom.U16(address + 2u * (uint)i)));
        return tiles.MoveToImmutable();
    }
}
