using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads one character portrait: its 8x8-tile sheet, its palette and the eye and mouth
/// swaps that animate it.
/// </summary>
/// <remarks>
/// The code names neither the portrait table's address nor the layout of a portrait
/// entry, so <see cref="Import"/> returns a blank portrait instead of reading the ROM.
/// </remarks>
public static class PortraitImporter
{
    /// <summary>
    /// One portrait by index. No address or entry layout for the portraits is in the code, so
    /// this is a blank sheet of <see cref="PortraitGraphics.TileCount"/> tiles, the sheet that
    /// <see cref="PortraitGraphics.Render"/> draws the portrait windows from, with a palette of
    /// black and no eye or mouth swaps.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="index">The portrait's index.</param>
    public static PortraitGraphics Import(RomImage rom, int index) => new(
        index,
        TileSet.FromPacked4Bpp(new byte[PortraitGraphics.TileCount * TileSet.PackedBytesPerTile]),
        Palette.FromBigEndianBytes(new byte[Palette.ByteLength]),
        [],
        []);
}
