using System.IO;
using SF2.Core.Text;

namespace SF2.Import.Text;

/// <summary>
/// Decodes game text into tokens. Symbols 1-80 show their tile; 238-251 are fourteen fixed
/// controls; 252 and 253 take one parameter byte; 254 ends the string. Any other symbol is kept
/// as an unmapped symbol.
/// </summary>
public static class TextSymbols
{
    public const byte FirstControl = 0xEE;
    public const byte RosterName = 0xFC;
    public const byte Color = 0xFD;

    /// <summary>The fixed control for this symbol, or null for 252, 253, and the unmapped middle range.</summary>
    public static TextControl? ControlFor(byte symbol) => symbol switch
    {
        0xEE => TextControl.RegularTile,
        0xEF => TextControl.NewLine,
        0xF0 => TextControl.Delay2,
        0xF1 => TextControl.Number,
        0xF2 => TextControl.ContextName,
        0xF3 => TextControl.LeaderName,
        0xF4 => TextControl.ItemName,
        0xF5 => TextControl.SpellName,
        0xF6 => TextControl.ClassName,
        0xF7 => TextControl.Wait2,
        0xF8 => TextControl.Delay1,
        0xF9 => TextControl.Delay3,
        0xFA => TextControl.Wait1,
        0xFB => TextControl.Clear,
        _ => null,
    };

    /// <summary>
    /// Tokens up to the terminator. A parameter byte that is the terminator is an error.
    /// </summary>
    public static List<TextToken> ReadTokens(Func<byte> next)
    {
        var tokens = new List<TextToken>();
        while (true)
        {
            byte symbol = next();
            // The terminator is checked first and never becomes a token.
            if (symbol == 0xFE)
                return tokens;

            // Glyphs are 1 through 0x50; symbol 0 falls through to the unmapped case.
            if (symbol is >= 1 and < 0x51)
            {
                tokens.Add(new GlyphToken(symbol));
                continue;
            }
            if (ControlFor(symbol) is { } control)
            {
                tokens.Add(new ControlToken(control));
                continue;
            }
            if (symbol is RosterName or Color)
            {
                // The parameter is the next decoded symbol. A terminator here would end the string
                // silently, so it is rejected.
                byte parameter = next();
                if (parameter == 0xFE)
                    throw new InvalidDataException($"String ended after control symbol ${symbol:X2}, which takes a parameter.");
                tokens.Add(symbol == RosterName ? new RosterNameToken(parameter) : new ColorToken(parameter));
                continue;
            }
            // Symbols 0, 0x51-0xED and 0xFF are kept as unmapped tokens rather than rejected.
            tokens.Add(new UnmappedSymbolToken(symbol));
        }
    }
}
