namespace SF2.Import.Text;

/// <summary>
/// The Huffman trees, as the decoder reads them. Tree n encodes what may
/// follow symbol n; its leaf symbols are stored just before its offset, in
/// reverse order.
/// </summary>
public sealed class HuffmanTrees
{
    /// <summary>Marks a symbol that has no tree.</summary>
    public const ushort NoTree = 0xFFFF;

    internal ushort[] Offsets { get; }

    internal byte[] Data { get; }

    public HuffmanTrees(ushort[] offsets, byte[] data)
    {
        foreach (ushort offset in offsets)
        {
            // Only the start is checked. A tree that runs past the data is caught while decoding.
            if (offset != NoTree && offset >= data.Length)
                throw new InvalidDataException($"Huffman tree offset ${offset:X} lies outside the tree data.");
        }
        Offsets = offsets;
        Data = data;
    }

    public static HuffmanTrees Read(RomImage rom)
    {
        // Entries cover symbols 0 to 0xFE, and symbol 0xFF gets no tree.
        ushort[] offsets = new ushort[255];
        // Offsets are big-endian words, two bytes apart.
        for (int i = 0; i < offsets.Length; i++) offsets[i] = rom.U16((uint)(0x02E196 + 2 * i));
        return new HuffmanTrees(offsets, rom.Slice(0x02E394, 1952).ToArray());
    }
}
