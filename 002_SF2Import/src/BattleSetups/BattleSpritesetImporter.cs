/*
 * Parses the forty-five battle spritesets, each reached through the pointer table at 0x1B30EE.
 * Read decodes one record by moving a single cursor through a four-byte header of counts, then the
 * twelve-byte ally and enemy entries, the twelve-byte AI regions and the two-byte AI points, in
 * that fixed order. Read also returns the record's byte length, which AiMovementTablesImporter
 * uses to find the AI points from the record's end. Values the record types cannot represent throw
 * InvalidDataException.
 */
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

/// <summary>The battle spritesets: forty-five battles, each a header of four counts
/// followed by the ally, enemy and region entries and the AI points.</summary>
public static class BattleSpritesetImporter
{
    const int HeaderSize = 4, EntitySize = 12, RegionSize = 12, AiPointSize = 2;

    public static ImmutableArray<BattleSetup> Import(RomImage rom)
    {
        var battles = ImmutableArray.CreateBuilder<BattleSetup>(45);
        for (int battle = 0; battle < 45; battle++)
        {
            uint pointer = rom.U32((uint)(0x1B30EE + battle * 4));
            // Import only needs the records, so the length is discarded here.
            battles.Add(Read(rom, battle, pointer, out _));
        }

        return battles.MoveToImmutable();
    }

    /// <summary>The spriteset at <paramref name="address"/>; its length is computed
    /// from the four counts in its header.</summary>
    public static BattleSetup Read(RomImage rom, int battle, uint address, out int length)
    {
        int allies = rom.U8(address), enemies = rom.U8(address + 1);
        int regions = rom.U8(address + 2), aiPoints = rom.U8(address + 3);
        // With 2 allies, 8 enemies, 1 region and 3 AI points the length is 4 + 10 × 12 + 12 + 6 =
        // 142 bytes. It is checked against the ROM before any entry is read.
        length = HeaderSize + (allies + enemies) * EntitySize + regions * RegionSize + aiPoints * AiPointSize;
        if (address + length > rom.Length)
            throw new InvalidDataException($"Battle {battle}: spriteset at {address:X} claims {length} bytes, past the end of the ROM.");
        uint at = address + HeaderSize;

        var allyPlacements = ImmutableArray.CreateBuilder<AllyPlacement>(allies);
        // Bytes 0 to 3 of an ally entry are kept as raw bytes, 4 and 5 form the item word, and 6
        // to 11 are the shared behavior fields.
        for (int i = 0; i < allies; i++, at += EntitySize)
        {
            allyPlacements.Add(new AllyPlacement(rom.U8(at), rom.U8(at + 1), rom.U8(at + 2), rom.U8(at + 3),
                EnemyDefinitionImporter.ReadItem(rom.U16(at + 4), $"battle {battle} ally {i} item"),
                ReadBehavior(rom, at)));
        }

        var enemyPlacements = ImmutableArray.CreateBuilder<EnemyPlacement>(enemies);
        for (int i = 0; i < enemies; i++, at += EntitySize)
        {
            // In an enemy entry, byte 3 is the AI commandset, and only values 0 to 15 are
            // accepted.
            int commandset = rom.U8(at + 3);
            if (commandset > 15)
                throw new InvalidDataException($"Battle {battle} enemy {i}: AI commandset {commandset}; the game keeps only the low nibble.");
            enemyPlacements.Add(new EnemyPlacement(rom.U8(at), rom.U8(at + 1), rom.U8(at + 2), commandset,
                EnemyDefinitionImporter.ReadItem(rom.U16(at + 4), $"battle {battle} enemy {i} item"),
                ReadBehavior(rom, at)));
        }

        var aiRegions = ImmutableArray.CreateBuilder<AiRegion>(regions);
        for (int i = 0; i < regions; i++, at += RegionSize)
        {
            int type = rom.U8(at);
            // Any type other than 3 or 4 is rejected before the region's other bytes are checked.
            if (type != 3 && type != 4)
                throw new InvalidDataException($"Battle {battle} region {i}: type {type}; the game knows triangles (3) and quadrilaterals (4).");

            // Bytes 1, 10 and 11 are unused and must be zero.
            foreach (int unused in new[] { 1, 10, 11 })
                if (rom.U8(at + (uint)unused) != 0)
                    throw new InvalidDataException($"Battle {battle} region {i}: byte {unused} is {rom.U8(at + (uint)unused):X2}, documented as unused (zero); the record would lose it.");

            // Four vertex pairs are read from bytes 2 to 9 whatever the type, so a triangle record
            // still carries a fourth pair.
            var vertices = ImmutableArray.CreateBuilder<AiPoint>(4);
            for (int vertex = 0; vertex < 4; vertex++)
                vertices.Add(new AiPoint(rom.U8(at + (uint)(2 + 2 * vertex)), rom.U8(at + (uint)(3 + 2 * vertex))));
            aiRegions.Add(new AiRegion(type, vertices.MoveToImmutable()));
        }

        var settings = ImmutableArray.CreateBuilder<AiPoint>(aiPoints);
        // The AI points follow the regions directly as unsigned byte pairs and form the record's
        // last bytes.
        for (int i = 0; i < aiPoints; i++, at += AiPointSize)
            settings.Add(new AiPoint(rom.U8(at), rom.U8(at + 1)));

        return new BattleSetup(battle, allyPlacements.MoveToImmutable(), enemyPlacements.MoveToImmutable(),
            aiRegions.MoveToImmutable(), settings.MoveToImmutable());
    }

    /// <summary>
    /// Allies and enemies share the layout of bytes 6 to 11: a move order and its byte, a second
    /// move order and its byte, then one 16-bit value.
    /// </summary>
    private static PlacementBehavior ReadBehavior(RomImage rom, uint entry) => new(
        new MoveOrder(rom.U8(entry + 6)), rom.U8(entry + 7),
        new MoveOrder(rom.U8(entry + 8)), rom.U8(entry + 9),
        rom.U16(entry + 10));
}
