namespace SF2.Import.BattleTables;

using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SF2.Core.Data;

/// <summary>
/// Parser for the class tables: class definitions, critical hits, the five promotion lists and the
/// blacksmith-eligible class list.
/// </summary>
public static class ClassTableImporter
{
	public static ClassData Import(RomImage rom)
	{
		BattleTableLayout.Verify(rom);

		// The end address from ReadNames is not checked here.
		var names = BattleTableLayout.ReadNames(rom, BattleTableLayout.ClassNames, BattleTableLayout.ClassCount).Names;
		var classes = ImmutableArray.CreateBuilder<ClassDefinition>(BattleTableLayout.ClassCount);

		for (var id = 0; id < BattleTableLayout.ClassCount; id++)
		{
			var at = BattleTableLayout.ClassDefinitions + (uint)(id * BattleTableLayout.ClassDefinitionSize);
			// Byte 3 holds the move type in its high nibble and the movement in its low nibble.
			// For example, 0x25 gives move type 2 and movement 5.
			var movement = rom.U8(at + 3);

			if (!Enum.IsDefined((MoveType)(movement >> 4)))
				throw new InvalidDataException($"Class {id} has move type {movement >> 4}, which is not a MoveType.");

			// One byte per class; this byte is not range-checked.
			var classType = (ClassType)rom.U8(BattleTableLayout.ClassTypes + (uint)id);

			// A ClassType id past the four named values is the ROM game's silent "not in the
			// weapon-progression / skill-menu rows" fallthrough (data1.asm:1384-1435), not an error;
			// the named four are the only ones the vanilla table is known to set.
			classes.Add(new ClassDefinition(
				id,
				names[id],
				classType,
				rom.U8(at),
				new Resistance(rom.U16(at + 1)),
				(MoveType)(movement >> 4),
				(byte)(movement & 0x0F),
				new Prowess(rom.U8(at + 4))));
		}

		var critical = ImmutableArray.CreateBuilder<CriticalHitDefinition>(BattleTableLayout.CriticalHitCount);

		for (var id = 0; id < BattleTableLayout.CriticalHitCount; id++)
		{
			var at = BattleTableLayout.CriticalHitDefinitions + (uint)(id * 2);

			critical.Add(new CriticalHitDefinition(id, rom.U8(at), rom.U8(at + 1)));
		}

		// The five lists are consecutive, each one a count byte followed by that many class ids.
		var at2 = BattleTableLayout.Promotions;
		var lists = new ImmutableArray<byte>[5];

		for (var i = 0; i < lists.Length; i++)
		{
			var count = rom.U8(at2++);

			lists[i] = rom.Slice(at2, count).ToArray().ToImmutableArray();
			at2 += (uint)count;
		}

		// The lists must fill the span exactly, so a wrong count shows up here.
		if (at2 != BattleTableLayout.PromotionsEnd)
			throw new InvalidDataException(
				$"Promotions end at 0x{at2:X}, expected 0x{BattleTableLayout.PromotionsEnd:X}.");

		var blacksmith = BattleTableLayout.BlacksmithEligibleClasses;
		// A count word of 0 gives an empty list. The class words start 2 bytes in.
		var blacksmithCount = rom.U16(blacksmith);
		var blacksmithClasses = ImmutableArray.CreateBuilder<ushort>(blacksmithCount);

		for (var i = 0; i < blacksmithCount; i++)
			blacksmithClasses.Add(rom.U16(blacksmith + 2 + (uint)(2 * i)));

		return new ClassData(
			classes.MoveToImmutable(),
			critical.MoveToImmutable(),
			new PromotionData(lists[0], lists[1], lists[2], lists[3], lists[4]),
			blacksmithClasses.MoveToImmutable());
	}
}
