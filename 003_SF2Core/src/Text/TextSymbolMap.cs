namespace SF2.Core.Text;

/// <summary>
/// The glyph-symbol alphabet: a byte-value → symbol-id array, exposed as a per-build
/// table exactly as the glyph font is.
/// </summary>
public sealed class TextSymbolMap
{
    /// <summary>Glyphs 1..80.</summary>
    public const int GlyphCount = 80;

    private readonly byte[] _asciiToSymbol;
    private readonly char?[] _symbolToChar;

    /// <summary>
    /// One entry per byte value. For every symbol reachable from a printable ASCII
    /// byte, <see cref="DisplayChar"/> recovers the first such byte's character.
    /// </summary>
    public TextSymbolMap(ReadOnlySpan<byte> asciiToSymbol)
    {
        if (asciiToSymbol.Length != 256)
            throw new ArgumentException("The map has one entry per byte value.", nameof(asciiToSymbol));

        _asciiToSymbol = asciiToSymbol.ToArray();
        // Sized to every byte value, so any symbol read from the map indexes this table without a
        // bounds check.
        _symbolToChar = new char?[256];
        for (var area = (byte)0x20; area < 0x7F; area++)
        {
            var symbol = _asciiToSymbol[area];
            // The first printable byte wins. If 0x41 and 0x61 both map to symbol 5, DisplayChar(5)
            // returns 'A'.
            _symbolToChar[symbol] ??= (char)area;
        }
    }

    /// <summary>The glyph a literal byte becomes.</summary>
    public byte SymbolFor(byte ascii) => _asciiToSymbol[ascii];

    /// <summary>The raw byte-value → symbol-id array.</summary>
    public ReadOnlySpan<byte> AsciiToSymbol => _asciiToSymbol;

    /// <summary>The printable character a symbol spells in transcripts, or <c>null</c> when none.</summary>
    public char? DisplayChar(byte symbol) => _symbolToChar[symbol];
}
