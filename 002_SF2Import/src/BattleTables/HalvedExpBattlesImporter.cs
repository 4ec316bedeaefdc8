namespace SF2.Import.BattleTables;

using System.Collections.Immutable;
using System.IO;

/// <summary>
/// Parser for the 0xFF-terminated list of battles whose explore EXP is halved.
/// </summary>
public static class HalvedExpBattlesImporter
{
	/// <summary>Start of the halved-EXP battle list.</summary>
	public const uint Address = 0xA870;

	const int Terminator = 0xFF;
	/// <summary>
	/// At most 64 entries, so the terminator must be at Address + 64 or earlier.
	/// </summary>
	const int MaxEntries = 64;

	public static ImmutableArray<int> Import(RomImage rom)
	{
		var battles = ImmutableArray.CreateBuilder<int>();

		for (var at = Address; rom.U8(at) != Terminator; at++)
		{
			if (battles.Count == MaxEntries)
				throw new InvalidDataException("Halved EXP battle table has no terminator.");

			battles.Add(rom.U8(at));
		}

		return battles.ToImmutable();
	}
}
