using System.Collections.Immutable;

namespace SF2.Core.Data.Battles;

/// <summary>
/// The thirteen 16-byte land effect move cost tables — <c>LandEffectMoveCost_TileMoveCost_*</c>.
/// </summary>
/// <remarks>
/// A move type owns one table. Each byte is <c>high nibble: LandEffectSetting</c>
/// <c>| low nibble: MoveCost</c>.
/// </remarks>
public sealed class LandEffectTable
{
    /// <summary>The thirteen move types.</summary>
    public const int MoveTypes = 13;

    /// <summary>The sixteen terrain entries.</summary>
    public const int TerrainTypes = 16;

    private readonly ImmutableArray<LandEffectMoveCost> _cells;

    /// <summary>The 208 decoded cells in move-type-major order.</summary>
    public LandEffectTable(ImmutableArray<LandEffectMoveCost> cells)
    {
        // Exactly 13 * 16 = 208 cells are required, so every index the indexer computes stays in
        // range.
        if (cells.Length != MoveTypes * TerrainTypes)
            throw new System.ArgumentException(
                $"A land effect table has {MoveTypes * TerrainTypes} cells, got {cells.Length}.",
                nameof(cells));
        _cells = cells;
    }

    /// <summary>
    /// The cell for a move type and terrain type.
    /// </summary>
    public LandEffectMoveCost this[int moveType, int terrainType]
    {
        get
        {
            // The uint cast turns a negative index into a large value, so one comparison rejects
            // both negative and too-large indices.
            if ((uint)moveType >= MoveTypes) throw new System.ArgumentOutOfRangeException(nameof(moveType));
            if ((uint)terrainType >= TerrainTypes) throw new System.ArgumentOutOfRangeException(nameof(terrainType));
            // The layout is move-type-major: move type 2 with terrain 5 reads cell 2 * 16 + 5 =
            // 37.
            return _cells[(moveType * TerrainTypes) + terrainType];
        }
    }
}

/// <summary>
/// One land effect table byte — <c>high nibble: LandEffectSetting</c> <c>| low nibble: MoveCost</c>.
/// </summary>
public readonly record struct LandEffectMoveCost(byte Raw)
{
    /// <summary>The high nibble.</summary>
    public int LandEffectSetting => Raw >> 4;

    /// <summary>The low nibble — the move cost; 15 blocks.</summary>
    public int MoveCost => Raw & 0x0F;

    /// <summary>The low nibble is 15.</summary>
    public bool IsBlocked => MoveCost == 0x0F;
}

/// <summary>
/// The spell element bytes, held as 256 slices of 64 bytes.
/// </summary>
public sealed class SpellElementWindow
{
    /// <summary>One slice in bytes.</summary>
    public const int SliceSize = 64;

    /// <summary>The number of slices.</summary>
    public const int Slices = 256;

    private readonly ImmutableArray<ImmutableArray<byte>> _slices;

    /// <param name="slices">The slices in order.</param>
    public SpellElementWindow(ImmutableArray<ImmutableArray<byte>> slices)
    {
        // Exactly 256 slices match the 0xFF mask in At, so any high byte selects an existing slice
        // and higher bits are ignored.
        if (slices.Length != Slices)
            throw new System.ArgumentException(
                $"A spell element window has {Slices} slices, got {slices.Length}.", nameof(slices));
        // Each slice must hold 64 bytes to match the six-bit mask in At, so At reads in range for
        // any int; spell word 0x0347 reads slice 3, byte 7.
        foreach (var s in slices)
            if (s.Length != SliceSize)
                throw new System.ArgumentException(
                    $"Each slice is {SliceSize} bytes, got {s.Length}.", nameof(slices));
        _slices = slices;
    }

    /// <summary>
    /// The element byte for a 16-bit spell word: the high byte selects the slice, the low six bits
    /// the byte within it.
    /// </summary>
    public byte At(int spellWord) => _slices[(spellWord >> 8) & 0xFF][spellWord & 0x3F];
}
