namespace SF2.Import.BattleTables;

using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// The vanilla game's battle data addresses. Shared by the item, spell, class and ally importers.
/// </summary>
internal static class BattleTableLayout
{
	// ROM pointer slots the constants below come from; each is asserted in Verify, so a non-US image
	// fails here instead of importing garbage.
	public const uint PtrSpellNames = 0x82C4;
	public const uint PtrAllyNames = 0x82C8;
	public const uint PtrItemNames = 0x10084;
	public const uint PtrClassNames = 0x10088;
	public const uint PtrItemDefinitions = 0x1008C;
	public const uint PtrSpellDefinitions = 0x10090;
	public const uint PtrStatGrowthCurves = 0x1EE000;
	public const uint PtrAllyStats = 0x1EE004;
	public const uint PtrAllyStartDefinitions = 0x1EE008;
	public const uint PtrClassDefinitions = 0x1EE00C;

	public const uint ItemDefinitions = 0x16EA6;

	/// <summary>128 item IDs.</summary>
	public const int ItemCount = 128;

	/// <summary>
	/// 128 * 16 = 2048 bytes of item definitions.
	/// </summary>
	public const int ItemDefinitionSize = 16;

	public const uint ItemNames = 0x1796E;
	public const uint ItemBreakMessages = 0xBCF0;

	public const int ItemBreakMessageSize = 2;

	public const uint SpellDefinitions = 0x176A6;

	public const int SpellDefinitionCount = 89;

	public const int SpellDefinitionSize = 8;

	public const uint SpellNames = 0xF9C4;
	/// <summary>
	/// This equals AllyNames: the ally names follow the spell names directly.
	/// </summary>
	public const uint SpellNamesEnd = 0xFAD6;
	public const int SpellNameCount = 44;

	public const uint SpellElements = 0xC24E;
	public const int SpellElementCount = 44;

	/// <summary>Four spell-range byte-table pointers.</summary>
	public const uint SpellRangePointers = 0xC590;

	public const int SpellRangeCount = 4;

	public const uint ClassNames = 0x17F3E;

	/// <summary>Classes 0-31.</summary>
	public const int ClassCount = 32;

	public const uint ClassDefinitions = 0x1EE890;

	/// <summary>A byte, a resistance word, a movement byte (move type in the high nibble) and a prowess byte.</summary>
	public const int ClassDefinitionSize = 5;

	public const uint ClassTypes = 0x853A;

	/// <summary>16 two-byte entries.</summary>
	public const uint CriticalHitDefinitions = 0xACCA;

	public const int CriticalHitCount = 16;

	/// <summary>Five count-prefixed class lists.</summary>
	public const uint Promotions = 0x21046;

	/// <summary>
	/// 0x2C = 44 bytes: five count bytes plus 39 class ids in total.
	/// </summary>
	public const uint PromotionsEnd = 0x21072;

	/// <summary>A word count, then one word per class.</summary>
	public const uint BlacksmithEligibleClasses = 0x21EB6;

	/// <summary>
	/// 5 curves * 116 bytes ends at 0x1EE270, which is exactly AllyStatsPointers.
	/// </summary>
	public const uint StatGrowthCurves = 0x1EE02C;
	public const int GrowthCurveCount = 5;

	/// <summary>A 32-entry table of pt_AllyStats pointers.</summary>
	public const uint AllyStatsPointers = 0x1EE270;

	public const int AllySlotCount = 32;

	/// <summary>Each entry: two bytes, then four item slots.</summary>
	public const uint AllyStartDefinitions = 0x1EE7D0;

	/// <summary>
	/// 32 * 6 bytes ends at 0x1EE890, which is exactly ClassDefinitions. ImportGrowth uses
	/// AllyStartDefinitions as its upper bound.
	/// </summary>
	public const int AllyStartDefinitionSize = 6;
	public const uint AllyNames = 0xFAD6;

	public const uint AllyNamesEnd = 0xFB8A;

	/// <summary>One past the last table this module reads (class definitions, 32 x 5 bytes).</summary>
	const uint HighestTableEnd = 0x1EE930;

	/// <summary>Reads a ROM pointer slot and rejects any image that moved these tables.</summary>
	public static void Verify(RomImage rom)
	{
		// Checked first, because every pointer slot read below lies under this bound.
		if (rom.Length < HighestTableEnd)
			throw new InvalidDataException(
				$"ROM is {rom.Length} bytes; the battle data tables need at least {HighestTableEnd}.");

		Expect(rom, PtrSpellNames, SpellNames, "PtrSpellNames");
		Expect(rom, PtrAllyNames, AllyNames, "PtrAllyNames");
		Expect(rom, PtrItemNames, ItemNames, "PtrItemNames");
		Expect(rom, PtrClassNames, ClassNames, "PtrClassNames");
		Expect(rom, PtrItemDefinitions, ItemDefinitions, "PtrItemDefinitions");
		Expect(rom, PtrSpellDefinitions, SpellDefinitions, "PtrSpellDefinitions");
		Expect(rom, PtrStatGrowthCurves, StatGrowthCurves, "PtrStatGrowthCurves");
		Expect(rom, PtrAllyStats, AllyStatsPointers, "PtrAllyStats");
		Expect(rom, PtrAllyStartDefinitions, AllyStartDefinitions, "PtrAllyStartDefinitions");
		Expect(rom, PtrClassDefinitions, ClassDefinitions, "PtrClassDefinitions");
	}

	static void Expect(RomImage rom, uint slot, uint expected, string name)
	{
		var actual = rom.U32(slot);

		if (actual != expected)
			throw new InvalidDataException(
				$"ROM pointer {name} at 0x{slot:X} is 0x{actual:X}, expected 0x{expected:X}: " +
				"this is not the vanilla Shining Force II (USA) build.");
	}

	/// <summary>
	/// Reads <paramref name="count"/> names: a length byte then the letters in Latin-1, byte for byte.
	/// </summary>
	public static (string[] Names, uint End) ReadNames(RomImage rom, uint address, int count)
	{
		var names = new string[count];
		var at = address;

		for (var i = 0; i < count; i++)
		{
			var length = rom.U8(at++);

			// A zero length byte gives an empty name.
			names[i] = Encoding.Latin1.GetString(rom.Slice(at, length));
			at += (uint)length;
		}

		return (names, at);
	}

	/// <summary>
	/// Reads consecutive length-prefixed names until exactly <paramref name="end"/>.
	/// </summary>
	public static string[] ReadNamesUntil(RomImage rom, uint address, uint end)
	{
		var names = new List<string>();
		var at = address;

		// A name that crosses the end leaves at past the end and is rejected below.
		while (at < end)
		{
			var length = rom.U8(at++);

			names.Add(Encoding.Latin1.GetString(rom.Slice(at, length)));
			at += (uint)length;
		}

		if (at != end)
			throw new InvalidDataException(
				$"Name table at 0x{address:X} does not end at 0x{end:X} (ran to 0x{at:X}).");

		return names.ToArray();
	}
}
