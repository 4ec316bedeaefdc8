using System;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the boot logo: its tiles, its palette and palette cycle, and the sprite frames of
/// its animation.
/// </summary>
/// <remarks>
/// The code names no address for any part of the logo, so <see cref="Import"/> throws
/// <see cref="NotSupportedException"/>.
/// </remarks>
public static class SegaLogoImporter
{
    /// <summary>
    /// The logo's graphics. No address for them is in the code, so this throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static SegaLogoGraphics Import(RomImage rom) =>
        throw new NotSupportedException(
            "The logo's tiles, palettes and sprite table have no address in the code.");
}
