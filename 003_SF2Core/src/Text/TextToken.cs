namespace SF2.Core.Text;

/// <summary>One decoded element of a game string, as a transcript spells it.</summary>
public abstract record TextToken;

/// <summary>One glyph, by its symbol.</summary>
public sealed record GlyphToken(byte Symbol) : TextToken;

/// <summary>A symbol that has no transcript spelling.</summary>
public sealed record UnmappedSymbolToken(byte Symbol) : TextToken;

/// <summary>The one-byte control-code family.</summary>
public sealed record ControlToken(TextControl Control) : TextToken;

/// <summary>A roster entry by index.</summary>
public sealed record RosterNameToken(byte Index) : TextToken;

/// <summary>A color-change escape.</summary>
public sealed record ColorToken(byte Value) : TextToken;

/// <summary>
/// Turns decoded tokens into brace notation. A token with no spelling throws rather than being
/// skipped, so a rendered transcript never silently loses text.
/// </summary>
public static class TextTranscript
{
    /// <summary>Each control's tag is unique, so the notation is unambiguous.</summary>
    public static string Tag(TextControl control) => control switch
    {
        TextControl.RegularTile => "DICT",
        TextControl.NewLine => "N",
        TextControl.Delay2 => "D2",
        TextControl.Number => "#",
        TextControl.ContextName => "NAME",
        TextControl.LeaderName => "LEADER",
        TextControl.ItemName => "ITEM",
        TextControl.SpellName => "SPELL",
        TextControl.ClassName => "CLASS",
        TextControl.Wait2 => "W2",
        TextControl.Delay1 => "D1",
        TextControl.Delay3 => "D3",
        TextControl.Wait1 => "W1",
        TextControl.Clear => "CLEAR",
        _ => throw new NotSupportedException($"No transcript tag for control {control}."),
    };

    /// <summary>
    /// The transcript notation of a string: a glyph spells its printable character,
    /// <c>{TAG}</c> per control, <c>{NAME;n}</c> per roster name, <c>{COLOR;n}</c> per color change.
    /// </summary>
    public static string Render(GameString text, TextSymbolMap map)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var token in text.Tokens)
            switch (token)
            {
                case GlyphToken { Symbol: var symbol }:
                    // DisplayChar is null for a symbol that no printable byte maps to. Such a
                    // glyph cannot be written back as a character, so it throws.
                    builder.Append(map.DisplayChar(symbol) ??
                                   throw new NotSupportedException(
                                       $"Glyph symbol {symbol} has no printable ASCII spelling in the transcript notation."));
                    break;
                case ControlToken { Control: var control }:
                    builder.Append('{').Append(Tag(control)).Append('}');
                    break;
                case RosterNameToken { Index: var index }:
                    // The index is written in decimal, so roster entry 3 renders as {NAME;3}.
                    builder.Append("{NAME;").Append(index).Append('}');
                    break;
                case ColorToken { Value: var value }:
                    builder.Append("{COLOR;").Append(value).Append('}');
                    break;
                case UnmappedSymbolToken { Symbol: var symbol }:
                    throw new NotSupportedException($"Symbol {symbol} has no transcript spelling.");
                default:
                    // Reached only by a TextToken subtype this switch does not list, so a new
                    // token type must get a case here.
                    throw new NotSupportedException("Unknown token type " + token.GetType().Name + ".");
            }

        return builder.ToString();
    }
}
