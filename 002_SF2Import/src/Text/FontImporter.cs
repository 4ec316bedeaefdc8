/*
 * Reads the 80 glyphs of the variable-width font, after checking that the stored font pointer
 * holds the expected address. Each 32-byte entry is a width word followed by 15 row words.
 */
using System.Collections.Immutable;
using SF2.Core.Text;

namespace SF2.Import.Text;

/// <summary>
/// Reads the variable-width font table.
/// </summary>
public static class FontImporter
{
    public static VariableWidthFont Import(RomImage rom)
    {
        uint table = rom.U32(0x2800C);
        // Any other pointer value throws an InvalidDataException rather than reading glyphs
        // elsewhere.
        if (table != 0x29002u)
        {
            throw new InvalidDataException(
                $"p_font_VariableWidth holds ${table:X}, expected ${0x29002u:X}.");
        }

        ImmutableArray<FontGlyph>.Builder glyphs = ImmutableArray.CreateBuilder<FontGlyph>(80);
        for (int symbol = 0; symbol < 80; symbol++)
        {
            // Symbol 2, for example, starts at 0x29002 + 64 = 0x29042.
            uint entry = table + (uint)(symbol * 32);
            // Only the low four bits count, so widths range from 0 to 15.
            int width = rom.U16(entry) & 0xF;

            ImmutableArray<ushort>.Builder rows = ImmutableArray.CreateBuilder<ushort>(15);
            for (int row = 0; row < 15; row++)
            {
                uint d0 = rom.U16(entry + 2u + (uint)(row * 2));
                // Dropping the low nibble leaves 12 pixel bits per row.
                rows.Add((ushort)(d0 >> 4));
            }

            // Glyph codes are symbol + 1, so symbol 0 becomes code 1.
            glyphs.Add(new FontGlyph((byte)(symbol + 1), width, rows.ToImmutable()));
        }

        return new VariableWidthFont(glyphs.ToImmutable());
    }
}
