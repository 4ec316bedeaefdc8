using System;
using System.Globalization;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

/// <summary>RomText: the widget text writer.</summary>
/// <remarks>
/// Control codes in the text: $0B = newline, $0D = newline plus indent,
/// '\' (92) toggles the orange glyph set.
/// </remarks>
public static class RomText
{
  const char NewLine    = '\x0B';
  const char MoveDown   = '\r';
  const char ToggleFont = '\\';

  /// <summary>Write a ROM-text string; returns the x cursor after the text.</summary>
  public static int Write(this TileWindow win, int x, int y, string text,
      bool orange = false, int maxChars = int.MaxValue)
  {
    var x0 = x; var y0 = y; var written = 0;
    foreach (var c in text)
    {
      // Control codes and the '\' toggle also count against maxChars, so "\Equipped" uses nine of
      // ten.
      if (written++ >= maxChars) break;
      switch (c)
      {
        // The indent is kept: each further $0D starts one column right of the line before it.
        case MoveDown:   y0++; x0++; x = x0; y = y0; continue;   // $0D: newline + indent
        case NewLine:    y0++; x = x0; y = y0; continue;         // $0B: newline
        case ToggleFont: orange = !orange; continue;             // '\'
      }
      win.Put(x++, y, Tile((byte)c, orange));
    }
    return x;
  }

  /// <summary>RomPrtNr2: right-aligned decimal of at most <paramref name="digits"/> digits.</summary>
  public static int WriteNumber(this TileWindow win, int x, int y, long value, int digits)
  {
    var text = value.ToString("D10", CultureInfo.InvariantCulture).TrimStart('0');
    // Zero trims to nothing and must still print one digit.
    if (text.Length == 0) text = "0";
    text = text.PadLeft(10);                      // ten blanks, then our digits
    // Only the last digits characters are kept, so 42 with six digits gives "    42" and 1234567
    // gives "234567"; digits above ten throws.
    return win.Write(x, y, text[^digits..]);
  }

  /// <summary>StatPrt1: a two-digit stat, or "??" for anything $64 or above.</summary>
  public static int WriteStat(this TileWindow win, int x, int y, int value, int digits = 2)
    => value < 100 ? win.WriteNumber(x, y, value, digits) : win.Write(x, y, "??");

  /// <summary>
  /// The font's tile for a text byte, in the plain or the orange glyph set.
  /// </summary>
  public static int Tile(byte c, bool orange)
  {
    var index = c;
    // Bytes from 128 move down by 64, then anything from 96 up moves up by 32: 97 becomes 129, 160
    // becomes 128.
    if (index >= 128) index -= 64;
    if (index >= 96)  index += 32;
    if (!orange) return index;
    if (index < 48)                            // space ! " # $ % & ' ( ) * + , - . /
      return index < 32 || index - 32 >= OrangeSymbols.Length
        ? index : OrangeSymbols[index - 32];
    if (index < 128) return index + 130;
    index -= 26;
    return index > 112 ? index : index - 1;
  }

  // The orange tiles for the symbols from space to '/'.
  static readonly int[] OrangeSymbols =
    [32, 155, 156, 157, 158, 159, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175];
}
