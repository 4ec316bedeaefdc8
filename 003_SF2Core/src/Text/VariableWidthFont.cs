using System.Collections.Immutable;

namespace SF2.Core.Text;

/// <summary>
/// One 12 px proportional glyph: 15 rows of which the low 12 bits are pixels, bit 11
/// being column 0.
/// </summary>
public sealed record FontGlyph(byte Symbol, int StoredWidth, ImmutableArray<ushort> Rows)
{
    /// <summary>Rows per glyph.</summary>
    public const int RowCount = 15;

    /// <summary>Columns you can actually set; bits 12..15 are unused.</summary>
    public const int PixelColumns = 12;

    /// <summary>
    /// The stored width plus one. A zero width advances nothing.
    /// </summary>
    public int Advance => StoredWidth is 0 ? 0 : StoredWidth + 1;

    /// <summary>Whether a pixel is set, column 0 leftmost.</summary>
    public bool IsSet(int column, int row) => (Rows[row] >> (PixelColumns - 1 - column) & 1) != 0;

    /// <summary>
    /// Records compare ImmutableArray fields by their underlying array reference. This override
    /// compares row contents, so two loads of the same glyph are equal.
    /// </summary>
    public bool Equals(FontGlyph? other) =>
        other is not null && Symbol == other.Symbol && StoredWidth == other.StoredWidth &&
        Rows.AsSpan().SequenceEqual(other.Rows.AsSpan());

    /// <summary>
    /// Hashes only the first row. Equal glyphs share it, so this agrees with Equals. Glyphs that
    /// differ only in later rows collide but still compare unequal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Symbol, StoredWidth,
        Rows.Length > 0 ? Rows[0] : 0);
}

/// <summary>
/// Glyphs indexed 1..N in symbol order, so <see cref="Glyph"/> is an array index.
/// </summary>
public sealed class VariableWidthFont
{
    private readonly ImmutableArray<FontGlyph> _glyphs;

    public VariableWidthFont(ImmutableArray<FontGlyph> glyphs)
    {
        for (var index = 0; index < glyphs.Length; index++)
        {
            // Requires glyph i to carry symbol i + 1, which lets Glyph use symbol - 1 as the
            // index. An empty array passes.
            if (glyphs[index].Symbol != index + 1)
                throw new ArgumentException(
                    $"Glyph {index} has symbol {glyphs[index].Symbol}; glyphs are in symbol order from 1.",
                    nameof(glyphs));
        }

        _glyphs = glyphs;
    }

    public ImmutableArray<FontGlyph> Glyphs => _glyphs;

    /// <summary>Glyph <paramref name="symbol"/> (1-based).</summary>
    public FontGlyph Glyph(byte symbol)
    {
        // Symbol 0 always throws. With 80 glyphs, symbol 80 reads index 79 and symbol 81 throws.
        if (symbol < 1 || symbol > _glyphs.Length)
            throw new ArgumentOutOfRangeException(nameof(symbol), symbol,
                "No glyph for this symbol.");
        return _glyphs[symbol - 1];
    }
}
