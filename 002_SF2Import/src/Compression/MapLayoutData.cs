namespace SF2.Import.Compression;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// One overworld map's 64x64 block grid as stored in the ROM: the decoded block words, the number of
/// bytes the compressed stream took, and how often each decoder branch was taken.
/// </summary>
/// <remarks>
/// Decoding stops once entry 0x1000 is reached, so bytes after that point are neither validated nor
/// required; <see cref="MapLayoutData.Decode"/> reports how many bytes it consumed.
/// </remarks>
public sealed record MapLayoutStream(
	ushort[] Words,
	int CompressedLength,
	IReadOnlyDictionary<MapLayoutBranch, int> Branches);

/// <summary>Decoder for the overworld map layout streams under the US ROM.</summary>
public static class MapLayoutData
{
	/// <summary>Map width in blocks.</summary>
	public const int Width = 64;

	/// <summary>Cells in one unpacked map.</summary>
	public const int CellCount = 4096;

	/// <summary>
	/// Four words of history per key, and 2048 keys: 1024 left keys for the 10-bit block numbers,
	/// plus 1024 above keys offset by 1024.
	/// </summary>
	const int StackDepth = 4;
	const int StackKeys = 2048;

	/// <summary>
	/// Decodes one overworld block-value stream starting at ROM address <paramref name="address"/>.
	/// </summary>
	/// <remarks>
	/// Every written entry is pushed onto two history stacks: one keyed by the previous cell's block
	/// number and one keyed by the block number of the cell above. A run that would copy from before
	/// the start of the output is rejected as a <see cref="NotSupportedException"/>.
	/// </remarks>
	public static MapLayoutStream Decode(ReadOnlySpan<byte> rom, uint address)
	{
		// The stream is read as whole words, so it has to start on an even address inside the ROM.
		if ((address & 1) != 0U || address >= rom.Length)
			throw new InvalidDataException(
				$"Map layout stream address ${address:X} is odd or outside the ROM.");

		// The block counter starts at 2 and counts up on every new block; the history stacks start empty.
		var output = new ushort[CellCount];
		var stackSizes = new byte[StackKeys];
		// Flat storage: the stack for a key starts at key * StackDepth, and its top is at index 0.
		var stacks = new ushort[StackKeys * StackDepth];
		var branches = new Dictionary<MapLayoutBranch, int>();
		var count = 0;
		// The first new block therefore gets number 3.
		var counter = 2;

		var reader = new WordBitReader(rom[(int)address..]);

		while (count < CellCount)
		{
			if (reader.ReadBit() == 0)
			{
				// A 0 bit opens either a new block (the next counter value) or a copied run.
				if (reader.ReadBit() == 0)
				{
					// RequireBlockNumber caps the counter at 1023, so it never grows far enough to
					// overflow.
					counter = checked(counter + 1);
					RequireBlockNumber(counter);

					var flags = ReadFlags(ref reader);
					// The flags sit in bits 10-15 and the counter in bits 0-9, so OR-ing them
					// cannot collide.
					var entry = unchecked((ushort)(flags | counter));

					WriteEntry(stackSizes, stacks, output, ref count, entry);
					RecordEntry(branches, MapLayoutBranch.NewBlock);
				}
				else
				{
					// The run length: a count of 0 bits, then that many bits of the length.
					var ones = 0;
					while (reader.ReadBit() == 0)
					{
						ones++;
						// Twelve zero bits already mean at least 1 << 12 = 4096 cells, the whole
						// layout, so any more can only overrun.
						if (ones > 12)
							throw new InvalidDataException(
								"Map layout run length field is longer than the layout.");
					}

					// For example, two zero bits followed by bits 01 give 4 + 1 = 5 cells; a 1 bit
					// straight away gives 1 cell.
					var repeatLength = (1 << ones) + (ones == 0 ? 0 : reader.ReadBits(ones));
					var fromLeft = reader.ReadBit() == 1;
					// An offset of 1 repeats the left neighbour; an offset of 64 copies the cell
					// one row up.
					var offset = fromLeft ? 1 : Width;

					if (count + repeatLength > CellCount)
						throw new InvalidDataException(
							$"Map layout run of {repeatLength} at cell {count} overruns the 64x64 layout.");

					// A run that starts before its source exists would read RAM the decoder does not model.
					if (count < offset)
						throw new NotSupportedException(
							$"Map layout run copies from {(fromLeft ? "the left of" : "above")} cell {count}, before the start of the output; the ROM would read stale RAM.");

					// Each step reads a cell the loop may just have written, so a left run repeats
					// one word. Runs bypass WriteEntry and push nothing onto the history stacks.
					for (var i = 0; i < repeatLength; i++)
						output[count] = output[count++ - offset];

					RecordEntry(
						branches,
						fromLeft ? MapLayoutBranch.CopyLeft : MapLayoutBranch.CopyAbove);
				}
			}
			else
			{
				// The left key has to be taken before this cell is written, because it describes
				// the previous cell.
				var leftKey = FirstCpuKey(output, count);
				var leftHistorySize = stackSizes[leftKey];

				// A history branch is only offered when its stack holds at least one word.
				if (leftHistorySize > 0 && reader.ReadBit() == 0)
				{
					// The index is always below the stack size, so only filled slots are read.
					var index = ReadStackIndex(ref reader, leftHistorySize);
					var stackWord = stacks[leftKey * StackDepth + index];

					WriteEntry(stackSizes, stacks, output, ref count, stackWord);
					RecordEntry(branches, MapLayoutBranch.LeftHistory);
				}
				else
				{
					var aboveKey = OverCpuKey(output, count);
					var aboveHistorySize = stackSizes[aboveKey];

					if (aboveHistorySize > 0 && reader.ReadBit() == 0)
					{
						var index = ReadStackIndex(ref reader, aboveHistorySize);
						var stackWord = stacks[aboveKey * StackDepth + index];

						WriteEntry(stackSizes, stacks, output, ref count, stackWord);
						RecordEntry(branches, MapLayoutBranch.AboveHistory);
					}
					else
					{
						// An explicit block number as wide as the current counter, followed by its flags.
						var counterWidth = 0;

						// The width is the bit length of the counter. For example, a counter of 5
						// gives 3 bits, which allows block numbers 0-7.
						for (var value = counter; value != 0; value >>= 1)
							counterWidth++;

						var blockNumber = reader.ReadBits(counterWidth);
						var entry = unchecked((ushort)(ReadFlags(ref reader) | blockNumber));

						WriteEntry(stackSizes, stacks, output, ref count, entry);
						RecordEntry(branches, MapLayoutBranch.ExplicitBlock);
					}
				}
			}
		}

		// The reader position becomes CompressedLength, so any bytes after the 4096th cell are
		// never read.
		return new MapLayoutStream(output, reader.Position, branches);
	}

	// A unary index into a history stack: one 0 bit per step, stopping at a 1 bit or the last entry.
	static int ReadStackIndex(ref WordBitReader reader, int size)
	{
		var index = 0;

		// A stack of size 1 reads no bits and returns index 0. A stack of size 4 reads at most 3
		// bits.
		for (var overflow = 0; overflow < size - 1; overflow++)
		{
			if (reader.ReadBit() == 1)
				break;

			index++;
		}

		return index;
	}

	// The block number is 10 bits wide.
	static void RequireBlockNumber(int counter)
	{
		// 1023 is the largest value that fits in 10 bits.
		if (counter > 1023)
			throw new InvalidDataException(
				$"Map layout block counter {counter} no longer fits the 10-bit block number.");
	}

	// Two bits pick one of the common flag combinations; a 1,1 pair reads six more bits placed at bit 10.
	static int ReadFlags(ref WordBitReader reader)
	{
		// The codes are 00 → 0, 01 → 0xC000, 100 → 0x4000, 101 → 0x8000, and 11 followed by six
		// raw bits.
		if (reader.ReadBit() == 0)
			return reader.ReadBit() == 0 ? 0 : 0xC000;

		if (reader.ReadBit() == 0)
			return reader.ReadBit() == 0 ? 0x4000 : 0x8000;

		return reader.ReadBits(6) << 10;
	}

	// Moves the word to the top of the stack: a word already present moves up from its own index,
	// otherwise the stack grows up to its depth and the oldest word falls off.
	static void Push(byte[] sizes, ushort[] stacks, int key, ushort word)
	{
		var size = sizes[key];
		var stack = key * StackDepth;

		if (size == 0)
		{
			sizes[key] = 1;
			stacks[stack] = word;
			return;
		}

		var match = -1;

		// A word can be in a stack only once, since a repeated word is moved rather than added.
		for (var i = 0; i < size; i++)
			if (stacks[stack + i] == word) { match = i; break; }

		// For example, pushing D onto a full [A,B,C,E] gives [D,A,B,C]; pushing B onto [A,B,C]
		// gives [B,A,C] with the size unchanged.
		var put = match >= 0 ? match : Math.Min(size + 1, StackDepth) - 1;

		for (var i = put; i > 0; i--)
			stacks[stack + i] = stacks[stack + i - 1];

		stacks[stack] = word;

		// Only a new word grows the stack; a moved word leaves the size as it was.
		if (match < 0)
			sizes[key] = (byte)(put + 1);
	}

	/// <summary>
	/// A branch that was never taken has no key in the dictionary.
	/// </summary>
	static void RecordEntry(Dictionary<MapLayoutBranch, int> branches, MapLayoutBranch branch) =>
		branches[branch] = branches.GetValueOrDefault(branch) + 1;

	// The previous cell's block number keys the left history; 0 before the first cell.
	static int FirstCpuKey(ushort[] output, int count) =>
		count >= 1 ? output[count - 1] & 0x3FF : 0;

	/// <summary>
	/// In the first row the above key is 1024, the same key a cell above holding block 0 would
	/// give.
	/// </summary>
	static int UpCpuKey(ushort[] output, int count) =>
		count >= Width ? output[count - Width] & 0x3FF : 0;

	// The above history lives in the upper half of the key space.
	static int OverCpuKey(ushort[] output, int count) =>
		1024 + UpCpuKey(output, count);

	// Pushes the word onto both history stacks, then writes it to the next cell.
	static void WriteEntry(byte[] sizes, ushort[] stacks, ushort[] output, ref int count, ushort word)
	{
		// Both keys are taken before count advances, so they describe the neighbours of the cell
		// being written.
		Push(sizes, stacks, FirstCpuKey(output, count), word);
		Push(sizes, stacks, OverCpuKey(output, count), word);

		output[count++] = word;
	}
}
