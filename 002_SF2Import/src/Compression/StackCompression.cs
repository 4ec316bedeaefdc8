namespace SF2.Import.Compression;

using System;

/// <summary>
/// The "stack" LZ77 format shared by the intro and title graphics: a 16-bit command word picks, per bit,
/// either a word built from four nibbles taken off a move-to-front history, or a back copy given by an
/// 11-bit distance and a length of at least two; a distance of 0 ends the stream.
/// </summary>
public static class StackCompression
{
	const string Routine = "LoadStackCompressedData";

	public static DecompressedData Decompress(ReadOnlySpan<byte> source)
	{
		var reader = new WordBitReader(source);
		var sink = new WordSink();
		// The history starts as the identity, so at first each nibble code decodes to its own
		// index.
		var history = new int[16];

		for (var i = 0; i < 16; i++)
			history[i] = i;

		while (true)
		{
			var command = ReadCommandWord(ref reader);

			// The command bits are used from most significant to least, one item for each of the
			// 16 bits.
			for (var i = 15; i >= 0; i--)
			{
				if (((command >> i) & 1) == 0)
				{
					sink.WriteWord(ReadWordValue(ref reader, history));
				}
				else if (!SectionCopy(ref reader, sink))
				{
					// A zero distance ends the stream, even in the middle of a command word.
					return new DecompressedData(sink.ToArray(), reader.Position);
				}
			}
		}
	}

	static int ReadCommandWord(ref WordBitReader reader)
	{
		var word = 0;

		for (var i = 0; i < 4; i++)
		{
			int nibble;

			// Nibble codes: 0 → 0, 10x → 1 or 2, 110 → 4, 1110 → 8, 1111 followed by four raw
			// bits.
			if (reader.ReadBit() == 0)
				nibble = 0;
			else if (reader.ReadBit() == 0)
				nibble = 1 << reader.ReadBit();
			else if (reader.ReadBit() == 0)
				nibble = 4;
			else if (reader.ReadBit() == 0)
				nibble = 8;
			else
				nibble = reader.ReadBits(4);

			word = (word << 4) | nibble;
		}

		return word;
	}

	static ushort ReadWordValue(ref WordBitReader reader, int[] history)
	{
		var value = 0;

		for (var i = 0; i < 4; i++)
			value = (value << 4) | ReadHistoryValue(ref reader, history);

		return (ushort)value;
	}

	static int ReadHistoryValue(ref WordBitReader reader, int[] history)
	{
		int index;

		// Index codes: 0x → 0-1, 10x → 2-3, 110 → 4, then 111 followed by 2-bit groups where the
		// value 3 escapes to the next group: 5-7, 8-10, 11-13, and finally one bit for 14-15.
		if (reader.ReadBit() == 0)
			index = reader.ReadBit();
		else if (reader.ReadBit() == 0)
			index = 2 + reader.ReadBit();
		else if (reader.ReadBit() == 0)
			index = 4;
		else
		{
			var group = reader.ReadBits(2);

			if (group < 3) index = 5 + group;
			else
			{
				group = reader.ReadBits(2);

				if (group < 3) index = 8 + group;
				else
				{
					group = reader.ReadBits(2);
					index = group < 3 ? 11 + group : 14 + reader.ReadBit();
				}
			}
		}

		var value = history[index];
		// Move-to-front: Array.Copy handles the overlapping shift. For example, index 2 turns
		// [a,b,c,...] into [c,a,b,...].
		Array.Copy(history, 0, history, 1, index);
		history[0] = value;

		return value;
	}

	static bool SectionCopy(ref WordBitReader reader, WordSink sink)
	{
		var distance = reader.ReadBits(11);

		if (distance == 0)
			return false;

		// Length codes: 1 → 2, 01 → 3, 001 → 4, 0001 → 5. Each 00 adds two.
		var length = 2;

		while (reader.ReadBit() == 0)
		{
			if (reader.ReadBit() == 1)
			{
				length++;
				break;
			}

			length += 2;
		}

		sink.CopyBack(distance, length, Routine);

		return true;
	}
}
