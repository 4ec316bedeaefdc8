using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;

namespace SF2.Import.Compression;

/// <summary>The tiles a map block stream decodes to, the bytes it took, the history it built and how often each branch was taken.</summary>
public sealed record MapBlockStream(
    ushort[] Tiles,
    int CompressedLength,
    IReadOnlyDictionary<int, ushort> History,
    IReadOnlyDictionary<MapBlockBranch, int> Branches)
{
    /// <summary>
    /// Integer division drops a trailing partial block; the 27 built-ins fill the first three
    /// blocks.
    /// </summary>
    public int BlockCount => Tiles.Length / MapBlocks.TilesPerBlock;

    public ReadOnlySpan<ushort> Block(int block) => Tiles.AsSpan(block * MapBlocks.TilesPerBlock, MapBlocks.TilesPerBlock);
}

/// <summary>Decodes a compressed map block stream into tile words, nine to a block.</summary>
public static class MapBlocks
{
    public const int TilesPerBlock = 9;
    public const int BuiltInTiles = 27;

    /// <summary>Where the history map lives in RAM.</summary>
    public const uint HistoryBase = 0xFF6800u;

    const int MapTileSize = 384;

    /// <summary>Decodes the stream at <paramref name="address"/>: a 14-bit count, then one command per tile after the 27 built-ins.</summary>
    public static MapBlockStream Decode(ReadOnlySpan<byte> rom, uint address)
    {
        if ((address & 1) != 0 || address >= (uint)rom.Length)
            throw new InvalidDataException($"Map block stream address ${address:X} is odd or outside the ROM.");

        BitReader bits = new(rom, (int)address);

        // Each new tile is remembered under the tile before it and under the tile three back.
        Dictionary<int, ushort> history = new();
        Dictionary<MapBlockBranch, int> branches = new();
        int builtins = bits.Read(14);

        List<ushort> tiles = new(BuiltInTiles + builtins);
        tiles.AddRange(BuiltIn);
        for (int word = 0; word < builtins; word++)
        {
            int index = tiles.Count;
            // The built-ins guarantee that index - 1 and index - 3 exist even for the first
            // command.
            ushort previous = tiles[index - 1];
            ushort tile;
            if (bits.Read(1) == 0)
            {
                if (bits.Read(1) == 0)
                {
                    tile = previous;
                    Branch(MapBlockBranch.Repeat);
                }
                else if ((previous & 0x800) == 0)
                {
                    tile = (ushort)(previous + 1);
                    Branch(MapBlockBranch.NextTile);
                }
                else
                {
                    tile = (ushort)(previous - 1);
                    Branch(MapBlockBranch.PreviousTile);
                }
            }
            else if (bits.Read(1) == 0)
            {
                if (bits.Read(1) == 0)
                {
                    // Example key: tile 0x0B2E gives 0x32E << 1 = 0x65C, plus 0x800, so 0xE5C, or
                    // 0x1E5C with the three-back marker. Bit 10 and bits 12 to 15 are dropped, so
                    // tiles differing only there share an entry.
                    tile = ReadHistory(history, HistoryKey(previous, 0), word);
                    Branch(MapBlockBranch.HistoryRight);
                }
                else
                {
                    tile = ReadHistory(history, HistoryKey(tiles[index - 3], 0x1000), word);
                    Branch(MapBlockBranch.HistoryBelow);
                }
            }
            else
            {
                tile = ReadNewTile(ref bits, previous, Branch);
                // Only explicit new tiles are recorded, under both neighbours, and a later one
                // overwrites the same key; repeats, steps and history reads record nothing.
                history[HistoryKey(previous, 0)] = tile;
                history[HistoryKey(tiles[index - 3], 0x1000)] = tile;
            }
            tiles.Add(tile);
        }
        // CompressedLength counts whole words, including a last word only partly used.
        return new MapBlockStream([..tiles], bits.Position - (int)address, history, branches);

        void Branch(MapBlockBranch branch) => branches[branch] = branches.GetValueOrDefault(branch) + 1;
    }

    public static ushort[] DecodeTiles(ReadOnlySpan<byte> rom, uint address) => Decode(rom, address).Tiles;

    // Ten bits of tile number shifted up one, bit 11 of the tile, and the marker for the entry three back.
    static int HistoryKey(ushort tile, int below) => (tile & 0x3FF) << 1 | tile & 0x800 | below;

    static ushort ReadHistory(Dictionary<int, ushort> history, int key, int command)
    {
        if (!history.TryGetValue(key, out ushort tile))
            throw new NotSupportedException($"Map block command {command} reads history map entry ${HistoryBase + key:X6} that the stream "
                + "never wrote; the ROM would return stale RAM.");
        return tile;
    }

    /// <summary>A new tile: its flags kept from the previous tile or read, then an absolute or a relative tile number.</summary>
    static ushort ReadNewTile(ref BitReader reader, ushort previous, Action<MapBlockBranch> hit)
    {
        int flags;
        if (reader.Read(1) == 0)
        {
            // 0x9800 keeps bits 15, 12 and 11, the same three an explicit read sets.
            flags = previous & 0x9800;
            hit(MapBlockBranch.KeepFlags);
        }
        else
        {
            int priority = reader.Read(1);
            int flipY = reader.Read(1);
            int flipX = reader.Read(1);
            flags = priority << 15 | flipY << 12 | flipX << 11;
            hit(MapBlockBranch.ExplicitFlags);
        }

        int tile;
        if (reader.Read(1) != 0)
        {
            // Nine-bit values under 384 are used as they are. Larger values take a tenth bit and
            // shift up, so absolute tiles cover 0x100 to 0x37F. Example: 400 with extra bit 0
            // gives 800 - 384 = 416, which is tile 0x2A0.
            tile = reader.Read(9);
            if (tile >= MapTileSize)
            {
                tile = (tile << 1 | reader.Read(1)) - MapTileSize;
                hit(MapBlockBranch.AbsoluteWide);
            }
            else
            {
                hit(MapBlockBranch.Absolute);
            }
            tile += 0x100;
        }
        else
        {
            int delta = reader.Read(5);
            if (reader.Read(1) != 0)
            {
                delta = -delta;
                hit(MapBlockBranch.DeltaNegative);
            }
            else
            {
                hit(MapBlockBranch.DeltaPositive);
            }
            // The addition happens before the mask, which wraps within 11 bits and clears the
            // previous tile's flags. Example: previous 0x8B2E with delta -3 gives 0x32B before the
            // flags are added back.
            tile = previous + delta & 0x7FF;
        }
        return (ushort)(tile | flags);
    }

    /// <summary>The 27 tiles every stream starts from.</summary>
    static readonly ImmutableArray<ushort> BuiltIn =
    [
        0x100, 0x100, 0x100, 0x100, 0x100, 0x100, 0x100, 0x100, 0x100,
        0x32E, 0x32F, 0xB2E, 0x33E, 0x33F, 0xB3E, 0x34E, 0x34F, 0xB4E,
        0x32C, 0x32D, 0xB2C, 0x33C, 0x33D, 0xB3C, 0x34E, 0x34F, 0xB4E,
    ];

    /// <summary>Takes bits big-endian from each word, reading the next word only once every bit of the current one is spent.</summary>
    ref struct BitReader
    {
        readonly ReadOnlySpan<byte> rom;
        int position;
        uint _word;
        int _remaining;

        /// <summary>Starts at byte <paramref name="position"/> of <paramref name="rom"/>.</summary>
        public BitReader(ReadOnlySpan<byte> rom, int position)
        {
            this.rom = rom;
            this.position = position;
        }

        public readonly int Position => position;

        public int Read(int bits)
        {
            int value = 0;
            while (bits > 0)
            {
                if (_remaining == 0)
                {
                    if (position + 2 > rom.Length)
                        throw new InvalidDataException("Map block stream runs past the end of the ROM.");
                    _word = BinaryPrimitives.ReadUInt16BigEndian(rom.Slice(position));
                    position += 2;
                    _remaining = 16;
                }
                int taken = Math.Min(bits, _remaining);
                // Takes the highest unread bits of the current word; a read longer than what
                // remains carries on into the next word.
                value = value << taken | (int)(_word >> _remaining - taken & (1u << taken) - 1);
                _remaining -= taken;
                bits -= taken;
            }
            return value;
        }
    }
}
