using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace SF2.Import.BattleSetups;

/// <summary>Decodes the stack-compressed terrain maps: sixteen command bits per block,
/// each either a literal word built from a move-to-front history or a copy of earlier
/// words.</summary>
public static class BattleTerrainDecoder
{
    /// <summary>The decompressed map, two big-endian bytes per word.</summary>
    public static byte[] Decode(RomImage rom, uint address, out int consumed)
    {
        var bits = new BitReader(rom, address);
        // The capacity matches the 2304-byte map that BattleTerrainImporter requires.
        var output = new List<byte>(2304);
        Span<byte> history = stackalloc byte[16];
        // The history starts as 0 to 15 in order, so at first a position returns its own index.
        for (int slot = 0; slot < 16; slot++)
            history[slot] = (byte)slot;

        while (true)
        {
            // Each block starts with 16 command bits made of four variable-length nibbles, first
            // nibble highest.
            int commands = 0;
            for (int nibble = 0; nibble < 4; nibble++)
                commands = (commands << 4) | ReadCommandNibble(bits);
            // Bits are taken from the top down: a clear bit is a literal word, a set bit is a copy
            // or the end.
            for (int bit = 15; bit >= 0; bit--)
            {
                if (((commands >> bit) & 1) == 0)
                {
                    int value = 0;
                    // A literal word is four history nibbles, highest first; nibbles 1, 2, 3 and 4
                    // give 0x1234, written as 0x12 and then 0x34.
                    for (int nibble = 0; nibble < 4; nibble++)
                        value = (value << 4) | ReadHistoryValue(bits, history);
                    output.Add((byte)(value >> 8));
                    output.Add((byte)value);
                    continue;
                }

                // The distance is 11 bits in words. Zero ends the stream at any point in a block,
                // and the block's remaining command bits are ignored.
                int back = bits.Read(11);
                if (back == 0)
                {
                    // Consumed counts whole 16-bit words fetched, so it is even and includes a
                    // last word that was only partly read.
                    consumed = bits.Consumed;
                    return output.ToArray();
                }
                // The copy length in words, at least two.
                int length = 2;
                // Codes: 1 gives 2 words, 01 gives 3, 001 gives 4, 0001 gives 5, and each further
                // 00 adds two more.
                while (true)
                {
                    if (bits.Read(1) == 1) break;   // 1 ends at once
                    if (bits.Read(1) == 1) { length++; break; }
                    length += 2;                    // 00 adds two and goes on
                }

                // The source lies within the output already written and may overlap the copy.
                int source = output.Count - back * 2;
                // Only a distance reaching before the output start fails; the source always lies
                // behind the end of the output.
                if (source < 0)
                    throw new InvalidDataException($"Stack-compressed data at {address:X}: copy of {length} words from {back} words back at output byte {output.Count}.");
                // Copying one byte at a time lets the copy read bytes it has just written: back 1
                // with length 3 repeats the last word three times.
                for (int i = 0; i < length * 2; i++)
                    output.Add(output[source + i]);
            }
        }
    }

    /// <summary>One command nibble, read from a variable-length bit code.</summary>
    private static int ReadCommandNibble(BitReader bits)
    {
        // Codes: 0 gives 0, 100 gives 1, 101 gives 2, 110 gives 4, 1110 gives 8, and 1111 followed
        // by four bits gives any value.
        if (bits.Read(1) == 0) return 0;
        if (bits.Read(1) == 0) return bits.Read(1) == 0 ? 1 : 2;
        if (bits.Read(1) == 0) return 4;
        if (bits.Read(1) == 0) return 8;
        return bits.Read(4);
    }

    /// <summary>One value out of the sixteen-entry history, which it moves to the front.</summary>
    private static int ReadHistoryValue(BitReader bits, Span<byte> history)
    {
        int position;
        // Codes: 0x picks 0 or 1, 10x picks 2 or 3, and 110 picks 4. After 111, 2-bit group t
        // picks 5 + 3t + value for 0 to 2, and 3 moves on. After three 3s, one bit picks 14 or 15.
        if (bits.Read(1) == 0)
            position = bits.Read(1);
        else if (bits.Read(1) == 0)
            position = 2 + bits.Read(1);
        else if (bits.Read(1) == 0)
            position = 4;
        else
        {
            int table = 0;
            position = -1;
            for (; table < 3; table++)
            {
                int two = bits.Read(2);
                if (two < 3) { position = 5 + table * 3 + two; break; }
            }
            if (position < 0)
                position = 14 + bits.Read(1);
        }

        byte value = history[position];
        // Entries before the position move up one place (CopyTo handles the overlap), so recently
        // used values get the shortest codes.
        history.Slice(0, position).CopyTo(history.Slice(1, position));
        history[0] = value;
        return value;
    }

    /// <summary>Reads bits from consecutive 16-bit words, most significant bit first;
    /// reading past the end of the ROM fails.</summary>
    private sealed class BitReader
    {
        private readonly RomImage _rom;
        private readonly uint _start;
        private uint _next;
        private int _word;
        private int _left;

        public BitReader(RomImage rom, uint start) { _rom = rom; _start = start; _next = start; }

        public int Consumed => (int)(_next - _start);

        /// <summary>
        /// Bits run across word boundaries; a word is fetched only when the current one is used up,
        /// and Read(0) returns 0 without fetching.
        /// </summary>
        public int Read(int count)
        {
            int value = 0;
            for (int unit = 0; unit < count; unit++)
            {
                if (_left == 0)
                {
                    // This fails only when a new word is needed past the ROM end, not while bits
                    // remain in the current word.
                    if (_next + 2 > _rom.Length)
                        throw new InvalidDataException($"Stack-compressed data at {_start:X} runs past the end of the ROM.");
                    _word = _rom.U16(_next);
                    _next += 2;
                    _left = 16;
                }
                _left--;
                value = (value << 1) | ((_word >> _left) & 1);
            }
            return value;
        }
    }
}
