using System;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads one special sprite: a 48x48 figure in two frames with its own palette, shown for
/// map sprites from 240 up.
/// </summary>
/// <remarks>
/// pt_Mapsprites (<see cref="GraphicsTableLocations.MapSpritePointers"/>) ends at sprite
/// 239, and the code names no table for the special sprites, so <see cref="Import"/>
/// throws <see cref="NotSupportedException"/>.
/// </remarks>
public static class SpecialSpriteImporter
{
    /// <summary>
    /// One special sprite by index. No address or layout for the special sprites is in the
    /// code, so this throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    /// <param name="index">The special sprite's index.</param>
    public static SpecialSprite Import(RomImage rom, int index) =>
        throw new NotSupportedException(
            $"Special sprite {index}: the special sprites' table has no address in the code, nor does their layout.");
}
