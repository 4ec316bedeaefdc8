using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

/// <summary>
/// Imports the battle graphics of the spells, and their tables.
///
/// <see cref="ImportTilesets"/> reads the pictures, decompressed from the stack;
/// <see cref="Tables"/> are the rest, which the battle animations read at run
/// time.
/// </summary>
public static class SpellGraphicsImporter
{
    /// <summary>
    /// Word holding the address of <see cref="SpellGraphicsTable"/>.
    /// </summary>
    public const uint PointerToSpellGraphics = 0x1B800C;

    /// <summary>
    /// <c>table_SpellGraphics</c>: one address per <see cref="TilesetCount"/>
    /// spell set.
    /// </summary>
    public const uint SpellGraphicsTable = 0x1BEEE0;

    /// <summary>How many spell sets there are.</summary>
    public const int TilesetCount = 23;

    /// <summary>
    /// Every table the animations read that is not a set of pictures, at their
    /// battle ROM addresses.
    /// </summary>
    ///
    /// <remarks>
    /// Listed one by one, not found by label. Sizes are in bytes.
    /// </remarks>
    public static readonly ImmutableArray<(string Name, uint Address, int ByteLength)> Tables =
        ImmutableCollectionsMarshal.AsImmutableArray<(string Name, uint Address, int ByteLength)>(
        [
            ("sine.quadrants",        0x00183C,   4),
            ("sine.table",            0x001840, 130),
            ("blaze.variations",      0x01A594,  80),
            ("blaze.ground",          0x01A5E4, 112),
            ("blaze.destinations",    0x01BE1C,  14),
            ("blaze.flameTiles",      0x01BE2A,  24),
            ("blaze.meteors",         0x01BE42,  64),
            ("blaze.tail",            0x01BE82,  28),
            ("arrows.rows",           0x01AE20,  48),
            ("arrows.graphics",       0x01AE50,  96),
            ("cannon.rows",           0x01AEFA,  16),
            ("cannon.graphics",       0x01D776,  16),
            ("shot.rows",             0x01AF64,  24),
            ("shot.graphics",         0x01AF7C,  16),
            ("shot.explosions",       0x01D9CE,  16),
            ("shot.burstFrames",      0x01D9DE,  12),
            ("shot.explosionFrames",  0x01D9EA,  18),
            ("gunner.rows",           0x01AFEA,  24),
            ("gunner.graphics",       0x01B002,  16),
            ("gunner.blast",          0x01DC88,  96),
            ("dodge.graphics",        0x01B608,  16),
            ("healing.offsets",       0x01A8F4,  20),
            ("healing.graphics",      0x01A908,  32),
            ("healing.respawn",       0x01C7EE,   8),
            ("detox.graphics",        0x01AA88,   8),
            ("detox.grow",            0x01CE0C,  36),
            ("detox.shrink",          0x01CE2A,  36),
            ("detox.spark",           0x01CE48,   8),
            ("debuff.palette",        0x01ACC6,  18),
            ("debuff.cloud",          0x01D0E8,   8),
            ("debuff.frames",         0x01D0F6,   8),
            ("desoul.souls",          0x01A810,  16),
            ("desoul.background",     0x01A820,  40),
            ("desoul.graphics",       0x01C4FE,  64),
            ("freeze.rows",           0x01A6DA,  96),
            ("freeze.tileSets",       0x01C18A,  16),
            ("freeze.shards",         0x01C19A, 168),
            ("freeze.pulse",          0x01C242,   6),
            ("shake.offsets",         0x01B932,   8),
            ("bolt.variations",       0x01AB4E,  16),
            ("bolt.orbs",             0x01AB5E,  64),
            ("bolt.strikesA",         0x1AA8CA, 480),
            ("bolt.strikesB",         0x1AAA82, 480),
            ("bolt.pulse",            0x01CFF6,   6),
            ("blast.graphics",        0x01AA28,  24),
            ("blast.slashes",         0x01CBBA,  36),
            ("blast.frames",          0x01CBDE,  48),
            ("blast.pulse",           0x01CC0E,   6),
            ("blast.waves",           0x01CC14,  48),
            ("blast.slashTiles",      0x01CC44,  18),
            ("flame.graphics",        0x01D4A0,  40),
            ("flame.frames",          0x01D4C8,  30),
            ("snow.graphics",         0x01E8E2,  16),
            ("snow.frames",           0x01E8F2, 102),
            ("bubble.graphics",       0x01E786,   8),
            ("bubble.frames",         0x01E78E,  36),
            ("bubble.palette",        0x01B4F0,   6),
            ("demon.graphics",        0x01D2A2,   8),
            ("demon.frames",          0x01D2AA,  60),
            ("burst.graphics",        0x01EC9A,  16),
            ("burst.big",             0x01ECAA,  18),
            ("burst.small",           0x01ECBC,  12),
            ("dao.rocks",             0x01DE06,  24),
            ("dao.pulse",             0x01DE1E,   6),
            ("apollo.discs",          0x01DFA2,  16),
            ("apollo.spirits",        0x01DFB2,  16),
            ("apollo.tiles",          0x01DFC2,  12),
            ("apollo.pulse",          0x01DFCE,   6),
            ("neptun.blocks",         0x01B358,  12),
            ("neptun.god",            0x01B364,   8),
            ("neptun.sizzle",         0x01E106,   8),
            ("neptun.rain",           0x01E10E,  38),
            ("prism.sphere",          0x01B480,   8),
            ("oddeye.entries",        0x01B794,  28),
            ("phoenix.soundWave",     0x01EB88,   8),
            ("phoenix.frames",        0x01EB90,  18),
            ("phoenix.wedge",         0x01EBA2,   8),
            ("phoenix.cyclone",       0x01EBAA,  16),
        ]);

    /// <summary>Imports every spell set from the stack.</summary>
    /// <param name="rom">The ROM image.</param>
    public static ImmutableArray<SpellTileset> ImportTilesets(RomImage rom)
    {
        // MoveToImmutable needs Count to equal this capacity, so the loop must add exactly
        // TilesetCount sets or the call throws.
        var tilesets = ImmutableArray.CreateBuilder<SpellTileset>(TilesetCount);

        // Each ImportTileset call checks the table pointer again, so an unexpected image fails on
        // set 0.
        for (int index = 0; index < TilesetCount; index++)
            tilesets.Add(ImportTileset(rom, index));

        return tilesets.MoveToImmutable();
    }

    /// <summary>Imports set <paramref name="index"/> from the stack.</summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="index">The set, zero based.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="index"/> is not before <see cref="TilesetCount"/>.
    /// </exception>
    /// <exception cref="InvalidDataException">
    /// The table address or the entry do not say what this build expects.
    /// </exception>
    public static SpellTileset ImportTileset(RomImage rom, int index)
    {
        // The cast to uint turns a negative index into a large value, so one comparison rejects
        // both negatives and indexes of 23 or more.
        if ((uint)index >= TilesetCount)
            throw new ArgumentOutOfRangeException(nameof(index), $"Spell tile set {index} does not exist.");

        // The pointer word must name the table this importer has fixed; any other value means the
        // image is not laid out as these fixed addresses assume.
        uint table = rom.U32(PointerToSpellGraphics);
        if (table != SpellGraphicsTable)
        {
            throw new InvalidDataException(
                $"p_pt_SpellGraphics holds ${table:X}, expected ${SpellGraphicsTable:X}.");
        }

        // Four bytes per entry, so set 2 reads its address from 0x1BEEE8.
        uint entry = rom.U32((uint)(SpellGraphicsTable + 4 * index));
        // Entry layout: a length word at +0, three colour words at +2, +4 and +6, and the
        // compressed pixels from +8.
        int decompressedLength = rom.U16(entry);

        var colors = ImmutableArray.CreateBuilder<MdColor>(3);
        // The 0x0EEE mask keeps only bits 1 to 3 of the low three nibbles of each colour.
        for (int i = 0; i < 3; i++)
            colors.Add(new MdColor((ushort)(rom.U16(entry + 2 + (uint)(2 * i)) & 0x0EEE)));

        // The stream gets the rest of the image and ends where its own data says, not at a bound
        // set here.
        byte[] pixels = StackCompression.Decompress(rom.Span[((int)entry + 8)..]).Bytes;

        // The header length must match exactly and be whole 32-byte tiles, for example 0x0C00
        // bytes giving 96 tiles.
        if (pixels.Length != decompressedLength || decompressedLength % 32 != 0)
        {
            throw new InvalidDataException(
                $"Spell tile set {index} decompresses to {pixels.Length} bytes, its header says {decompressedLength}.");
        }

        return new SpellTileset(index, colors.MoveToImmutable(), TileSet.FromPacked4Bpp(pixels));
    }

    /// <summary>Imports every animation table, read from <see cref="Tables"/>.</summary>
    /// <param name="rom">The ROM image.</param>
    public static SpellTables ImportTables(RomImage rom)
    {
        // The indexer overwrites, so a name repeated in Tables would silently keep only its last
        // slice.
        var tables = ImmutableDictionary.CreateBuilder<string, ImmutableArray<byte>>();

        foreach (var (name, address, length) in Tables)
            tables[name] = rom.Slice(address, length).ToArray().ToImmutableArray();

        return new SpellTables(tables.ToImmutable());
    }
}
