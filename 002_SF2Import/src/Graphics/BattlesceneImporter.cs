/*
 * Reads the battlescene graphics and tables out of a RomImage and turns them into immutable data
 * objects. Most graphics sit behind a 32-bit pointer cell: Table checks that cell against a known
 * address, Count sizes the table from its first entry, and Entry bounds-checks an index before it
 * reads a record address. From a record, further blocks are reached through 16-bit offsets counted
 * from the word that holds them. Each compressed block goes through StackCompression and must
 * decompress to an exact byte length before TileSet.FromPacked4Bpp sees it. The class keeps no
 * state between calls, so its public methods can be called in any order, and unexpected data
 * raises InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Import.Compression;

namespace SF2.Import.Graphics;

/// <summary>
/// The battlescenes: their backgrounds, ground sets, weapon sprites and the battlesprites of allies
/// and enemies, together with their animations, layouts and tables.
/// </summary>
public static class BattlesceneImporter
{
    /// <summary>
    /// Cells that hold a 32-bit pointer. Table checks each of them against the matching table
    /// constant below before any table is read.
    /// </summary>
    public const uint PointerToBackgrounds = 0x0010_0000;

    public const uint PointerToGrounds = 0x001B_8000;

    public const uint PointerToWeapons = 0x001B_8004;

    public const uint PointerToWeaponPalettes = 0x001B_8008;

    public const uint PointerToAllySprites = 0x0018_0000;

    public const uint PointerToAllyAnimations = 0x0018_0014;

    public const uint PointerToEnemySprites = 0x0013_0000;

    /// <summary>
    /// Absolute addresses the pointer cells must hold. The first 32-bit entry of each table also
    /// marks where that table ends, which is how Count sizes it.
    /// </summary>
    public const uint BackgroundTable = 0x0010_1EE0;

    public const uint GroundTable = 0x001B_8028;

    public const uint WeaponTable = 0x001B_9A9A;

    public const uint WeaponPaletteTable = 0x001B_EE38;

    public const uint AllySpriteTable = 0x0018_001C;

    public const uint EnemySpriteTable = 0x0013_0004;

    /// <summary>
    /// Weapon palettes have no pointer table. Their count comes from this end address minus
    /// WeaponPaletteTable.
    /// </summary>
    public const uint WeaponPaletteEnd = 0x001B_EEE0;

    /// <summary>Three bytes per entry.</summary>
    public const uint AllyTable = 0x0001_F806;

    /// <summary>Two bytes per enemy.</summary>
    public const uint EnemyTable = 0x0001_F914;

    /// <summary><c>byte weapon sprite, byte palette</c>, one pair per weapon sprite.</summary>
    public const uint WeaponGraphicsTable = 0x0001_F9E2;

    /// <summary>One byte per battle.</summary>
    public const uint CustomBackgroundTable = 0x0001_FA8A;

    /// <summary>One byte per terrain type.</summary>
    public const uint TerrainBackgroundTable = 0x0001_9E5E;

    /// <summary>
    /// Both idle lists are byte lists ended by 0xFF; ReadIdleList reads them.
    /// </summary>
    public const uint AllyIdleList = 0x0001_FAD6;

    public const uint EnemyIdleList = 0x0001_FADD;

    public const uint BackgroundSwitchTable = 0x0001_FAB8;

    public const int Battles = 45;

    /// <summary>One more than the highest enemy number.</summary>
    public const int Enemies = 103;

    public const int TerrainTypes = 16;

    public const uint BackgroundLayoutAddress = 0x0001_FAEA;

    public const uint AllyPieces = 0x0001_F576;

    public const uint WeaponPieces = 0x0001_F606;

    public const uint GroundPieces = 0x0001_F686;

    public const uint EnemyLayoutAddress = 0x0001_F6B6;

    public const uint BasePaletteAddress = 0x0001_98A8;

    /// <summary>
    /// Two tilesets of this size make up a background: 192 tiles of 32 bytes each, 384 tiles in
    /// all.
    /// </summary>
    private const int TilesetBytes = 6144;

    /// <summary>
    /// Tiles in one ally frame, 4608 bytes decompressed.
    /// </summary>
    private const int FrameTilesAlly = 144;

    /// <summary>
    /// Tiles in one enemy frame, 6144 bytes decompressed. Twice this count is also the tile count
    /// of the background layout.
    /// </summary>
    private const int FrameTilesEnemy = 192;

    /// <summary>
    /// Subtracted from the tile field of a layout word to give an index into the imported
    /// background tileset.
    /// </summary>
    private const int BackgroundBase = 928;

    private const int AllyBase = 256;

    private const int WeaponBase = 1728;

    private const int GroundBase = 1920;

    /// <summary>
    /// Tile-word palette field (bits 13 and 14) set to 3, the fourth line when counting from one.
    /// </summary>
    private const int PaletteLine4 = 0x6000;

    /// <summary>
    /// Size word of a sprite entry. Its high byte 0x0F holds two 2-bit fields, each 3, which means
    /// four tiles across and four down.
    /// </summary>
    private const int SpriteSize4x4 = 0xF00;

    /// <summary>
    /// Bits of a 16-bit tile word. The low eleven bits, TileMask, hold the tile number.
    /// </summary>
    private const int PriorityBit = 0x8000;

    private const int MirrorBit = 1 << 11;

    private const int FlipBit = 1 << 12;

    private const int TileMask = 0x7FF;

    public const uint PointerToEnemyAnimations = 0x0018_0018;

    public const uint AllyAnimationsTable = 0x001A_AC3A;

    public const uint EnemyAnimationsTable = 0x001A_B796;

    public const uint PointerToStatusTiles = 0x0018_0004;

    /// <summary>
    /// Three 8-byte sprite entries that ImportStatusAnimation reads.
    /// </summary>
    public const uint SleepSprites = 0x0001_F128;

    /// <summary>
    /// Subtracted from a sleep sprite's tile number to index the decompressed status tiles.
    /// </summary>
    private const int StatusBase = 1968;

    /// <summary>
    /// Every pointer the battlescenes live behind holds the absolute address of its table.
    /// </summary>
    private static uint Table(RomImage rom, uint cell, uint expected, string name)
    {
        // Reads the cell as a 32-bit value. The value is returned only when it equals the expected
        // constant, so every later read works from a known table address.
        uint address = rom.U32(cell);
        if (address != expected)
        {
            // The name string goes into the message unchanged, so the exception names the cell
            // that held the wrong value.
            throw new InvalidDataException($"{name} holds ${address:X}, expected ${expected:X}.");
        }
        return address;
    }

    /// <summary>
    /// A table of pointers ends where its first entry points.
    /// </summary>
    private static int Count(RomImage rom, uint table) => (int)((rom.U32(table) - table) / 4u);

    /// <summary>
    /// The count is worked out again from the image on every call; BackgroundAddresses calls this
    /// once for each lookup.
    /// </summary>
    public static int BackgroundCount(RomImage rom) => Count(rom, Table(rom, PointerToBackgrounds, BackgroundTable, "p_pt_Backgrounds"));

    public static int GroundCount(RomImage rom) => Count(rom, Table(rom, PointerToGrounds, GroundTable, "p_pt_Grounds"));

    public static int WeaponCount(RomImage rom) => Count(rom, Table(rom, PointerToWeapons, WeaponTable, "p_pt_Weaponsprites"));

    /// <summary>The palettes are 4 bytes apiece.</summary>
    public static int WeaponPaletteCount(RomImage rom)
    {
        // This call only validates the pointer cell, and its return value is dropped. The count is
        // fixed: 0xA8 bytes divided by 4 gives 42 palettes.
        Table(rom, PointerToWeaponPalettes, WeaponPaletteTable, "p_WeaponPalettes");
        return (int)((WeaponPaletteEnd - WeaponPaletteTable) / 4);
    }

    public static int AllySpriteCount(RomImage rom) => Count(rom, Table(rom, PointerToAllySprites, AllySpriteTable, "p_pt_AllyBattlesprites"));

    public static int EnemySpriteCount(RomImage rom) => Count(rom, Table(rom, PointerToEnemySprites, EnemySpriteTable, "p_pt_EnemyBattlesprites"));

    private static uint Entry(RomImage rom, uint table, int index, int count, string what)
    {
        // The unsigned compare also rejects negative indices: -1 becomes 0xFFFFFFFF, which is
        // never below a count.
        if ((uint)index >= (uint)count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), $"{what} {index} has no table entry ({count} entries).");
        }
        return rom.U32(table + (uint)(4 * index));
    }

    /// <summary>The record and the three blocks its relative offsets point at.</summary>
    public static (uint Record, uint Tiles, uint HorizontalLayout, uint VerticalLayout) BackgroundAddresses(RomImage rom, int index)
    {
        // A background record starts with three 16-bit offsets. Each one is added to its own
        // address, not to the start of the record.
        uint record = Entry(rom, BackgroundTable, index, BackgroundCount(rom), "Battlescene background");
        // Example: a record at 0x102000 whose third word is 0x0010 puts the last block at 0x102004
        // + 0x10 = 0x102014.
        return (record, record + rom.U16(record), record + 2u + rom.U16(record + 2u), record + 4u + rom.U16(record + 4u));
    }

    public static BattlesceneBackground ImportBackground(RomImage rom, int index)
    {
        var (_, tiles, horizontal, vertical) = BackgroundAddresses(rom, index);

        // The block at the first offset and the block at the second offset are each decompressed
        // as one 6144-byte tileset. The block at the third offset is read as an uncompressed
        // palette.
        var horizontalTiles = StackCompression.Decompress(rom.Span[(int)tiles..]).Bytes;
        var verticalTiles = StackCompression.Decompress(rom.Span[(int)horizontal..]).Bytes;

        if (horizontalTiles.Length != TilesetBytes || verticalTiles.Length != TilesetBytes)
        {
            throw new InvalidDataException(
                $"Background {index} tilesets decompress to {horizontalTiles.Length} and {verticalTiles.Length} bytes, expected {TilesetBytes} each.");
        }

        // The two tilesets are joined in that order into one 384-tile set, the same size that
        // ImportLayouts checks the background layout against.
        return new BattlesceneBackground(
            index,
            TileSet.FromPacked4Bpp([.. horizontalTiles, .. verticalTiles]),
            ReadPaletteColorZeroCleared(rom, vertical));
    }

    /// <summary>
    /// Keeps only the bits in 0x0EEE, three per colour channel. For example 0xFFFF becomes 0x0EEE
    /// and 0x0123 becomes 0x0022.
    /// </summary>
    private static MdColor Color(ushort word) => new((ushort)(word & 0x0EEE));

    /// <summary>
    /// Reads sixteen consecutive words. TerrainTypes serves here only as the number 16.
    /// </summary>
    private static Palette ReadPalette(RomImage rom, uint at)
    {
        var colours = ImmutableArray.CreateBuilder<MdColor>(TerrainTypes);
        for (int i = 0; i < TerrainTypes; i++)
        {
            colours.Add(Color(rom.U16(at + (uint)(2 * i))));
        }
        return new Palette(colours.MoveToImmutable());
    }

    /// <summary>
    /// The same sixteen words, but colour 0 cleared.
    /// </summary>
    private static Palette ReadPaletteColorZeroCleared(RomImage rom, uint at)
    {
        var colours = ImmutableArray.CreateBuilder<MdColor>(TerrainTypes);
        colours.Add(new MdColor(0));
        for (int i = 1; i < TerrainTypes; i++)
        {
            colours.Add(Color(rom.U16(at + (uint)(2 * i))));
        }
        return new Palette(colours.MoveToImmutable());
    }

    public static BattlesceneGround ImportGround(RomImage rom, int index)
    {
        // A ground record starts with three raw colours at offsets 0, 2 and 4. A relative offset
        // at +6 leads to the compressed tiles.
        uint record = Entry(rom, GroundTable, index, GroundCount(rom), "Battlescene ground");

        var colours = ImmutableArray.CreateBuilder<MdColor>(3);
        for (int i = 0; i < 3; i++)
        {
            colours.Add(Color(rom.U16(record + (uint)(2 * i))));
        }

        uint tiles = record + 6u + rom.U16(record + 6u);
        var decompressed = StackCompression.Decompress(rom.Span[(int)tiles..]).Bytes;
        // 48 tiles of 32 bytes, 1536 bytes.
        int expected = 48 * 32;
        if (decompressed.Length != expected)
        {
            throw new InvalidDataException($"Ground {index} decompresses to {decompressed.Length} bytes, expected {expected}.");
        }

        return new BattlesceneGround(index, colours.MoveToImmutable(), TileSet.FromPacked4Bpp(decompressed));
    }

    public static uint AllySpriteAddress(RomImage rom, int index) => Entry(rom, AllySpriteTable, index, AllySpriteCount(rom), "Ally battlesprite");

    public static uint EnemySpriteAddress(RomImage rom, int index) => Entry(rom, EnemySpriteTable, index, EnemySpriteCount(rom), "Enemy battlesprite");

    public static BattleSprite ImportAllySprite(RomImage rom, int index) => ImportSprite(rom, AllySpriteAddress(rom, index), index, enemy: false);

    public static BattleSprite ImportEnemySprite(RomImage rom, int index) => ImportSprite(rom, EnemySpriteAddress(rom, index), index, enemy: true);

    public static (ImmutableArray<uint> Frames, uint Palettes) SpriteAddresses(RomImage rom, uint record)
    {
        // The word at +4 is an offset from +4 to the palettes. The frame offsets fill every word
        // from +6 up to that address.
        uint palettes = record + 4u + rom.U16(record + 4u);
        // The palettes must lie at least one word past +6, so there is at least one frame, and an
        // even distance away so the frame words divide evenly.
        if (palettes < record + 8u || (palettes - (record + 6u)) % 2u != 0)
        {
            throw new InvalidDataException($"Battlesprite at ${record:X} has its palettes at ${palettes:X}.");
        }

        // Example: record 0x130100 with 0x000A at +4 puts the palettes at 0x13010E. That leaves
        // (0x13010E - 0x130106) / 2 = 4 frame words.
        var frames = ImmutableArray.CreateBuilder<uint>((int)(palettes - (record + 6u)) / 2);
        for (int i = 0; i < frames.Capacity; i++)
        {
            uint cell = record + 6u + (uint)(2 * i);
            // Each frame offset is counted from the word that holds it, so every frame address is
            // its cell plus the stored value.
            frames.Add(cell + rom.U16(cell));
        }
        return (frames.MoveToImmutable(), palettes);
    }

    private static BattleSprite ImportSprite(RomImage rom, uint record, int index, bool enemy)
    {
        var (addresses, palettes) = SpriteAddresses(rom, record);

        // Every frame of one sprite has the same tile count, which is fixed by the enemy flag.
        int tiles = enemy ? FrameTilesEnemy : FrameTilesAlly;
        var frames = ImmutableArray.CreateBuilder<TileSet>(addresses.Length);
        foreach (uint address in addresses)
        {
            var decompressed = StackCompression.Decompress(rom.Span[(int)address..]).Bytes;
            if (decompressed.Length != tiles * 32)
            {
                throw new InvalidDataException(
                    $"A frame of battlesprite {index} at ${address:X} decompresses to {decompressed.Length} bytes, expected {tiles * 32}.");
            }
            frames.Add(TileSet.FromPacked4Bpp(decompressed));
        }

        // Whatever the frames point at must be a whole number of 32-byte palettes, finishing
        // where the first frame begins.
        uint firstFrame = addresses.Min();
        // This also rejects a first frame at or before the palette start. Without that, the
        // subtraction would wrap around and could still pass the modulus test.
        if ((firstFrame - palettes) % 32 != 0 || firstFrame <= palettes)
        {
            throw new InvalidDataException($"Battlesprite {index}: ${firstFrame - palettes:X} bytes between its palettes and its first frame are not whole palettes.");
        }

        // Example: 0x40 bytes between palettes and first frame give two palettes, each read with
        // colour 0 cleared.
        int paletteCount = (int)(firstFrame - palettes) / 32;
        var palettesOut = ImmutableArray.CreateBuilder<Palette>(paletteCount);
        for (int i = 0; i < paletteCount; i++)
        {
            palettesOut.Add(ReadPaletteColorZeroCleared(rom, palettes + (uint)(i * 32)));
        }

        // The byte at +2 is passed on twice: once as a signed value, and once subtracted from 128
        // for enemies or 96 for allies. For an ally, a raw 0x20 gives 64.
        byte raw = rom.U8(record + 2u);
        return new BattleSprite(
            index,
            enemy,
            rom.U16(record),
            palettesOut.MoveToImmutable(),
            frames.MoveToImmutable(),
            rom.S8(record + 2u),
            rom.S8(record + 3u),
            (sbyte)((enemy ? 128 : 96) - raw));
    }

    public static WeaponSprite ImportWeapon(RomImage rom, int index)
    {
        uint record = Entry(rom, WeaponTable, index, WeaponCount(rom), "Weaponsprite");
        // The table entry points straight at compressed data, with no record header in front.
        var decompressed = StackCompression.Decompress(rom.Span[(int)record..]).Bytes;
        // 256 tiles of 32 bytes, 8192 bytes.
        int expected = 256 * 32;
        if (decompressed.Length != expected)
        {
            throw new InvalidDataException($"Weaponsprite {index} decompresses to {decompressed.Length} bytes, expected {expected}.");
        }
        return new WeaponSprite(index, TileSet.FromPacked4Bpp(decompressed));
    }

    public static WeaponPalette ImportWeaponPalette(RomImage rom, int index)
    {
        if ((uint)index >= (uint)WeaponPaletteCount(rom))
        {
            throw new ArgumentOutOfRangeException(nameof(index), $"Weapon palette {index} does not exist.");
        }
        // Each palette is two raw colour words, 4 bytes per entry.
        uint record = (uint)(WeaponPaletteTable + 4 * index);
        return new WeaponPalette(index, Color(rom.U16(record)), Color(rom.U16(record + 2)));
    }

    public static WeaponIdlePose ImportWeaponIdlePose(RomImage rom, int animation)
    {
        // Goes through the ally animation pointer without the Table check, and does not
        // bounds-check the animation index. ImportAnimations calls it only for indices below its
        // own count.
        uint idle = rom.U32(PointerToAllyAnimations);
        uint pose = rom.U32(idle + (uint)(4 * animation));
        // Offsets 4 to 7 come from the record's second 4-byte group. Offsets 14 and 15 are bytes 6
        // and 7 of the first 8-byte frame, which starts at +8.
        return new WeaponIdlePose(rom.U8(pose + 4), rom.U8(pose + 5), rom.S8(pose + 6), rom.S8(pose + 7), rom.S8(pose + 14), rom.S8(pose + 15));
    }

    public static uint AllyAnimationTable(RomImage rom) => rom.U32(PointerToAllyAnimations);

    public static uint EnemyAnimationTable(RomImage rom) => rom.U32(PointerToEnemyAnimations);

    private static AnimationHeader ReadAnimationHeader(RomImage rom, uint at)
    {
        // The first byte is the frame count and must be from 1 to 64. A zero or larger byte is
        // taken as a pointer into the wrong data.
        int frames = rom.U8(at);
        if (frames == 0 || frames > 64)
        {
            throw new InvalidDataException($"The animation at ${at:X} claims {frames} frames.");
        }
        // The fourth byte is kept only as a flag: any nonzero value counts as set.
        return new AnimationHeader(frames, rom.U8(at + 1), rom.U8(at + 2), rom.U8(at + 3) != 0);
    }

    public static BattlesceneAnimations ImportAnimations(RomImage rom)
    {
        uint allies = Table(rom, PointerToAllyAnimations, AllyAnimationsTable, "p_pt_AllyAnimations");
        uint enemies = Table(rom, PointerToEnemyAnimations, EnemyAnimationsTable, "p_pt_EnemyAnimations");
        // Both counts come from the first pointer of each table, as in Count.
        int allyCount = Count(rom, allies);
        int enemyCount = Count(rom, enemies);

        var alliesOut = ImmutableArray.CreateBuilder<AllyAnimation>(allyCount);
        for (int animation = 0; animation < allyCount; animation++)
        {
            uint record = rom.U32(allies + (uint)(4 * animation));
            var header = ReadAnimationHeader(rom, record);
            var pose = ImportWeaponIdlePose(rom, animation);

            var frames = ImmutableArray.CreateBuilder<AllyAnimationFrame>(header.FrameCount);
            for (int frame = 0; frame < header.FrameCount; frame++)
            {
                // Ally records have 8 bytes before their frames and 8 bytes per frame. A 3-frame
                // record spans 8 + 24 = 32 bytes.
                uint at = record + 8u + (uint)(8 * frame);
                frames.Add(new AllyAnimationFrame(
                    rom.U8(at), rom.U8(at + 1), rom.S8(at + 2), rom.S8(at + 3),
                    rom.U8(at + 4), rom.U8(at + 5), rom.S8(at + 6), rom.S8(at + 7)));
            }
            alliesOut.Add(new AllyAnimation(animation, header, pose, frames.MoveToImmutable()));
        }

        var enemiesOut = ImmutableArray.CreateBuilder<EnemyAnimation>(enemyCount);
        for (int animation = 0; animation < enemyCount; animation++)
        {
            uint record = rom.U32(enemies + (uint)(4 * animation));
            var header = ReadAnimationHeader(rom, record);
            var frames = ImmutableArray.CreateBuilder<EnemyAnimationFrame>(header.FrameCount);
            for (int frame = 0; frame < header.FrameCount; frame++)
            {
                // Enemy records have only the 4-byte header, followed by 4 bytes per frame.
                uint at = record + 4u + (uint)(4 * frame);
                frames.Add(new EnemyAnimationFrame(rom.U8(at), rom.U8(at + 1), rom.S8(at + 2), rom.S8(at + 3)));
            }
            enemiesOut.Add(new EnemyAnimation(animation, header, frames.MoveToImmutable()));
        }

        return new BattlesceneAnimations(alliesOut.MoveToImmutable(), enemiesOut.MoveToImmutable());
    }

    public static BattlesceneLayouts ImportLayouts(RomImage rom)
    {
        var background = ImmutableArray.CreateBuilder<int>(2 * FrameTilesEnemy);
        var backgroundIndices = new HashSet<int>();
        // Reads 384 tile words, one for each tile of the joined background tileset.
        for (int i = 0; i < 2 * FrameTilesEnemy; i++)
        {
            int word = rom.U16((uint)(BattlesceneImporter.BackgroundLayoutAddress + 2 * i));
            // Example: word 0x63A0 has tile field 0x3A0 = 928, so it maps to background tile 0,
            // and its upper bits equal PaletteLine4.
            int tile = (word & TileMask) - BackgroundBase;
            // The upper bits must be exactly the palette field, so priority, mirror and flip must
            // all be clear. Together with the range test and HashSet.Add refusing repeats, this
            // makes the layout a permutation of 0 to 383.
            if ((word & ~TileMask) != PaletteLine4 || tile < 0 || tile >= 2 * FrameTilesEnemy || !backgroundIndices.Add(tile))
            {
                throw new InvalidDataException($"Background layout word {i} is ${word:X4}: not a tile of the background on palette line 4, or a repeat.");
            }
            background.Add(tile);
        }

        var enemy = ImmutableArray.CreateBuilder<int>(FrameTilesEnemy);
        for (int i = 0; i < FrameTilesEnemy; i++)
        {
            enemy.Add(rom.U8((uint)(BattlesceneImporter.EnemyLayoutAddress + i)));
        }
        // 192 distinct values that are all below 192 cover every enemy frame tile exactly once.
        if (enemy.Distinct().Count() != enemy.Count || enemy.Any(tile => tile >= FrameTilesEnemy))
        {
            throw new InvalidDataException("The enemy layout is not a permutation of the 192 tiles of an enemy frame.");
        }

        // 18 ally pieces, 16 weapon pieces and 6 ground pieces. Ally and weapon pieces expect
        // palette field 0 with priority; ground pieces expect field 2 without it.
        var ally = ReadPieces(rom, BattlesceneImporter.AllyPieces, 18, AllyBase, 0, priority: true);
        var weapon = ReadPieces(rom, BattlesceneImporter.WeaponPieces, TerrainTypes, WeaponBase, 0, priority: true);
        var ground = ReadPieces(rom, BattlesceneImporter.GroundPieces, 6, GroundBase, 2, priority: false);

        var basePalette = ReadPalette(rom, BattlesceneImporter.BasePaletteAddress);
        var status = ImportStatusAnimation(rom);

        return new BattlesceneLayouts(background.MoveToImmutable(), enemy.MoveToImmutable(), ally, weapon, ground, basePalette, status);
    }

    private static StatusAnimationGraphics ImportStatusAnimation(RomImage rom)
    {
        uint record = rom.U32(PointerToStatusTiles);
        var decompressed = StackCompression.Decompress(rom.Span[(int)record..]).Bytes;
        // 39 tiles of 32 bytes, 1248 bytes. The pointer cell is read without the Table check.
        int expected = 39 * 32;
        if (decompressed.Length != expected)
        {
            throw new InvalidDataException($"The status animation tiles decompress to {decompressed.Length} bytes, expected {expected}.");
        }

        var sleep = ImmutableArray.CreateBuilder<StatusPiece>(3);
        for (int i = 0; i < 3; i++)
        {
            uint at = (uint)(SleepSprites + 8 * i);
            // The size byte sits in the high half of the word. Its bits 2–3 and 0–1 each turn into
            // a count from 1 to 4.
            int size = rom.U16(at + 2) >> 8;
            int tile = rom.U16(at + 4);
            // Bits 13 to 15 must read 110: priority set and palette field 2.
            if ((tile & 0xE000) != 0xC000)
            {
                throw new InvalidDataException($"A sleep sprite at ${at:X} is tile ${tile:X4}, not palette line 3 with priority.");
            }
            // The words at +0 and +6 are kept as signed coordinates and passed on without the 128
            // offset that ReadPieces removes.
            sleep.Add(new StatusPiece((short)rom.U16(at), (short)rom.U16(at + 6), ((size >> 2) & 3) + 1, (size & 3) + 1, (tile & TileMask) - StatusBase));
        }

        var poison = ImmutableArray.CreateBuilder<StatusPiece>(4);
        for (int frame = 0; frame < 4; frame++)
        {
            // Poison frames are not read from the image. Each is a six-tile piece starting at tile
            // 15, 21, 27 or 33, so the last one ends exactly at tile 39, the end of the status
            // tiles.
            poison.Add(new StatusPiece(-32, -12, 3, 2, 15 + 6 * frame));
        }

        return new StatusAnimationGraphics(
            TileSet.FromPacked4Bpp(decompressed),
            new StatusPiece(-8, -8, 2, 2, 11),
            poison.MoveToImmutable(),
            sleep.MoveToImmutable());
    }

    private static ImmutableArray<ScenePiece> ReadPieces(RomImage rom, uint address, int count, int baseTile, int expectedPalette, bool priority)
    {
        var pieces = ImmutableArray.CreateBuilder<ScenePiece>(count);
        for (int i = 0; i < count; i++)
        {
            // Each entry is 8 bytes: y, size word, tile word, x.
            uint at = address + (uint)(8 * i);
            int y0 = rom.U16(at);
            int size = rom.U16(at + 2);
            int tile = rom.U16(at + 4);
            int x0 = rom.U16(at + 6);
            // Example: an ally tile field of 0x110 = 272 minus AllyBase 256 gives index 16, the
            // start of the second group of 16 tiles.
            int tileIndex = (tile & TileMask) - baseTile;
            // The size word is compared whole, so any extra bit beside the 4 x 4 fields rejects
            // the piece.
            if (size != SpriteSize4x4
                || ((tile & 0x6000) >> 13) != expectedPalette
                || ((tile & PriorityBit) != 0) != priority
                || tileIndex < 0
                || tileIndex % TerrainTypes != 0)
            {
                throw new InvalidDataException(
                    $"The vdp sprite at ${at:X} (size ${size:X4}, tile ${tile:X4}) is not a 4 x 4 piece of the figure it belongs to.");
            }
            // 128 is subtracted from both coordinates, so a raw x of 0x0100 becomes 128 and a raw
            // 0x0080 becomes 0.
            pieces.Add(new ScenePiece(x0 - 128, y0 - 128, tileIndex, (tile & MirrorBit) != 0, (tile & FlipBit) != 0));
        }
        return pieces.MoveToImmutable();
    }

    public static BattlesceneTables ImportTables(RomImage rom)
    {
        // 90 entries of three bytes each, at AllyTable + 3 × entry.
        var ally = ImmutableArray.CreateBuilder<AllySpriteChoice>(90);
        for (int battle = 0; battle < 90; battle++)
        {
            ally.Add(new AllySpriteChoice(rom.U8((uint)(BattlesceneImporter.AllyTable + 3 * battle)), rom.U8((uint)(BattlesceneImporter.AllyTable + 3 * battle + 1)), rom.U8((uint)(BattlesceneImporter.AllyTable + 3 * battle + 2))));
        }

        var enemy = ImmutableArray.CreateBuilder<EnemySpriteChoice>(Enemies);
        for (int battle = 0; battle < Enemies; battle++)
        {
            enemy.Add(new EnemySpriteChoice(rom.U8((uint)(BattlesceneImporter.EnemyTable + 2 * battle)), rom.U8((uint)(BattlesceneImporter.EnemyTable + 2 * battle + 1))));
        }

        // 84 pairs of bytes: weapon sprite, then palette.
        int weaponCount = 84;
        var weapon = ImmutableArray.CreateBuilder<WeaponChoice>(weaponCount);
        for (int sprite = 0; sprite < weaponCount; sprite++)
        {
            weapon.Add(new WeaponChoice(rom.U8((uint)(BattlesceneImporter.WeaponGraphicsTable + 2 * sprite)), rom.U8((uint)(BattlesceneImporter.WeaponGraphicsTable + 2 * sprite + 1))));
        }

        var custom = ImmutableArray.CreateBuilder<int>(Battles);
        for (int battle = 0; battle < Battles; battle++)
        {
            custom.Add(rom.U8((uint)(BattlesceneImporter.CustomBackgroundTable + battle)));
        }

        var terrain = ImmutableArray.CreateBuilder<int>(TerrainTypes);
        for (int type = 0; type < TerrainTypes; type++)
        {
            terrain.Add(rom.U8((uint)(BattlesceneImporter.TerrainBackgroundTable + type)));
        }

        return new BattlesceneTables(
            ally.MoveToImmutable(),
            enemy.MoveToImmutable(),
            weapon.MoveToImmutable(),
            custom.MoveToImmutable(),
            terrain.MoveToImmutable(),
            ReadIdleList(rom, BattlesceneImporter.AllyIdleList),
            ReadIdleList(rom, BattlesceneImporter.EnemyIdleList));
    }

    private static ImmutableArray<int> ReadIdleList(RomImage rom, uint at)
    {
        var list = ImmutableArray.CreateBuilder<int>();
        // Stops at the first 0xFF, which is not added to the list, so a list that begins with 0xFF
        // comes back empty. There is no length limit other than that byte.
        for (uint i = at; rom.U8(i) != 0xFF; i++)
        {
            list.Add(rom.U8(i));
        }
        // ToImmutable rather than MoveToImmutable, since the builder was created without a known
        // capacity.
        return list.ToImmutable();
    }

    /// <summary>
    /// Battlescenes <c>0</c> to <c>0x1D</c>: <c>1</c> if the byte is set, <c>0</c> otherwise.
    /// </summary>
    public static ImmutableArray<int> ImportBackgroundEnemySwitch(RomImage rom)
    {
        // Reads 0x1E = 30 bytes. Any nonzero byte becomes 1, so the result holds only 0 and 1.
        var table = ImmutableArray.CreateBuilder<int>(0x1E);
        for (uint i = 0; i < 0x1E; i++)
        {
            table.Add(rom.U8(BattlesceneImporter.BackgroundSwitchTable + i) != 0 ? 1 : 0);
        }
        return table.MoveToImmutable();
    }
}
