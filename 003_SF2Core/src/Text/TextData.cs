using System.Collections.Immutable;

namespace SF2.Core.Text;

/// <summary>
/// A decoded text block: parallel string table, symbol map, and glyph font.
/// </summary>
public sealed record TextData(ImmutableArray<GameString> Strings, TextSymbolMap SymbolMap,
    VariableWidthFont Font)
{
    /// <summary>A string by its per-call-site index.</summary>
    public GameString String(int index) =>
        index >= 0 && index < Strings.Length
            ? Strings[index]
            : throw new ArgumentOutOfRangeException(nameof(index), index, "No such string.");
}
