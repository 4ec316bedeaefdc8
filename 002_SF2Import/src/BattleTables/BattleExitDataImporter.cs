namespace SF2.Import.BattleTables;

using System.Collections.Immutable;
using System.IO;
using SF2.Core.Battle.Rules;

/// <summary>
/// Parser for the tables the battle-exit machine reads: the savepoint destinations, the raft resets
/// and one byte per battle.
/// </summary>
public static class BattleExitDataImporter
{
	/// <summary>Savepoint table: four-byte rows ended by 0xFF.</summary>
	public const uint Savepoints = 0x7B71;

	/// <summary>The savepoint table must end before this address.</summary>
	const uint SavepointsEnd = 0x7BCE;

	/// <summary>First raft-reset entry, directly after the savepoint table.</summary>
	public const uint RaftResets = 0x7BCE;

	/// <summary>Four raft-reset rows.</summary>
	const int RaftResetRows = 4;

	/// <summary>One byte per battle.</summary>
	public const uint AfterBattleJoins = 0x47D6A;

	/// <summary>There are 45 battles.</summary>
	const int Battles = 45;

	public static BattleExitData Import(RomImage rom)
	{
		var savepoints = ImmutableArray.CreateBuilder<SavepointEntry>();

		// Rows are tested for 0xFF on their first byte only.
		for (var at = Savepoints; rom.U8(at) != 0xFF; at += 4)
		{
			// Rows run from 0x7B71 to 0x7BCE, which leaves room for at most 23 rows; the
			// terminator can sit at 0x7BCD at the latest.
			if (at + 4 > SavepointsEnd)
				throw new InvalidDataException(
					$"The savepoint table has no terminator before 0x{SavepointsEnd:X}.");

			savepoints.Add(new SavepointEntry(
				rom.U8(at),
				rom.U8(at + 1),
				rom.U8(at + 2),
				rom.U8(at + 3)));
		}

		var raftResets = ImmutableArray.CreateBuilder<RaftResetEntry>(RaftResetRows);

		for (var i = 0; i < RaftResetRows; i++)
		{
			// The four rows cover 0x7BCE through 0x7BDD.
			var at = RaftResets + (uint)(i * 4);

			raftResets.Add(new RaftResetEntry(rom.U8(at), rom.U8(at + 1), rom.U8(at + 2), rom.U8(at + 3)));
		}

		var battleFlags = ImmutableArray.CreateBuilder<byte>(Battles);

		for (var battle = 0; battle < Battles; battle++)
			battleFlags.Add(rom.U8(AfterBattleJoins + (uint)battle));

		return new BattleExitData(savepoints.ToImmutable(), raftResets.MoveToImmutable(), battleFlags.MoveToImmutable());
	}
}
