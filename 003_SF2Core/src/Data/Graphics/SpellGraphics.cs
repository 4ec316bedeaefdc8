/*
 * Defines spell graphics records and reads spell animation data from named byte tables, with
 * big-endian multi-byte values and eight-byte piece entries.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace SF2.Core.Data.Graphics;

public sealed record SpellTileset(int Index, ImmutableArray<MdColor> Colors, TileSet Tiles)
{
    public static readonly ImmutableArray<int> PaletteIndexes = ImmutableCollectionsMarshal.AsImmutableArray([9, 13, 14]);
    public const int FirstTile = 0x520;
}

public readonly record struct SpellPiece(int X, int Y, int Tile, int Width, int Height, bool Mirrored, bool Flipped, int Value)
{
    /// <summary>
    /// Packs each size minus one, height into bits 0–1 and width into bits 2–3; width 3 and height
    /// 2 give 1 | 8 = 9, which PieceAt decodes back.
    /// </summary>
    public int SizeByte => Height - 1 | ((Width - 1) << 2);
}

public readonly record struct SpellSprite(int Index, int X, int Y, int Width, int Height, int Tile, bool Mirror, bool Flip, int Value)
{
    /// <summary>
    /// A stored X of 128 becomes screen position 0.
    /// </summary>
    public int ScreenX => X - 128;
    public int ScreenY => Y - 128;
}

public readonly record struct PaletteOverride(int Line, int Index, MdColor Color);

public sealed class SpellTables(ImmutableDictionary<string, ImmutableArray<byte>> tables)
{
    /// <summary>
    /// A missing table throws instead of yielding empty data.
    /// </summary>
    public ImmutableArray<byte> Bytes(string name) => tables.TryGetValue(name, out var value)
        ? value
        : throw new NotSupportedException($"The spell animation table {name} was not imported.");
    public int U8(string name, int at) => Bytes(name)[at];
    public int S8(string name, int at) => unchecked((sbyte)Bytes(name)[at]);
    /// <summary>
    /// High byte first: bytes 0x12, 0x34 give 0x1234.
    /// </summary>
    public int U16(string name, int at) => (Bytes(name)[at] << 8) | Bytes(name)[at + 1];
    public int S16(string name, int at) => unchecked((short)U16(name, at));
    public SpellPiece Piece(string name, int index) => PieceAt(name, index * 8);
    /// <summary>
    /// Entry layout: signed X at 0, signed Y at 2, tile at 4, size byte at 6, flags at 7 with bit 0
    /// mirrored, bit 1 flipped and the upper nibble as Value.
    /// </summary>
    public SpellPiece PieceAt(string name, int offset)
    {
        var size = U8(name, offset + 6);
        var flags = U8(name, offset + 7);
        return new(S16(name, offset), S16(name, offset + 2), U16(name, offset + 4), ((size >> 2) & 3) + 1, (size & 3) + 1, (flags & 1) != 0, (flags & 2) != 0, flags >> 4);
    }
}
