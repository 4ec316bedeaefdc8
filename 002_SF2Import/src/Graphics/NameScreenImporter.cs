using System;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the set-name screen: the alphabet window, the entry window and the highlight tiles
/// (<c>tiles_AlphabetHighlight</c>).
/// </summary>
/// <remarks>
/// The highlight tiles are the block at <see cref="BattlefieldScreensImporter.HighlightTiles"/>:
/// 12 tiles, the 4x2 wide highlight in tiles 0-7 and the 2x2 box in tiles 8-11. The code
/// names no address for the two window layouts, so <see cref="Import"/> throws
/// <see cref="NotSupportedException"/>.
/// </remarks>
public static class NameScreenImporter
{
    /// <summary>
    /// The name screen's graphics. The window layouts have no address in the code, so this
    /// throws.
    /// </summary>
    /// <param name="rom">The ROM image.</param>
    public static NameScreenGraphics Import(RomImage rom) =>
        throw new NotSupportedException(
            "The name screen's alphabet and entry window layouts have no address in the code.");
}
