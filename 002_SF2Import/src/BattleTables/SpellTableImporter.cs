/*
 * Builds SpellData from four reads. A hundred eight-byte records are split into 89 spells and 11
 * item effects, 44 names are read through BattleTableLayout, and 44 element bytes and four offset
 * shapes reached through pointers follow. BattleTableLayout.Verify runs first, and the names and
 * elements are checked as they are read.
 */
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data;

namespace SF2.Import.BattleTables;

/// <summary>The spell table (95,910, 8 bytes, 89 entries plus 11 items),
/// the known part of the element table (49,742) and the spell area shapes
/// (50,576, four tables).</summary>
public static class SpellTableImporter
{
    public static SpellData Import(RomImage rom)
    {
        BattleTableLayout.Verify(rom);

        var spells = ImmutableArray.CreateBuilder<SpellDefinition>(89);
        for (int id = 0; id < 89; id++)
        {
            uint at = 0x0176A6 + (uint)(id * 8);
            spells.Add(new SpellDefinition(id, new SpellEntry(rom.U8(at)), rom.U8(at + 1), rom.U8(at + 2),
                new SpellProperties(rom.U8(at + 3)), rom.U8(at + 4), rom.U8(at + 5),
                rom.U8(at + 6), rom.U8(at + 7)));
        }

        var itemEffects = ImmutableArray.CreateBuilder<SpellDefinition>(11);
        for (int id = 89; id < 100; id++)
        {
            // These records continue the same table with the same layout; id 89 starts at 0x1796E.
            uint at = 0x0176A6 + (uint)(id * 8);
            itemEffects.Add(new SpellDefinition(id, new SpellEntry(rom.U8(at)), rom.U8(at + 1), rom.U8(at + 2),
                new SpellProperties(rom.U8(at + 3)), rom.U8(at + 4), rom.U8(at + 5),
                rom.U8(at + 6), rom.U8(at + 7)));
        }

        (var names, uint namesEnd) = BattleTableLayout.ReadNames(rom, 0x00F9C4, 44);
        // Requiring the names to end exactly at 0xFAD6 checks the name count and lengths together.
        if (namesEnd != 0x00FAD6)
            throw new InvalidDataException($"Spell names end at 0x{namesEnd:X}, expected 0xFAD6.");
        var elements = ImmutableArray.CreateBuilder<SpellElement>(44);
        for (int i = 0; i < 44; i++)
        {
            byte raw = rom.U8((uint)(0xC24E + i));
            // Any byte that is not a defined SpellElement value throws rather than being stored.
            if (!Enum.IsDefined((SpellElement)raw))
                throw new InvalidDataException($"Spell {i} has element byte {raw}, which is not a SpellElement.");
            elements.Add((SpellElement)raw);
        }

        var shapes = ImmutableArray.CreateBuilder<SpellAreaShape>(4);
        for (int area = 0; area < 4; area++)
        {
            uint at = rom.U32((uint)(0xC590 + 4 * area));
            // Each shape is a count byte, skipped by the post-increment, followed by that many
            // signed row and column pairs.
            int count = rom.U8(at++);
            var offsets = ImmutableArray.CreateBuilder<(sbyte row, sbyte column)>(count);
            for (int i = 0; i < count; i++, at += 2)
                offsets.Add((rom.S8(at), rom.S8(at + 1)));
            shapes.Add(new SpellAreaShape(offsets.MoveToImmutable()));
        }

        return new SpellData(spells.MoveToImmutable(), itemEffects.MoveToImmutable(), names.ToImmutableArray(),
            elements.MoveToImmutable(), shapes.MoveToImmutable());
    }
}
