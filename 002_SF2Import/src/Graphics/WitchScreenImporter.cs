using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the witch's screen: its plane, its tiles, its colours and its speech
/// balloon.
/// </summary>
public static class WitchScreenImporter
{
    /// <summary>ROM offset of the colours her screens wear.</summary>
    public const uint PaletteAddress = 0x1C46C2;

    /// <summary>ROM offset of the plane layout.</summary>
    public const uint LayoutAddress = 0x1C4702;

    /// <summary>ROM offset of her compressed tiles.</summary>
    public const uint TileAddress = 0x1C4E88;

    /// <summary>The largest her tile set can be.</summary>
    public const int TileBytes = 0x4000;

    /// <summary>
    /// ROM offset of her choices' colours.
    /// </summary>
    public const uint ChoicePaletteAddress = 0x02C01E;

    /// <summary>ROM offset of the speech balloon's words.</summary>
    public const uint BubbleTableAddress = 0x02C03E;

    /// <summary>ROM offset of the speech balloon's tiles: 64 of them.</summary>
    public const uint BalloonTileAddress = 0x02C3FE;

    /// <summary>Bytes of the speech balloon's tiles.</summary>
    public const int BalloonTileBytes = 64 * 32;

    /// <summary>Words of the speech balloon.</summary>
    public const int BubbleWords = 480;

    /// <summary>
    /// Reads the palettes, tiles, plane and speech balloon.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static WitchScreenGraphics Import(RomImage rom)
    {
        // Slot order: 0 is screen row one, 1 is the choices, 2 is screen row two.
        var palettes = ImmutableArray.CreateBuilder<Palette>(3);

        palettes.Add(ReadPalette(rom, PaletteAddress));
        palettes.Add(ReadPalette(rom, ChoicePaletteAddress));
        palettes.Add(ReadPalette(rom, PaletteAddress + 32));

        // At 64 bytes per slot this gives 1088 slots. The base tiles take 0 to 255, the witch set
        // at most 512 tiles from 256, and the balloon slots 1024 to 1087.
        var tiles = new byte[0x11000];

        // This uses the same pointer word as the title screen, but this reader accepts fewer than
        // 0x2000 bytes if they are whole tiles.
        Place(tiles, 0, TileSet.FromPacked4Bpp(
            ReadStack(rom, rom.U32(0x1EE028), TitleScreenImporter.BaseTileBytes, "the base tiles")));
        // The set may be shorter than TileBytes; the slots past its end stay zero.
        Place(tiles, 256, TileSet.FromPacked4Bpp(
            ReadStack(rom, TileAddress, TileBytes, "the witch tileset")));
        Place(tiles, 32 * 32, TileSet.FromPacked4Bpp(
            ReadStack(rom, BalloonTileAddress, BalloonTileBytes, "the speech balloon tiles")));

        //
        // The whole plane first, so the zones are copies rather than the same
        // words planted a second time.
        //
        var planeWords = new MapTile[0x400];

        // 0x400 words form a 32 by 32 plane, 2048 bytes from LayoutAddress.
        for (int i = 0; i < planeWords.Length; i++)
            planeWords[i] = BattleUiImporter.DecodeTile(rom.U16(LayoutAddress + (uint)(2 * i)));

        // Copies words 896 to 930, packed seven per row, to rows 5 to 9, columns 14 to 20. No
        // destination of either call overlaps a source, so the two calls can run in either order.
        CopyZone(planeWords, 896, 7, 5, 5 * 32 + 14);
        // Copies three words, 957 to 959, to row 10, columns 15 to 17.
        CopyZone(planeWords, 957, 3, 1, 10 * 32 + 15);
        
        // 480 words are 960 bytes, running from 0x02C03E up to BalloonTileAddress at 0x02C3FE.
        var balloonWords = ImmutableArray.CreateBuilder<MapTile>(BubbleWords);

        for (int i = 0; i < BubbleWords; i++)
            balloonWords.Add(BattleUiImporter.DecodeTile(rom.U16(BubbleTableAddress + (uint)(2 * i))));

        return new WitchScreenGraphics(
            new TileSet(tiles.ToArray().ToImmutableArray()),
            planeWords.ToImmutableArray(),
            palettes.MoveToImmutable(),
            balloonWords.MoveToImmutable());
    }
    
    /// <summary>Reads one row: 16 big endian words, masked to <c>$0EEE</c>.</summary>
    private static Palette ReadPalette(RomImage rom, uint address)
    {
        var colors = ImmutableArray.CreateBuilder<MdColor>(16);

        for (int i = 0; i < 16; i++)
            colors.Add(new MdColor((ushort)(rom.U16(address + (uint)(2 * i)) & 0x0EEE)));

        return new Palette(colors.MoveToImmutable());
    }

    /// <summary>
    /// Decompresses a whole number of tiles, not necessarily that many.
    /// </summary>
    private static byte[] ReadStack(RomImage rom, uint address, int limit, string what)
    {
        byte[] bytes = StackCompression.Decompress(rom.Span[(int)address..]).Bytes;

        // Shorter results are accepted as long as they are whole 32-byte tiles.
        if (bytes.Length % 32 != 0 || bytes.Length > limit)
            throw new InvalidDataException($"{what} at ${address:X} decompresses to {bytes.Length} bytes, expected whole tiles of at most {limit}.");

        return bytes;
    }

    /// <summary>
    /// Copies a rectangle of written words within the plane.
    /// </summary>
    /// <remarks>
    /// Where the source runs past the end of the plane, the default word is
    /// written instead.
    /// </remarks>
    private static void CopyZone(MapTile[] plane, int sourceWord, int width, int height, int cell)
    {
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // The source is packed width words per row, while the destination uses the plane's
                // 32-word stride.
                int source = sourceWord + row * width + column;
                plane[cell + row * 32 + column] =
                    source < plane.Length ? plane[source] : default;
            }
        }
    }

    /// <summary>
    /// 64 bytes per tile slot, the same stride as the title screen's 32 * 2.
    /// </summary>
    private static void Place(byte[] vram, int firstTile, TileSet tiles) =>
        tiles.Pixels.CopyTo(vram.AsSpan(firstTile * 64));
}
