using System.Collections.Immutable;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

// The battlefield's two fullscreen overlays: the settings window (the options
// panel plus the cursor's highlight) and the Yes/No prompt.
public static class BattlefieldScreensImporter
{
    // The settings window's layout list and highlight graphics. The highlight
    // is a compressed block of its own.
    public const uint SettingsLayout   = 0x0001_5A5A;
    /// <summary>
    /// One 16-bit word per tile: 0xAB = 171 tiles, 342 bytes. The Yes/No layout is 0x2A = 42 tiles,
    /// 84 bytes.
    /// </summary>
    public const int  SettingsLayoutBytes = 2 * 0xAB;
    public const uint HighlightTiles   = 0x0001_623A;
    /// <summary>
    /// At 32 bytes per packed 4bpp tile this is 12 tiles; the Yes/No prompt's 1152 bytes are 36.
    /// </summary>
    public const int  HighlightTileBytes = 384;

    // The Yes/No prompt's layout and a pointer to its compressed tiles.
    public const uint YesNoLayout      = 0x0001_54A2;
    public const int  YesNoLayoutBytes = 2 * 0x2A;
    /// <summary>
    /// This address holds a pointer, not the tiles; decompression starts wherever it points.
    /// </summary>
    public const uint PointerToYesNoTiles = 0x0002_802C; // YesNoPrompt.bin
    public const int  YesNoTileBytes   = 1152;

    public static BattlefieldSettingsGraphics ImportSettings(RomImage rom)
    {
        // The span runs to the end of the ROM. Only the decompressed length is checked, which
        // catches a start address that is off.
        var highlight = StackCompression.Decompress(rom.Span[(int)HighlightTiles..]).Bytes;
        if (highlight.Length != HighlightTileBytes)
            throw new InvalidDataException(
                $"tiles_AlphabetHighlight decompresses to {highlight.Length} bytes, expected {HighlightTileBytes}.");

        return new(
            ReadTiles(rom, SettingsLayout, 0xAB, 0xAB, "settings window"),
            TileSet.FromPacked4Bpp(highlight));
    }

    public static YesNoPromptGraphics ImportYesNo(RomImage rom)
    {
        var offset = rom.U32(PointerToYesNoTiles);
        var tiles  = StackCompression.Decompress(rom.Span[(int)offset..]).Bytes;
        if (tiles.Length != YesNoTileBytes)
            throw new InvalidDataException(
                $"tiles_YesNoPrompt decompresses to {tiles.Length} bytes, expected {YesNoTileBytes}.");

        return new(
            ReadTiles(rom, YesNoLayout, 42, 42, "Yes/No prompt"),
            TileSet.FromPacked4Bpp(tiles));
    }

    private static ImmutableArray<MapTile> ReadTiles(
        RomImage rom, uint address, int count, int expected, string what)
    {
        if (count != expected)
            throw new InvalidDataException(
                $"The {what} layout has {count} tiles, expected {expected}.");

        var tiles = ImmutableArray.CreateBuilder<MapTile>(count);
        // Tile i is the 16-bit word at address + 2i.
        for (var i = 0; i < count; i++)
            tiles.Add(BattleUiImporter.DecodeTile(rom.U16(address + 2u * (uint)i)));
        return tiles.MoveToImmutable();
    }
}
