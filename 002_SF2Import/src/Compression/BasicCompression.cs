using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace SF2.Import.Compression;

/// <summary>
/// The engine's basic decompressor: a word-bitstream of literal words, longwords and copies reaching back from
/// the end of the output. Only the shapes a decompressor on the real console can produce are decoded; the two
/// it cannot are named rather than guessed at — a section copy back to offset 0 (it reads its destination
/// before writing it), and a repeat-last-word before any output.
/// </summary>
public static class BasicCompression
{
    const string Routine = "LoadBasicCompressedData";

    /// <summary>Decompresses a basic-compressed stream; <paramref name="source"/> may be longer than it uses.</summary>
    public static DecompressedData Decompress(ReadOnlySpan<byte> source)
    {
        // Literal words and flag words share one read position, so a flag word is fetched only
        // when the next bit is needed.
        WordBitReader bits = new(source);
        WordSink sink = new();
        while (true)
        {
            // A 1 bit goes straight to a copy command. A 0 bit that was the last of its flag word
            // means one literal word and no second bit. Otherwise a second bit picks a literal
            // word plus a copy (1) or a longword with no copy (0).
            if (bits.ReadBit() != 1)
            {
                if (bits.Exhausted)
                {
                    sink.WriteWord(bits.ReadWord());
                    continue;
                }
                if (bits.ReadBit() == 1)
                {
                    // A literal word, then a copy command.
                    sink.WriteWord(bits.ReadWord());
                }
                else
                {
                    // C# evaluates operands left to right, so the first word read becomes the high
                    // half.
                    sink.WriteLong((uint)bits.ReadWord() << 16 | bits.ReadWord());
                    continue;
                }
            }
            // On the terminator, ConsumedBytes counts every word read up to and including it, flag
            // words too.
            if (!CopyCommand(ref bits, sink))
                return new DecompressedData(sink.ToArray(), bits.Position);
        }
    }

    // A command word, 0 for the terminator. The low five bits give 33 minus the word count; an upper part
    // of 32 repeats the previous word, anything else is how many words back from the output's end the copy starts.
    static bool CopyCommand(ref WordBitReader reader, WordSink sink)
    {
        ushort command = reader.ReadWord();
        if (command == 0)
            return false;
        // Example: 0x0043 has low bits 3, so 30 words, and upper part 0x40, so the copy starts 2
        // words back. Counts run from 33 (low bits 0) down to 2 (low bits 31).
        int words = command & 31;
        int offset = command & ~31;
        int byteOffset = 33 - words;
        // An upper part of 0 with nonzero low bits reaches CopyBack as offset 0 and is rejected
        // there.
        if (offset == 32)
        {
            // getrptlastword: repeat the previous word.
            ushort last = sink.LastWord(Routine);
            for (int i = 0; i < byteOffset; i++)
                sink.WriteWord(last);
            return true;
        }
        sink.CopyBack(offset >> 5, byteOffset, Routine);
        return true;
    }
}

/// <summary>Reads big-endian words; bits are taken from the high end of each word in turn.</summary>
ref struct WordBitReader
{
    readonly ReadOnlySpan<byte> source;
    int _position;
    int _word;
    int _bitsLeft;

    public readonly int Position => _position;
    public readonly bool Exhausted => _bitsLeft == 0;

    /// <summary>Starts at the first word of <paramref name="source"/>.</summary>
    public WordBitReader(ReadOnlySpan<byte> source) => this.source = source;

    public ushort ReadWord()
    {
        if (_position + 2 > source.Length)
            throw new InvalidDataException($"Compressed stream ends inside a word at byte {_position}.");
        ushort word = (ushort)(source[_position] << 8 | source[_position + 1]);
        _position += 2;
        return word;
    }

    public int ReadBit()
    {
        if (_bitsLeft == 0)
        {
            _word = ReadWord();
            _bitsLeft = 16;
        }
        _bitsLeft--;
        return _word >> _bitsLeft & 1;
    }

    public int ReadBits(int count)
    {
        int value = 0;
        for (int i = 0; i < count; i++)
            value = value << 1 | ReadBit();
        return value;
    }
}

/// <summary>The decompressed output, with the words it has written so far available for the two copy commands.</summary>
sealed class WordSink
{
    byte[] _buffer = new byte[256];

    public int Length { get; private set; }

    public void WriteWord(ushort word)
    {
        Grow(2);
        _buffer[Length++] = (byte)(word >> 8);
        _buffer[Length++] = (byte)word;
    }

    public void WriteLong(uint value)
    {
        WriteWord((ushort)(value >> 16));
        WriteWord((ushort)value);
    }

    /// <summary>getrptlastword: the previous word written.</summary>
    public ushort LastWord(string routine)
    {
        if (Length < 2)
            throw new NotSupportedException($"{routine}: repeat-last-word before any output; the ROM would read memory before the destination.");
        return (ushort)(_buffer[Length - 2] << 8 | _buffer[Length - 1]);
    }

    /// <summary>A copy of <paramref name="words"/> words starting <paramref name="offsetWords"/> words before the end.</summary>
    public void CopyBack(int offsetWords, int words, string routine)
    {
        if (offsetWords == 0)
            throw new NotSupportedException($"{routine}: section copy with offset 0 reads the destination before it is written.");
        if (offsetWords * 2 > Length)
            throw new NotSupportedException($"{routine}: section copy reaches {offsetWords} words back with only {Length / 2} words written; "
                + "the ROM would read memory before the destination.");
        Grow(words * 2);
        int from = Length - offsetWords * 2;
        // Copying byte by byte forward lets the source overlap the output: 2 words back for 6
        // words repeats the last two-word pattern three times.
        for (int i = 0; i < words * 2; i++)
            _buffer[Length++] = _buffer[from++];
    }

    public byte[] ToArray() => _buffer.AsSpan(0, Length).ToArray();

    void Grow(int extra)
    {
        if (Length + extra <= _buffer.Length)
            return;
        // Doubling keeps appends cheap on average; the Max covers a copy longer than the current
        // buffer.
        Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + extra));
    }
}

/// <summary>What the basic decompressor produced and how much of the source it used; the caller may decompress on.</summary>
public sealed record DecompressedData(byte[] Bytes, int ConsumedBytes);
