/*
 * Decodes the fixed-size enemy records into EnemyDefinition values. Import steps through the table
 * at a stride of EnemyDefinitionSize and passes each record's address to Read. Read first rejects
 * any record whose undecoded bytes or movetype low nibble are nonzero. It then pulls each stat
 * with single-byte or 16-bit reads at the offsets below. ReadItem and ReadSpell unpack the packed
 * item words and spell bytes, and one rejected record stops the whole import with an
 * InvalidDataException.
 */
namespace SF2.Import.BattleSetups;

using System;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Battle;
using SF2.Core.Data.Battles;

/// <summary>Reads the 103 enemy definitions at <c>$1B1A66</c></summary>
/// <remarks>
/// The byte at +49 is split here: the high nibble becomes the movetype and the low one
/// must be 0.
/// </remarks>
public static class EnemyDefinitionImporter
{
    private const int OffUnknownByte = 0x00;

    private const int OffSpellPower = 0x0A;

    private const int OffLevel = 0x0B;

    private const int OffMaxHp = 0x0C;

    private const int OffMaxMp = 0x10;

    private const int OffAtt = 0x12;

    private const int OffDef = 0x14;

    private const int OffAgi = 0x16;

    private const int OffMov = 0x18;

    private const int OffResistance = 0x1A;

    private const int OffProwess = 0x1E;

    private const int OffItems = 0x20;

    private const int OffSpells = 0x28;

    private const int OffStatus = 0x2C;

    private const int OffMoveType = 0x31;

    private const int OffAiBitfield = 0x34;

    /// <summary>
    /// Lists every byte of the 56-byte record that Read does not decode, so each of the 56 bytes is
    /// either read into a field or checked here. For example, MaxHp is a word at $0C-$0D, and ($0E,
    /// 2) covers the two bytes after it.
    /// </summary>
    private static readonly (int Offset, int Length)[] MustBeZero =
    [
        (0x01, 0x09), (0x0E, 0x02), (0x11, 0x01), (0x13, 0x01), (0x15, 0x01), (0x17, 0x01),
        (0x19, 0x01), (0x1C, 0x02), (0x1F, 0x01), (0x2E, 0x03), (0x32, 0x02), (0x36, 0x02),
    ];

    /// <summary>Imports all 103 definitions</summary>
    public static ImmutableArray<EnemyDefinition> Import(RomImage rom)
    {
        var builder = ImmutableArray.CreateBuilder<EnemyDefinition>(BattleTableLocations.EnemyDefinitionCount);
        for (int i = 0; i < BattleTableLocations.EnemyDefinitionCount; i++)
        {
            // Record i starts at the base plus 56 times i, so record 2 begins at $1B1A66 + $70 =
            // $1B1AD6.
            builder.Add(Read(rom, i, BattleTableLocations.EnemyDefinitions + (uint)(i * BattleTableLocations.EnemyDefinitionSize)));
        }

        // MoveToImmutable needs the count to equal the capacity given above, and the loop meets
        // this by adding exactly 103 records.
        return builder.MoveToImmutable();
    }

    internal static EnemyDefinition Read(RomImage rom, int index, uint a)
    {
        foreach ((int offset, int length) in MustBeZero)
        {
            for (int k = 0; k < length; k++)
            {
                if (rom.U8(a + (uint)offset + (uint)k) != 0)
                {
                    throw new InvalidDataException(
                        $"Enemy definition {index}: byte ${offset + k:X2} is {rom.U8(a + (uint)offset + (uint)k):X2}, "
                        + "expected 0; the record would lose it.");
                }
            }
        }

        // Only the high nibble is kept, so a byte of $30 yields movetype 3. The low-nibble check
        // below makes sure the shift discards nothing.
        byte movetype = rom.U8(a + OffMoveType);
        if ((movetype & 0x0F) != 0)
        {
            throw new InvalidDataException(
                $"Enemy definition {index}: movetype byte {movetype:X2} has a low nibble; the record would lose it.");
        }

        var items = ImmutableArray.CreateBuilder<ItemSlot>(4);
        for (int i = 0; i < 4; i++)
        {
            // The four item words sit back to back from $20, two bytes apart, and end at $27.
            items.Add(ReadItem(rom.U16(a + OffItems + (uint)(2 * i)), $"enemy definition {index} item {i}"));
        }

        var spells = ImmutableArray.CreateBuilder<SpellSlot>(4);
        for (int i = 0; i < 4; i++)
        {
            spells.Add(ReadSpell(rom.U8(a + OffSpells + (uint)i)));
        }

        return new EnemyDefinition(
            Index: index,
            UnknownByte: rom.U8(a + OffUnknownByte),
            SpellPower: rom.U8(a + OffSpellPower),
            Level: rom.U8(a + OffLevel),
            MaxHp: rom.U16(a + OffMaxHp),
            MaxMp: rom.U8(a + OffMaxMp),
            Attack: rom.U8(a + OffAtt),
            Defense: rom.U8(a + OffDef),
            Agility: rom.U8(a + OffAgi),
            Move: rom.U8(a + OffMov),
            Resistance: rom.U16(a + OffResistance),
            Prowess: rom.U8(a + OffProwess),
            Items: items.MoveToImmutable(),
            Spells: spells.MoveToImmutable(),
            InitialStatus: rom.U16(a + OffStatus),
            MoveType: movetype >> 4,
            AiBitfield: rom.U16(a + OffAiBitfield));
    }

    internal static ItemSlot ReadItem(ushort w, string what)
    {
        // ItemSlot has no field for bits 8-12. Bits 0-6 are the item, bit 7 is equipped, and bits
        // 13-15 are flags. For example, $A085 is item 5, equipped, AI-usable and broken.
        if ((w & 0x1F00) != 0)
        {
            throw new InvalidDataException($"{what}: item word {w:X4} sets bits with no known meaning.");
        }

        // As another example, $4012 gives item 18, not equipped and dropped by enemy, with the
        // other flags clear.
        return new ItemSlot(
            Item: w & 0x7F,
            Equipped: (w & 0x80) != 0,
            AiUsable: (w & 0x2000) != 0,
            DroppedByEnemy: (w & 0x4000) != 0,
            Broken: (w & 0x8000) != 0);
    }

    /// <summary>
    /// The low six bits are the spell and the top two bits plus one are the level, so levels run 1
    /// to 4; for example, $85 gives spell 5 at level 3.
    /// </summary>
    internal static SpellSlot ReadSpell(byte b) => new(Spell: b & 0x3F, Level: (b >> 6) + 1);
}
