/*
 * Reads four invocation sprites from a RomImage, each with a header, a frame table, a 15-color
 * palette and two compressed tile sections per frame. Each frame becomes an ally-page and an
 * enemy-page tile set. Import checks each sprite pointer and header before reading, and raises
 * InvalidDataException when a pointer, palette offset or section size falls outside the expected
 * shape. ImportLayout and ImportMirrorLayout read the 36-word invocation layout and its mirror
 * separately, as raw words.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

/// <summary>
/// Decodes the four invocation pictures and their tile layouts.
/// </summary>
public static class InvocationSpriteImporter
{
    /// <summary>Four pointers to the invocation sprites.</summary>
    public const uint PointerToInvocationSprites = 0x12A2F8;

    /// <summary>The sprites' data, ending immediately before <c>$12FADE</c>.</summary>
    public const uint InvocationSpriteTable = 0x12A308;
    private const uint InvocationSpriteTableEnd = 0x12FADE;

    public const uint InvocationLayoutAddress = 0x1F7BE;

    public const uint InvocationMirrorLayoutAddress = 0x1E290;

    public const int SpriteCount = 4;

    /// <summary>
    /// Each decompressed section must be 128 tiles; the enemy page reuses 80 and then 64 tiles,
    /// both taken from the start of the second section.
    /// </summary>
    private const int SectionTiles = 128;
    private const int SecondSectionFirstTiles = 80;
    private const int SecondSectionNextTiles = 64;
    private const int PaletteColors = 15;

    public static ImmutableArray<InvocationSprite> Import(RomImage rom)
    {
        var sprites = ImmutableArray.CreateBuilder<InvocationSprite>(SpriteCount);
        for (var index = 0; index < SpriteCount; index++)
        {
            var spriteAddress = rom.U32(PointerToInvocationSprites + 4u * (uint)index);
            if (spriteAddress < InvocationSpriteTable ||
                spriteAddress >= InvocationSpriteTableEnd)
            {
                throw new InvalidDataException(
                    $"Invocation sprite {index} points at ${spriteAddress:X}, " +
                    "outside the pictures' data.");
            }

            // The header holds the width at +0, the height at +2 and the palette offset at +6; the
            // frame table starts at +8, with four bytes per frame.
            var width = rom.U16(spriteAddress);
            var height = rom.U16(spriteAddress + 2u);
            var paletteOffset = rom.U16(spriteAddress + 6u);
            // The offset must be at least 6 and leave 2 mod 4, which gives a whole number of
            // frames: 6 gives one frame and 10 gives two.
            if (paletteOffset < 6 || paletteOffset % 4 != 2)
            {
                throw new InvalidDataException(
                    $"Invocation sprite {index}'s palette offset ${paletteOffset:X} " +
                    "does not follow a frame table.");
            }
            var frameCount = (paletteOffset - 2) / 4;

            var palette = ImmutableArray.CreateBuilder<MdColor>(PaletteColors);
            for (var color = 0; color < PaletteColors; color++)
            {
                // Colors start at header + 8 + paletteOffset, and masking with 0x0EEE clears every
                // bit outside those positions before the MdColor is built.
                palette.Add(new MdColor((ushort)(rom.U16(
                    spriteAddress + 8u + (uint)paletteOffset + 2u * (uint)color) & 0x0EEE)));
            }

            var frames = ImmutableArray.CreateBuilder<InvocationFrame>(frameCount);
            for (var frame = 0; frame < frameCount; frame++)
            {
                // Each table entry holds two 16-bit offsets, each counted from the address of its
                // own word, so the second offset is added to tableAddress + 2.
                var tableAddress = spriteAddress + 8u + 4u * (uint)frame;
                var first = StackCompression.Decompress(
                    rom.Span[(int)(tableAddress + rom.U16(tableAddress))..]);
                var second = StackCompression.Decompress(
                    rom.Span[(int)(tableAddress + 2 + rom.U16(tableAddress + 2u))..]);
                if (first.Bytes.Length != SectionTiles * 32)
                {
                    throw new InvalidDataException(
                        $"Invocation sprite {index} frame {frame}'s first section is " +
                        $"{first.Bytes.Length} bytes, not {SectionTiles} tiles.");
                }

                if (second.Bytes.Length != SectionTiles * 32)
                {
                    throw new InvalidDataException(
                        $"Invocation sprite {index} frame {frame}'s second section is " +
                        $"{second.Bytes.Length} bytes, not {SectionTiles} tiles.");
                }

                frames.Add(new InvocationFrame(
                    Tiles(first.Bytes, second.Bytes, allyPage: true),
                    Tiles(first.Bytes, second.Bytes, allyPage: false)));
            }

            sprites.Add(new InvocationSprite(index, width, height, [.. palette], frames.MoveToImmutable()));
        }

        return sprites.MoveToImmutable();
    }

    private static TileSet Tiles(byte[] first, byte[] second, bool allyPage)
    {
        // The ally page is 272 tiles: the first section goes in tiles 0-127 and the second in
        // 144-271, leaving 128-143 zero. The enemy page is 480 tiles: the first section goes in
        // 0-127, the second section's first 80 tiles in 144-223, and its first 64 tiles again in
        // 416-479, with the gaps left zero.
        var tiles = new byte[(allyPage ? 272 : 480) * 0x20];
        Array.Copy(first, 0, tiles, 0, first.Length);
        if (allyPage)
        {
            Array.Copy(second, 0, tiles, 144 * 0x20, second.Length);
        }
        else
        {
            Array.Copy(second, 0, tiles, 144 * 0x20, SecondSectionFirstTiles * 0x20);
            Array.Copy(second, 0, tiles, 416 * 0x20, SecondSectionNextTiles * 0x20);
        }

        return TileSet.FromPacked4Bpp(tiles);
    }

    /// <summary>The 36 tile words of the invocation layout.</summary>
    public static InvocationLayout ImportLayout(RomImage rom) => ReadLayout(rom, InvocationLayoutAddress);

    public static InvocationLayout ImportMirrorLayout(RomImage rom) =>
        ReadLayout(rom, InvocationMirrorLayoutAddress);

    private static InvocationLayout ReadLayout(RomImage rom, uint address)
    {
        // The 36 words are stored as raw ints, without DecodeTile, so the flip, palette and
        // priority bits stay in each value.
        var tiles = ImmutableArray.CreateBuilder<int>(36);
        for (var index = 0; index < 36; index++)
        {
            tiles.Add(rom.U16(address + 2u * (uint)index));
        }

        return new InvocationLayout(tiles.MoveToImmutable());
    }
}
