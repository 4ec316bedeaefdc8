using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the title screen: its logo as VDP tiles, its cast as sprites, and
/// its colours.
/// </summary>
public static class TitleScreenImporter
{
    /// <summary>ROM offset of <c>Title_Palette</c>: 48 colours, three rows.</summary>
    public const uint PaletteAddress = 0x1002BE;

    /// <summary>
    /// ROM offset of the compressed title tiles.
    /// </summary>
    public const uint TileAddress = 0x10033E;

    /// <summary>
    /// Length, in bytes, of the decompressed title tiles.
    /// </summary>
    public const int TitleTileBytes = 8192;

    /// <summary>ROM offset of the logo layout, 896 two byte words.</summary>
    public const uint LayoutAddress = 0x1014E0;

    /// <summary>
    /// ROM offset of the title sprites: eleven rows of thirty two words.
    /// </summary>
    public const uint SpriteLayoutAddress = 0x101BE0;

    /// <summary>Words in the logo layout: 32 columns by 28 rows.</summary>
    public const int LayoutWords = 896;

    /// <summary>Sprite rows at <see cref="SpriteLayoutAddress"/>.</summary>
    public const int SpriteRows = 11;

    /// <summary>Sprite columns at <see cref="SpriteLayoutAddress"/>.</summary>
    public const int SpriteColumns = 32;

    /// <summary>
    /// The first tile of the ™.
    /// </summary>
    public const int TrademarkTile = 98;

    /// <summary>
    /// Pixel column of the ™.
    /// </summary>
    public const int TrademarkX = 206;

    /// <summary>
    /// Pixel row of the ™.
    /// </summary>
    public const int TrademarkY = 46;

    /// <summary>
    /// ROM offset of the title font.
    /// </summary>
    public const uint FontAddress = 0x02DDDE;

    /// <summary>Bytes of font: 128 tiles of 32.</summary>
    public const int FontBytes = 0x1000;

    /// <summary>ROM offset of the font's palette.</summary>
    public const uint FontPaletteAddress = 0x02E0EE;
    
    /// <summary>
    /// Length, in bytes, of the decompressed base tiles at the bottom of VRAM.
    /// </summary>
    public const int BaseTileBytes = 0x2000;

    /// <summary>
    /// Reads everything the title screen puts on screen.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static TitleScreenGraphics Import(RomImage rom)
    {
        // Capacity 4 for MoveToImmutable: three title rows plus the font palette.
        var palettes = System.Collections.Immutable.ImmutableArray.CreateBuilder<Palette>(4);

        // Rows are 32 bytes of 16 colours each, so row 2 starts at 0x1002FE.
        for (int row = 0; row < 3; row++)
            palettes.Add(Palette.FromBigEndianBytes(rom.Slice(PaletteAddress + (uint)(row * 32), 32)));

        // The length here is 32 bytes, one row of sixteen colours.
        palettes.Add(Palette.FromBigEndianBytes(rom.Slice(FontPaletteAddress, SpriteColumns)));
        
        // Place counts 64 bytes per tile slot, giving 1536 slots. The font starts at slot 0x580
        // (1408), leaving exactly its 128 tiles.
        var tiles = new byte[0x18000];

        // The base tiles' address is read from the word at 0x1EE028. Their 256 tiles fill slots 0
        // to 255.
        Place(tiles, 0, TileSet.FromPacked4Bpp(
            ReadStack(rom, rom.U32(0x1EE028), BaseTileBytes, "the base tiles")));
        // 8192 bytes are 256 tiles, filling slots 256 to 511.
        Place(tiles, 0x100, TileSet.FromPacked4Bpp(
            ReadStack(rom, TileAddress, TitleTileBytes, "the title tileset")));
        Place(tiles, 0x580,TileSet.FromPacked4Bpp(
            ReadStack(rom, FontAddress, FontBytes, "the title font")));

        var logo = new MapTile[TitleScreenImporter.LayoutWords];

        for (int i = 0; i < TitleScreenImporter.LayoutWords; i++)
            logo[i] = BattleUiImporter.DecodeTile(rom.U16(LayoutAddress + (uint)(2 * i)));

        // Blanks columns 12 to 19 of rows 13 and 14: 428 = 13·32 + 12 and 460 = 14·32 + 12.
        foreach (int overshoot in new[] { 428, 460 })
        {
            for (int column = 0; column < 8; column++)
                logo[overshoot + column] = default;
        }

        // 354 = 11·32 sprite cells + 2 ™ letters. This is an upper bound, since zero words are
        // skipped, hence ToImmutable.
        var cast = System.Collections.Immutable.ImmutableArray.CreateBuilder<TitleSprite>(354);

        for (int y = 0; y < SpriteRows; y++)
        {
            for (int x = 0; x < SpriteColumns; x++)
            {
                // Row-major, so y 1, x 3 reads word 35 at 0x101BE0 + 70.
                ushort tile = rom.U16(SpriteLayoutAddress + (uint)(2 * (y * SpriteColumns + x)));

                // A zero word is an empty cell and makes no sprite.
                if (tile == 0)
                    continue;

                // Sprite row 0 sits at pixel row 32.
                cast.Add(new TitleSprite(
                    BattleUiImporter.DecodeTile(tile),
                    x * 8,
                    32 + y * 8,
                    false));
            }
        }

        // The ™ is built here rather than read from the table: tiles 98 and 99, side by side at x
        // 206 and 214.
        for (int letter = 0; letter < 2; letter++)
        {
            cast.Add(new TitleSprite(
                new MapTile(TrademarkTile + letter, false, false, true, 2),
                TrademarkX + letter * 8,
                TrademarkY,
                true));
        }

        return new TitleScreenGraphics(
            new TileSet(tiles.ToArray().ToImmutableArray()),
            logo.ToImmutableArray(),
            cast.ToImmutable(),
            palettes.MoveToImmutable());
    }

    /// <summary>
    /// Decompresses a stack that decompresses to <paramref name="expected"/>
    /// bytes, whole tiles or not.
    /// </summary>
    private static byte[] ReadStack(RomImage rom, uint address, int expected, string what)
    {
        byte[] bytes = StackCompression.Decompress(rom.Span[(int)address..]).Bytes;

        // Only this exact length is accepted, unlike the witch screen's reader, which takes any
        // whole-tile length up to its limit.
        if (bytes.Length != expected)
            throw new InvalidDataException($"{what} at ${address:X} decompresses to {bytes.Length} bytes, expected {expected}.");

        return bytes;
    }

    /// <summary>
    /// Copies a tile set into a bank.
    /// </summary>
    private static void Place(byte[] vram, int firstTile, TileSet tiles) =>
        tiles.Pixels.CopyTo(vram.AsSpan(firstTile * 32 * 2));
}
