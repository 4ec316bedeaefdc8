/*
 * Builds the 128 item definitions from three sources: the names read through BattleTableLayout,
 * the sixteen-byte item records, and a break-type list ended by 0xFFFF. BattleTableLayout.Verify
 * runs before anything is read.
 */
using System.Collections.Immutable;
using SF2.Core.Data;

namespace SF2.Import.BattleTables;

/// <summary>The common item descriptions (93,862, 16 bytes,
/// 128 entries).</summary>
public static class ItemTableImporter
{
    public static ImmutableArray<ItemDefinition> Import(RomImage rom)
    {
        BattleTableLayout.Verify(rom);
        (var names, uint end) = BattleTableLayout.ReadNames(rom, 0x01796E, 128);
        var breakTypes = ReadBreakTypes(rom);
        var items = ImmutableArray.CreateBuilder<ItemDefinition>(128);
        for (int id = 0; id < 128; id++)
        {
            // Record layout: bytes 0 to 3 hold a 32-bit value, 4 and 5 single bytes, 6 and 7 a
            // 16-bit value, 8 the type flags, 9 the spell, and 10 to 15 three code/value effect
            // pairs.
            uint at = 0x016EA6 + (uint)(id * 16);
            var effects = ImmutableArray.CreateBuilder<EquipEffect>(3);
            for (uint s = 0; s < 3; s++)
                effects.Add(new EquipEffect((EquipEffectCode)rom.U8(at + 10 + 2 * s), rom.U8(at + 11 + 2 * s)));
            items.Add(new ItemDefinition(id, names[id], rom.U32(at), rom.U8(at + 4), rom.U8(at + 5),
                rom.U16(at + 6), (ItemTypeFlags)rom.U8(at + 8), new SpellEntry(rom.U8(at + 9)),
                effects.MoveToImmutable())
            {
                // An item missing from the break list gets the default ItemBreakType.
                BreakType = breakTypes.GetValueOrDefault(id),
            });
        }
        return items.MoveToImmutable();
    }

    private static Dictionary<int, ItemBreakType> ReadBreakTypes(RomImage rom)
    {
        var table = new Dictionary<int, ItemBreakType>();
        uint at = 0x00BCF0;
        while (rom.U16(at) != 0xFFFF)
        {
            // A repeated id overwrites the earlier entry, and ids above 127 are stored but never
            // looked up.
            table[rom.U8(at)] = (ItemBreakType)rom.U8(at + 1);
            at += 2;
        }

        return table;
    }
}
