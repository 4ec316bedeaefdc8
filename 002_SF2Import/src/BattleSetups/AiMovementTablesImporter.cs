/*
 * Collects the tables that steer a battle's enemies into one AiMovementTables. Sixteen 32-byte
 * attack priority tables and two short lists of signed standby offsets are read through pointer
 * tables. A sixteen-pair AI point window per battle is located from the end of that battle's
 * spriteset. The land effects, move costs and spritesets come from their own importers. The
 * spritesets are imported once for their contents and then each is read again with Read, only to
 * learn its byte length.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data.Battles;

namespace SF2.Import.BattleSetups;

/// <summary>The tables the AI uses to move a battle's enemies: the attack
/// priorities per movetype, the standby offsets, the AI points and the land effect table.</summary>
public static class AiMovementTablesImporter
{
    // The attack priority tables, one per movetype: 55,682 holds sixteen
    // pointers to 32-byte tables indexed by class.
    const uint AttackPriorityPointers = 0xD982;
    const int MovetypeCount = 16, AiPointWindowSize = 16, ClassCount = 32;
    const uint StandbyPointers = 0xF78A;

    public static AiMovementTables Import(RomImage rom)
    {
        var attackPriorities = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(MovetypeCount);
        for (int movetype = 0; movetype < MovetypeCount; movetype++)
        {
            uint at = rom.U32((uint)(AttackPriorityPointers + movetype * 4));
            // Only the end of the 32-byte table is checked, because the pointer is unsigned and
            // its start can't fall below zero.
            if (at + ClassCount > rom.Length)
                throw new InvalidDataException($"Attack priority list of movetype {movetype} at {at:X} is outside the ROM.");
            attackPriorities.Add(rom.Slice(at, ClassCount).ToArray().ToImmutableArray());
        }

        var standbys = ImmutableArray.CreateBuilder<ImmutableArray<StandbyOffset>>(2);
        // The first standby list holds three offsets and the second four, each a pair of signed
        // bytes.
        for (int class2 = 0; class2 < 2; class2++)
        {
            uint at = rom.U32((uint)(StandbyPointers + class2 * 4));
            var points = ImmutableArray.CreateBuilder<StandbyOffset>(class2 + 3);
            for (int i = 0; i < class2 + 3; i++)
                points.Add(new StandbyOffset(rom.S8(at + (uint)(i * 2)), rom.S8(at + (uint)(i * 2 + 1))));
            standbys.Add(points.MoveToImmutable());
        }

        // The AI point window starts where each spriteset's AI points begin.
        var battles = BattleSpritesetImporter.Import(rom);
        var aiPoints = ImmutableArray.CreateBuilder<ImmutableArray<AiPoint>>(battles.Length);
        for (int battle = 0; battle < battles.Length; battle++)
        {
            // This is the same spriteset pointer table that BattleSpritesetImporter.Import walks,
            // so battle indices line up with the imported spritesets.
            uint pointer = rom.U32((uint)(0x1B30EE + battle * 4));
            BattleSpritesetImporter.Read(rom, battle, pointer, out int length);
            // The AI points are a spriteset's last bytes, so subtracting their byte count from the
            // end gives their start; pointer 0x1C0000, length 0x40 and three points give 0x1C003A.
            uint at = (uint)(pointer + length - battles[battle].AiPoints.Length * 2);
            if (at + AiPointWindowSize * 2 > rom.Length)
                throw new InvalidDataException($"Battle {battle}: the AI point window at {at:X} is outside the ROM.");
            // The window always holds sixteen pairs, so a spriteset with fewer points is read on
            // into the bytes after it.
            var table = ImmutableArray.CreateBuilder<AiPoint>(AiPointWindowSize);
            for (int i = 0; i < AiPointWindowSize; i++)
                table.Add(new AiPoint(rom.U8(at + (uint)(i * 2)), rom.U8(at + (uint)(i * 2 + 1))));
            aiPoints.Add(table.MoveToImmutable());
        }

        return new AiMovementTables(LandEffectImporter.Import(rom), KrakenMoveCostsImporter.Import(rom),
            battles, aiPoints.MoveToImmutable(), attackPriorities.MoveToImmutable(), standbys.MoveToImmutable());
    }
}
