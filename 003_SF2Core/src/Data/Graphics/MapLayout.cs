using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

public readonly record struct MapArea(int X, int Y, int Width, int Height);

/// <summary>
/// One cell of a map layout: a 10-bit block index and six bits of flags.
/// </summary>
public readonly record struct MapLayoutCell(int Block, int Flags)
{
    public const int BlockMask = 0x03FF;
    public const int FlagsMask = 0xFC00;

    /// <summary>
    /// No masking is done here, so Block must fit BlockMask and Flags must fit FlagsMask for the
    /// word to hold both. OpenChestCell gives 0xD802.
    /// </summary>
    public ushort Word => (ushort)(Flags | Block);
}

/// <summary>
/// A map's 64x64 grid of block references, after any flag-gated edits.
/// </summary>
public sealed class MapLayout
{
    public const int Width = 64;
    public const int Height = 64;
    public const int CellCount = Width * Height;

    private readonly ImmutableArray<MapLayoutCell> _cells;

    public MapLayout(ImmutableArray<MapLayoutCell> cells)
    {
        if (cells.IsDefault || cells.Length != CellCount)
            throw new ArgumentException($"A layout has {CellCount} cells, got {cells.Length}.", nameof(cells));
        _cells = cells;
    }

    public ReadOnlySpan<MapLayoutCell> Cells => _cells.AsSpan();

    public MapLayoutCell this[int x, int y]
    {
        get
        {
            // Casting to uint lets a negative coordinate fail the same upper-bound check.
            if ((uint)x >= Width) throw new ArgumentOutOfRangeException(nameof(x));
            if ((uint)y >= Height) throw new ArgumentOutOfRangeException(nameof(y));
            return _cells[y * Width + x];
        }
    }

    /// <summary>
    /// Copies an area of the layout to (destX, destY), row by row and cell by
    /// cell; an overlapping copy reads the cells it has already written.
    /// </summary>
    public MapLayout CopyBlocks(MapArea source, int destX, int destY)
    {
        if (source.Width <= 0 || source.Height <= 0)
            // The ROM's loop uses an unsigned width of 16 bits - 0 wraps to 65536.
            throw new NotSupportedException($"Block copy of an empty {source.Width}x{source.Height} area (the ROM would loop 65536 times).");

        // Reads come from the builder, not _cells, which is why an overlapping copy sees cells it
        // has already written.
        var builder = _cells.ToBuilder();
        for (int row = 0; row < source.Height; row++)
        {
            // Each row is checked before anything is written, so a bad area throws and this layout
            // stays unchanged.
            int from = Index(source.X, source.Y + row, source.Width);
            int to = Index(destX, destY + row, source.Width);
            for (int col = 0; col < source.Width; col++)
                builder[to + col] = builder[from + col];
        }
        return new MapLayout(builder.MoveToImmutable());
    }

    public MapLayout With(int x, int y, MapLayoutCell cell)
    {
        if ((uint)x >= Width || (uint)y >= Height)
            throw new NotSupportedException($"Layout cell ({x},{y}) is outside the {Width}x{Height} grid.");
        return new MapLayout(_cells.SetItem(y * Width + x, cell));
    }

    private static int Index(int x, int y, int width)
    {
        // Only the row's full span is checked, because the copy stays on one row of the grid.
        if (x < 0 || y < 0 || y >= Height || x + width > Width)
            throw new NotSupportedException($"Block copy touches cells outside the {Width}x{Height} layout (x {x}..{x + width - 1}, y {y}).");
        return y * Width + x;
    }

    public bool SequenceEqual(MapLayout other) => _cells.AsSpan().SequenceEqual(other._cells.AsSpan());
}
