namespace SF2.Import.Text;

/// <summary>
/// Decodes Huffman-compressed strings one symbol at a time. The tree used
/// for each symbol is the one belonging to the symbol just emitted, see
/// <see cref="PreviousSymbol"/>.
/// </summary>
public sealed class HuffmanDecoder
{
    public const byte EndOfString = 0xFE;

    private readonly ushort[] _treeOffsets;
    private readonly byte[] _trees;
    private readonly byte[] _data;

    /// <summary>
    /// These fields persist between calls, so a string decodes by calling Next repeatedly on one
    /// decoder.
    /// </summary>
    private int _position;
    private int _bitsLeft;
    private byte _current;
    /// <summary>
    /// Starts at EndOfString, so a string's first symbol uses the end-of-string tree.
    /// </summary>
    private byte _previous = EndOfString;

    public HuffmanDecoder(HuffmanTrees trees, byte[] data)
    {
        _treeOffsets = trees.Offsets;
        _trees = trees.Data;
        _data = data;
    }

    /// <summary>
    /// Bytes consumed from the data so far.
    /// </summary>
    public int BytesLoaded => _position;

    public byte PreviousSymbol => _previous;

    public int BitsLeftInByte => _bitsLeft;

    /// <returns>
    /// The next symbol, raw and unmapped. The end-of-string marker is
    /// returned like any other symbol.
    /// </returns>
    public byte Next()
    {
        // Every overrun of the tree data surfaces as an array index error and is reported as bad
        // data.
        try { return DecodeSymbol(); }
        catch (IndexOutOfRangeException)
        {
            throw new InvalidDataException("A Huffman tree runs outside the tree data.");
        }
    }

    private byte DecodeSymbol()
    {
        // With the 255 offsets that Read loads, symbol 0xFF always lands here.
        if (_previous >= _treeOffsets.Length || _treeOffsets[_previous] == HuffmanTrees.NoTree)
        {
            throw new InvalidDataException(
                $"Symbol ${_previous:X2} has no Huffman tree, so nothing can follow it.");
        }
        int reverseTree = _treeOffsets[_previous];

        int bitReader = reverseTree;
        // Tree bits restart at the tree's start for every symbol.
        int treeBitsLeft = 0;
        byte treeByte = 0;
        int bit5 = 0;

        bool BitList()
        {
            if (treeBitsLeft == 0) { treeByte = _trees[bitReader++]; treeBitsLeft = 8; }
            treeBitsLeft--;
            bool result = (treeByte & 0x80) != 0;
            treeByte <<= 1;
            return result;
        }

        while (true)
        {
            // A one in the tree is a leaf. Leaves lie before the tree in reverse, so after
            // skipping 2 leaves the symbol is at reverseTree - 3.
            if (BitList())
            {
                byte symbol = _trees[reverseTree - 1 - bit5];
                _previous = symbol;
                return symbol;
            }

            // A data byte is loaded only when a node needs a branch bit, so unused bits carry over
            // to the next symbol.
            if (_bitsLeft == 0)
            {
                if (_position >= _data.Length)
                    throw new InvalidDataException("Compressed string ended before its terminator.");
                _current = _data[_position++];
                _bitsLeft = 8;
            }
            _bitsLeft--;

            bool branch = (_current & 0x80) != 0;
            _current <<= 1;

            // A one skips the next subtree, counting its leaves in bit5;
            // bit4 holds the depth of open nodes within it. A zero descends.
            if (branch)
            {
                int bit4 = 0;
                while (true)
                {
                    if (BitList())
                    {
                        bit5++;
                        if (bit4 == 0) break;
                        bit4--;
                    }
                    else bit4++;
                }
            }
        }
    }
}
