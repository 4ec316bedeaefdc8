using System;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

/// <summary>
/// pt_Mapsprites (<c>$C8000</c>): three variants per sprite, each a BasicCompression stream
/// of 576 bytes holding two 24x24 frames of nine tiles. One shared palette at <c>$309E</c>.
/// </summary>
public static class MapSpriteImporter
{
    /// <summary>
    /// This is two frames of nine tiles at 32 bytes per 4bpp 8x8 tile, so 2 × 9 × 32 = 576.
    /// </summary>
    public const int StreamBytes = 576;

    public static Palette ImportPalette(RomImage rom)
        => Palette.FromBigEndianBytes(rom.Slice(0x309E, 32));

    /// <summary>The byte address of one variant's stream.</summary>
    public static uint StreamAddress(RomImage rom, int sprite, int variant)
    {
        if ((uint)sprite >= 240)
            throw new ArgumentOutOfRangeException(nameof(sprite), $"Map sprite {sprite} has no pt_Mapsprites entry (0-239).");
        if ((uint)variant >= 3)
            throw new ArgumentOutOfRangeException(nameof(variant));
        // Entries are grouped by sprite, then by variant. For example, sprite 5 variant 2 is entry
        // 17, read at $C8044.
        return rom.U32((uint)(0xC_8000 + (sprite * 3 + variant) * 4));
    }

    public static byte[] DecompressStream(RomImage rom, int sprite, int variant)
    {
        // The address is looked up before the free-slot check so that the refusal can report it.
        uint address = StreamAddress(rom, sprite, variant);

        // Slots 237-239 are free: their entries point past the sprite data, so they are
        // refused instead of decoding whatever follows as a stream.
        if (sprite >= 237)
            throw new NotSupportedException($"Map sprite {sprite} is an unused free slot (MAPSPRITE_FREE_SPOT): its pt_Mapsprites entry ${address:X6} points past the end of the sprite data, where there is no valid stream.");
        return BasicCompression.Decompress(rom.Span[(int)address..]).Bytes;
    }

    public static MapSprite Import(RomImage rom, int sprite) => new(
        sprite,
        ImportFrames(rom, sprite, 0),
        ImportFrames(rom, sprite, 1),
        ImportFrames(rom, sprite, 2));

    public static MapSpriteFrames ImportFrames(RomImage rom, int sprite, int variant)
        => DecodeFrames(DecompressStream(rom, sprite, variant), $"map sprite {sprite} variant {variant}");

    /// <summary>Split a decompressed stream into its two 24x24 frames.</summary>
    public static MapSpriteFrames DecodeFrames(byte[] stream, string what)
    {
        if (stream.Length != StreamBytes)
            throw new InvalidDataException($"{what} decompresses to {stream.Length} bytes, expected {StreamBytes}.");

        var tiles = TileSet.FromPacked4Bpp(stream);
        return new(Frame(tiles, 0), Frame(tiles, 1));
    }

    private static IndexedImage Frame(TileSet tiles, int frame)
    {
        var pixels = ImmutableArray.CreateBuilder<byte>(StreamBytes);
        // Setting Count fills the builder with zeros so the indexer can write anywhere.
        // MoveToImmutable then needs all 24 × 24 = 576 one-byte pixels.
        pixels.Count = StreamBytes;
        for (int tileIndex = 0; tileIndex < 9; tileIndex++)
        {
            // Tiles run down columns: tiles 0-2 fill the left column from top to bottom. For
            // example, tile 5 lands at column 1, row 2.
            int column = tileIndex / 3;
            int row = tileIndex % 3;
            // Frame 0 uses tiles 0-8 and frame 1 uses tiles 9-17.
            var tile = tiles.Tile(frame * 9 + tileIndex);
            for (int y = 0; y < TileSet.TileSize; y++)
                for (int x = 0; x < TileSet.TileSize; x++)
                    pixels[(row * TileSet.TileSize + y) * 24 + column * TileSet.TileSize + x] = tile[y * TileSet.TileSize + x];
        }
        return new IndexedImage(24, 24, pixels.MoveToImmutable());
    }
}
