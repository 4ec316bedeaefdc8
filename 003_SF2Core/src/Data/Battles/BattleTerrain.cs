namespace SF2.Core.Data.Battles;

using System.Collections.Immutable;

/// <summary>
/// Per-battle tactical map: a 48x48 per-square terrain cost.
///
/// Format: 2,304 bytes, one per square, stored row by row as y * 48 + x. The value 255 marks a square
/// no unit can enter.
/// </summary>
public sealed class BattleTerrain
{
    public const int Width = 48;
    public const int Height = 48;
    public const int CellCount = Width * Height;

    /// <summary>The cost marking a square no unit can ever enter.</summary>
    public const byte Obstructed = 255;

    private readonly ImmutableArray<byte> _cells;

    public BattleTerrain(int battle, ImmutableArray<byte> cells)
    {
        // Only exactly 2,304 bytes are accepted, so every in-range (x, y) maps to a stored byte.
        if (cells.Length != CellCount)
        {
            throw new ArgumentException($"Battle terrain is {CellCount} bytes, got {cells.Length}.", nameof(cells));
        }

        Battle = battle;
        _cells = cells;
    }

    public int Battle { get; }

    public ReadOnlySpan<byte> Cells => _cells.AsSpan();

    /// <summary>The terrain cost at a square.</summary>
    public byte this[int x, int y]
    {
        get
        {
            // The uint cast makes negatives huge, so one comparison rejects values below 0 and
            // above 47.
            if ((uint)x >= Width)
            {
                throw new ArgumentOutOfRangeException(nameof(x));
            }

            if ((uint)y >= Height)
            {
                throw new ArgumentOutOfRangeException(nameof(y));
            }

            // Square (5, 2) is byte 2 * 48 + 5 = 101.
            return _cells[(y * Width) + x];
        }
    }
}
