using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the sixteen colours of the Kilroy storm palette.
/// </summary>
public static class StormPaletteImporter
{
    /// <summary>ROM offset of <c>Kilroy_StormPalette</c>.</summary>
    public const uint PaletteAddress = 0x049038;

    /// <summary>
    /// Reads the sixteen colours.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static Palette Import(RomImage rom)
    {
        ArgumentNullException.ThrowIfNull(rom);

        var colors = ImmutableArray.CreateBuilder<MdColor>(16);

        // Unlike the spell and witch palettes, these colours are not masked. Colour i is at
        // 0x049038 + 2i, the last at 0x049056.
        for (int i = 0; i < 16; i++)
            colors.Add(new MdColor(rom.U16(PaletteAddress + (uint)(2 * i))));

        return new Palette(colors.MoveToImmutable());
    }
}
