namespace SF2.Import.BattleTables;

using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data;

/// <summary>
/// Structural parser for pt_AllyStats: ally slots whose pointer repeats share one table, and each table
/// holds stats blocks of five class growth entries followed by a spell-list block.
/// </summary>
public static class AllyTableImporter
{
	/// <summary>The spell-list block's "first spell list" code.</summary>
	const byte UseFirstSpellListCode = 0xFE;

	/// <summary>Where a spell-list scan stops; also the padding after an ally's last block.</summary>
	const byte EndOfSpellListCode = 0xFF;

	/// <summary>
	/// Imports the five growth curves: 29 steps of two words each per curve.
	/// </summary>
	public static ImmutableArray<GrowthCurve> ImportGrowthCurves(RomImage rom)
	{
		BattleTableLayout.Verify(rom);
		var curves = ImmutableArray.CreateBuilder<GrowthCurve>(5);

		for (var i = 0; i < 5; i++)
		{
			// Each curve takes 29 * 4 = 116 bytes, so curve i starts 116 * i bytes in.
			var at = BattleTableLayout.StatGrowthCurves + (uint)(i * 29 * 4);
			var steps = ImmutableArray.CreateBuilder<GrowthCurveStep>(29);

			for (var step = 0; step < 29; step++, at += 4)
				steps.Add(new GrowthCurveStep(rom.U16(at), rom.U16(at + 2)));

			// Curve index 0 maps to kind byte 1.
			curves.Add(new GrowthCurve((GrowthCurveKind)(byte)(i + 1), steps.MoveToImmutable()));
		}

		return curves.MoveToImmutable();
	}

	/// <summary>Imports all 32 ally slots.</summary>
	public static ImmutableArray<AllyDefinition> ImportAllies(RomImage rom)
	{
		BattleTableLayout.Verify(rom);
		// The name table can hold fewer names than there are slots; those allies get a null name
		// below.
		var names = BattleTableLayout.ReadNamesUntil(rom, BattleTableLayout.AllyNames, BattleTableLayout.AllyNamesEnd);
		var growth = ImportGrowth(rom);
		var allies = ImmutableArray.CreateBuilder<AllyDefinition>(BattleTableLayout.AllySlotCount);

		for (var i = 0; i < BattleTableLayout.AllySlotCount; i++)
		{
			// Slot i starts 6 * i bytes in: two bytes first, then the item slots at offsets 2-5.
			var at = BattleTableLayout.AllyStartDefinitions + (uint)(i * BattleTableLayout.AllyStartDefinitionSize);
			var inventory = ImmutableArray.CreateBuilder<StartingItem>(4);

			for (uint slot = 0; slot < 4; slot++)
				inventory.Add(new StartingItem(rom.U8(at + 2 + slot)));

			allies.Add(new AllyDefinition(
				i,
				i < names.Length ? names[i] : null,
				new AllyStartData(
					rom.U8(at),
					rom.U8(at + 1),
					inventory.MoveToImmutable()),
				growth[i]));
		}

		return allies.MoveToImmutable();
	}

	/// <summary>Walks each distinct table start to its next sentinel, memoizing per start address.</summary>
	static AllyGrowth[] ImportGrowth(RomImage rom)
	{
		var starts = new uint[BattleTableLayout.AllySlotCount];

		for (var i = 0; i < starts.Length; i++)
			starts[i] = rom.U32(BattleTableLayout.AllyStatsPointers + (uint)(4 * i));

		// Equal neighbouring pointers are allowed; they share one parsed table through the cache
		// below.
		for (var i = 1; i < starts.Length; i++)
			if (starts[i] < starts[i - 1])
				throw new InvalidDataException(
					$"pt_AllyStats entry {i} (0x{starts[i]:X}) precedes entry {i - 1}.");

		var growth = new AllyGrowth[starts.Length];
		var cache = new Dictionary<uint, AllyGrowth>();

		for (var i = 0; i < starts.Length; i++)
		{
			if (cache.TryGetValue(starts[i], out var shared))
			{
				growth[i] = shared;
				continue;
			}

			// A start's table ends where the next distinct start begins, or at the ally start data.
			var end = BattleTableLayout.AllyStartDefinitions;

			foreach (var other in starts)
				if (other > starts[i] && other < end)
					end = other;

			// Slots that share a start address also share the same AllyGrowth instance.
			growth[i] = cache[starts[i]] = ParseBlocks(rom, starts[i], end, i);
		}

		return growth;
	}

	static AllyGrowth ParseBlocks(RomImage rom, uint start, uint end, int ally)
	{
		var blocks = ImmutableArray.CreateBuilder<ClassGrowth>();
		var at = start;

		// A byte of 0x80 or above where a block would start, such as 0xFF padding, ends the
		// blocks.
		while (at < end && rom.U8(at) < 0x80)
		{
			var joinLevel = rom.U8(at);
			var termination = Growth(rom, at + 1);
			var optimal = Growth(rom, at + 4);
			var secondPromotion = Growth(rom, at + 7);
			var thirdPromotion = Growth(rom, at + 10);
			var fourthPromotion = Growth(rom, at + 13);
			// Each block is 16 bytes: the join level plus five growth entries of three bytes each.
			at += 16;

			ImmutableArray<SpellLearning>? spellList;

			// 0xFE means "reuse the first block's spell list". It is stored as null and takes up
			// only that one byte.
			if (rom.U8(at) == UseFirstSpellListCode)
			{
				at++;
				spellList = null;
			}
			else
			{
				var entries = ImmutableArray.CreateBuilder<SpellLearning>();

				// Entries are level/spell pairs. Only the level position is checked for the 0xFF
				// end.
				while (rom.U8(at) != EndOfSpellListCode)
				{
					entries.Add(new SpellLearning(
						ScanSafe(rom, at, "spell list level"),
						new SpellEntry(ScanSafe(rom, at + 1, "spell list entry"))));
					at += 2;
				}

				at++;
				spellList = entries.ToImmutable();
			}

			blocks.Add(new ClassGrowth(
				joinLevel,
				termination,
				optimal,
				secondPromotion,
				thirdPromotion,
				fourthPromotion,
				spellList));
		}

		// Anything between the last block and the table end must be 0xFF padding.
		for (var bad = at; bad < end; bad++)
			if (rom.U8(bad) != EndOfSpellListCode)
				throw new InvalidDataException(
					$"Ally {ally}: stats blocks from 0x{start:X} end at 0x{at:X}, expected 0x{end:X}.");

		if (blocks.Count == 0)
			throw new InvalidDataException($"Ally {ally}: no stats blocks at 0x{start:X}.");

		// The first block has to carry its own list, because a 0xFE marker refers back to it.
		if (blocks[0].UsesFirstSpellList)
			throw new InvalidDataException($"Ally {ally}: the first block cannot use the first spell list.");

		return new AllyGrowth(blocks.ToImmutable());
	}

	/// <summary>One level-up-bonus entry: a curve kind plus two stat bytes.</summary>
	static StatGrowth Growth(RomImage rom, uint at)
	{
		// The kind byte must lie in the None..EarlyAndLate range of GrowthCurveKind.
		if (rom.U8(at) is < (byte)GrowthCurveKind.None or > (byte)GrowthCurveKind.EarlyAndLate)
			throw new InvalidDataException(
				$"Growth curve byte {rom.U8(at)} at 0x{at:X} is not a GrowthCurveKind.");

		return new StatGrowth(
			(GrowthCurveKind)rom.U8(at),
			StatByte(rom, at + 1),
			StatByte(rom, at + 2));
	}

	/// <summary>The ROM's stats-block search stops at the first byte >= 254 (levelup.asm:44-47).</summary>
	static byte ScanSafe(RomImage rom, uint at, string what)
	{
		var value = rom.U8(at);

		// 0xFE and 0xFF are rejected inside a block.
		if (value >= 254)
			throw new InvalidDataException(
				$"Ally stats {what} byte 0x{value:X2} at 0x{at:X} would end the ROM's block search early " +
				"(levelup.asm:44-47); the structural parse would diverge from it.");

		return value;
	}

	static byte StatByte(RomImage rom, uint at) => ScanSafe(rom, at, "stat");
}
