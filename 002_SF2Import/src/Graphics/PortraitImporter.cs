using System;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads one character portrait: its 8x8-tile sheet, its palette and the eye and mouth
/// swaps that animate it.
/// </summary>
/// <remarks>
/// The code names neither the portrait table's address nor the layout of a portrait
/// entry, so <see cref="Import"/> throws <see cref="NotSupportedException"/>.
/// </remarks>
public static class PortraitImporter
{
    /// <summary>
    /// One portrait by index. No address or entry layout for the portraits is in the code, so
    /// this throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="index">The portrait's index.</param>
    public static PortraitGraphics Import(RomImage rom, int index) =>
        throw new NotSupportedException(
            $"Portrait {index}: the portrait table has no address in the code, nor does its entry layout.");
}
