/*
 * Reads each service table from the ROM into immutable arrays and bundles them with the promotion
 * and blacksmith data taken from the already imported ClassData. After one ROM length check, six
 * independent readers each walk a cursor from their table's start. Each one throws
 * InvalidDataException if an entry would cross the table's end, or if the data stops anywhere
 * other than exactly at that end. The only thing the readers share is the ROM.
 */
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data;
using SF2.Core.Data.Services;
using static SF2.Import.Services.ServiceTableLayout;

namespace SF2.Import.Services;

/// <summary>
/// Reads the service tables. Item and spell IDs are stored verbatim, and each table's extent and
/// terminator are checked against its known range.
/// </summary>
public static class ServiceTablesImporter
{
    /// <summary>
    /// Ends the byte list of field-usable items.
    /// </summary>
    private const byte TerminatorByte = 0xFF;
    /// <summary>
    /// Ends the map sprite and caravan lists, read as one 16-bit word.
    /// </summary>
    private const ushort TerminatorWord = 0xFFFF;

    public static ServiceTables Import(RomImage rom, ClassData classes)
    {
        // Runs first so that every reader below stays within the ROM's length.
        Verify(rom);
        // Promotions and blacksmith-eligible classes come from ClassData and are not read from the
        // ROM here.
        return new ServiceTables(
            ImportShopInventories(rom),
            ImportMapspriteDialogueProperties(rom),
            ImportUsableOnFieldItems(rom),
            ImportSpecialCaravanDescriptions(rom),
            classes.Promotions,
            classes.BlacksmithEligibleClasses,
            ImportMithrilWeaponClasses(rom),
            ImportMithrilWeapons(rom));
    }

    /// <summary>Every inventory in order, each read after its own length byte.</summary>
    private static ImmutableArray<ShopInventory> ImportShopInventories(RomImage rom)
    {
        var inventories = ImmutableArray.CreateBuilder<ShopInventory>();
        // Inventories are packed back to back with no terminator, so only the range end stops the
        // walk.
        uint cursor = ShopInventories;
        while (cursor < ShopInventoriesEnd)
        {
            // The length byte is consumed here, so the check below measures from the first item.
            // For example, length 3 at 0x20878 covers 0x20879 to 0x2087B and moves the cursor to
            // 0x2087C.
            int length = rom.U8(cursor++);
            // A length that reaches past the end of the range means the cursor has lost its place;
            // a loop with no stop here is the worst possible way to find out.
            if (length == 0 || cursor + length > ShopInventoriesEnd)
                throw new InvalidDataException(
                    $"Shop inventory {inventories.Count + 1} at 0x{cursor - 1:X} has length {length}, which runs past the table's end 0x{ShopInventoriesEnd:X}.");
            // The inventory's index is the count before adding, so numbering starts at 0.
            inventories.Add(new ShopInventory(inventories.Count, rom.Slice(cursor, length).ToArray().ToImmutableArray()));
            cursor += (uint)length;
        }
        // The last inventory must finish exactly on the range end.
        if (cursor != ShopInventoriesEnd)
            throw new InvalidDataException($"The shop inventories end at 0x{cursor:X}, expected 0x{ShopInventoriesEnd:X}.");
        return inventories.ToImmutable();
    }

    /// <summary>Four bytes per entry, of which the first three are read; the word 0xFFFF ends the list.</summary>
    private static ImmutableArray<MapspriteDialogueProperty> ImportMapspriteDialogueProperties(RomImage rom)
    {
        var entries = ImmutableArray.CreateBuilder<MapspriteDialogueProperty>();
        uint cursor = MapspriteDialogueProperties;
        while (true)
        {
            // At least two bytes must remain so the terminator word can be read.
            if (cursor + 2 > MapspriteDialoguePropertiesEnd)
                throw new InvalidDataException($"The map sprite dialogue properties have no terminator before 0x{MapspriteDialoguePropertiesEnd:X}.");
            // The list's end marker is one word reading 255,255.
            if (rom.U16(cursor) == TerminatorWord)
            {
                // The terminator must be the final word of the range, with nothing left after it.
                if (cursor + 2 != MapspriteDialoguePropertiesEnd)
                    throw new InvalidDataException($"The map sprite dialogue properties end at 0x{cursor + 2:X}, expected 0x{MapspriteDialoguePropertiesEnd:X}.");
                break;
            }
            // A non-terminator entry needs all four bytes inside the range.
            if (cursor + 4 > MapspriteDialoguePropertiesEnd)
                throw new InvalidDataException($"The map sprite dialogue properties have no terminator before 0x{MapspriteDialoguePropertiesEnd:X}.");
            // The fourth byte of each entry is skipped.
            entries.Add(new MapspriteDialogueProperty(rom.U8(cursor), rom.U8(cursor + 1), rom.U8(cursor + 2)));
            // The stride stays four even though only three bytes are read.
            cursor += 4;
        }
        return entries.ToImmutable();
    }

    private static ImmutableArray<byte> ImportUsableOnFieldItems(RomImage rom)
    {
        var items = ImmutableArray.CreateBuilder<byte>();
        uint cursor = UsableOnFieldItems;
        while (true)
        {
            // Checked before reading, so a missing terminator throws instead of reading past the
            // range.
            if (cursor >= UsableOnFieldItemsEnd)
                throw new InvalidDataException($"The field-usable item list has no terminator before 0x{UsableOnFieldItemsEnd:X}.");
            // The cursor moves before the comparison, so the check below compares the position
            // after the terminator with the end.
            byte value = rom.U8(cursor++);
            if (value == TerminatorByte)
            {
                // The range is 10 bytes with the 0xFF on its last byte, so this passes only with
                // exactly 9 items. An earlier 0xFF stops short and throws.
                if (cursor != UsableOnFieldItemsEnd)
                    throw new InvalidDataException($"The field-usable item list ends at 0x{cursor:X}, expected 0x{UsableOnFieldItemsEnd:X}.");
                break;
            }
            items.Add(value);
        }
        return items.ToImmutable();
    }

    /// <summary>Four bytes per entry: two bytes and a word; the word 0xFFFF ends the list.</summary>
    private static ImmutableArray<SpecialCaravanDescription> ImportSpecialCaravanDescriptions(RomImage rom)
    {
        var descriptions = ImmutableArray.CreateBuilder<SpecialCaravanDescription>();
        uint cursor = SpecialCaravanDescriptions;
        while (true)
        {
            if (cursor + 2 > SpecialCaravanDescriptionsEnd)
                throw new InvalidDataException($"The special caravan descriptions have no terminator before 0x{SpecialCaravanDescriptionsEnd:X}.");
            // The range is 6 bytes, and the terminator must sit in its final two, so exactly one
            // four-byte entry precedes it.
            if (rom.U16(cursor) == TerminatorWord)
            {
                if (cursor + 2 != SpecialCaravanDescriptionsEnd)
                    throw new InvalidDataException($"The special caravan descriptions end at 0x{cursor + 2:X}, expected 0x{SpecialCaravanDescriptionsEnd:X}.");
                break;
            }
            if (cursor + 4 > SpecialCaravanDescriptionsEnd)
                throw new InvalidDataException($"The special caravan descriptions have no terminator before 0x{SpecialCaravanDescriptionsEnd:X}.");
            // The third field is a word, unlike the map sprite entries, which use three single
            // bytes.
            descriptions.Add(new SpecialCaravanDescription(rom.U8(cursor), rom.U8(cursor + 1), rom.U16(cursor + 2)));
            cursor += 4;
        }
        return descriptions.ToImmutable();
    }

    /// <summary>Grouped the way the table is laid out: a length-prefixed list of class ids per group.</summary>
    private static ImmutableArray<MithrilWeaponClassGroup> ImportMithrilWeaponClasses(RomImage rom)
    {
        var groups = ImmutableArray.CreateBuilder<MithrilWeaponClassGroup>();
        uint cursor = MithrilWeaponClasses;
        while (cursor < MithrilWeapons)
        {
            if (cursor + 2 > MithrilWeapons)
                throw new InvalidDataException($"Mithril weapon class group {groups.Count} has no room for its count before 0x{MithrilWeapons:X}.");
            // Each group starts with a word count, followed by one word per class.
            int count = rom.U16(cursor);
            cursor += 2;
            // Validate the whole group before reading it: an overlong count must not send the cursor past
            // the table.
            if (cursor + 2u * count > MithrilWeapons)
                throw new InvalidDataException(
                    $"Mithril weapon class group {groups.Count} at 0x{cursor - 2:X} has {count} classes, which runs past 0x{MithrilWeapons:X}.");
            // The capacity equals count, and the loop adds exactly count items, which
            // MoveToImmutable requires. A count of 0 yields an empty group.
            var classes = ImmutableArray.CreateBuilder<ushort>(count);
            for (int i = 0; i < count; i++, cursor += 2)
                classes.Add(rom.U16(cursor));
            groups.Add(new MithrilWeaponClassGroup(groups.Count, classes.MoveToImmutable()));
        }
        if (groups.Count == 0)
            throw new InvalidDataException($"The mithril weapon classes at 0x{MithrilWeaponClasses:X} are empty.");
        return groups.ToImmutable();
    }

    private static ImmutableArray<MithrilWeaponTable> ImportMithrilWeapons(RomImage rom)
    {
        var tables = ImmutableArray.CreateBuilder<MithrilWeaponTable>();
        uint cursor = MithrilWeapons;
        // The 64-byte range holds 8-byte rows, giving eight rows.
        while (cursor < MithrilWeaponsEnd)
        {
            // A partial row at the end is rejected instead of being read short.
            if (cursor + 8 > MithrilWeaponsEnd)
                throw new InvalidDataException($"Mithril weapon row {tables.Count} at 0x{cursor:X} does not fit before 0x{MithrilWeaponsEnd:X}.");
            var choices = ImmutableArray.CreateBuilder<MithrilWeaponChoice>(4);
            // Each row holds four two-byte choices, read as two single bytes each.
            for (int i = 0; i < 4; i++, cursor += 2)
                choices.Add(new MithrilWeaponChoice(rom.U8(cursor), rom.U8(cursor + 1)));
            tables.Add(new MithrilWeaponTable(tables.Count, choices.MoveToImmutable()));
        }
        if (tables.Count == 0)
            throw new InvalidDataException($"The mithril weapons at 0x{MithrilWeapons:X} are empty.");
        return tables.ToImmutable();
    }
}
