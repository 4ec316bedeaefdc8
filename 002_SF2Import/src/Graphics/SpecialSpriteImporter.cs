using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads one special sprite: a 48x48 figure in two frames with its own palette, shown for
/// map sprites from 240 up.
/// </summary>
/// <remarks>
/// pt_Mapsprites (<see cref="GraphicsTableLocations.MapSpritePointers"/>) ends at sprite
/// 239, and the code names no table for the special sprites, so <see cref="Import"/>
/// returns a blank sprite instead of reading the ROM.
/// </remarks>
public static class SpecialSpriteImporter
{
    /// <summary>
    /// One special sprite by index. No address or layout for the special sprites is in the
    /// code, so both frames are blank squares of <see cref="SpecialSprite.Size"/> pixels, the
    /// figure the battlefield draws in the sprite's place, and the palette is black.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="index">The special sprite's index.</param>
    public static SpecialSprite Import(RomImage rom, int index)
    {
        var blank = new IndexedImage(SpecialSprite.Size, SpecialSprite.Size,
            [.. new byte[SpecialSprite.Size * SpecialSprite.Size]]);
        return new SpecialSprite(index, Palette.FromBigEndianBytes(new byte[Palette.ByteLength]), blank, blank);
    }
}
