using System.Collections.Immutable;
using System.IO;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

/// <summary>
/// Reads the 16x24 icons and their highlighted companions (<c>p_Icons</c> at ROM
/// <c>$1D8000</c>, the highlight mask at <c>$01098A</c>) and the status effect overlays
/// drawn from the base tiles.
/// </summary>
public static class IconImporter
{
    /// <summary>The pointer to the icon table.</summary>
    public const uint PointerToIcons = 0x1D8000;

    /// <summary>The icon table: 163 icons of 192 bytes.</summary>
    public const uint IconTableStart = 0x1D8004;
    /// <summary>
    /// $1DFA44 - $1D8004 = 31296 bytes, which is 163 icons of 192.
    /// </summary>
    public const uint IconTableEnd = 0x1DFA44;

    /// <summary>The mask ANDed into every icon to give its highlighted version.</summary>
    public const uint HighlightMask = 0x01098A;
    public const int HighlightMaskBytes = 192;
    /// <summary>
    /// Six 4bpp tiles of 32 bytes, two across and three down.
    /// </summary>
    public const int IconBytes = 192;

    public static IconGraphics Import(RomImage rom) =>
        Import(rom, BattleUiImporter.Import(rom).BaseTiles);

    public static IconGraphics Import(RomImage rom, TileSet baseTiles)
    {
        var pointer = rom.U32(PointerToIcons);
        if (pointer != IconTableStart)
        {
            throw new InvalidDataException(
                $"p_Icons is ${pointer:X}, expected ${IconTableStart:X} (the icon table).");
        }

        const int ExpectedIcons = 163;
        var iconCount = (int)((IconTableEnd - IconTableStart) / IconBytes);
        if (iconCount != ExpectedIcons)
        {
            throw new InvalidDataException(
                $"The icon table is {IconTableEnd - IconTableStart} bytes, expected {ExpectedIcons} icons of {IconBytes}.");
        }

        var mask = rom.Slice(HighlightMask, HighlightMaskBytes);
        if (mask.Length != HighlightMaskBytes)
        {
            throw new InvalidDataException(
                $"The icon highlight mask is {mask.Length} bytes, expected {HighlightMaskBytes}.");
        }

        var icons = ImmutableArray.CreateBuilder<IndexedImage>(iconCount);
        var highlighted = ImmutableArray.CreateBuilder<IndexedImage>(iconCount);
        var masked = new byte[IconBytes];
        for (var i = 0; i < iconCount; i++)
        {
            var deflated = rom.Slice(pointer + (uint)(i * IconBytes), IconBytes);
            icons.Add(Assemble(TileSet.FromPacked4Bpp(deflated)));
            for (var b = 0; b < IconBytes; b++)
            {
                // Each byte holds two pixels, so one AND masks both. The same mask offset applies
                // to every icon.
                masked[b] = (byte)(deflated[b] & mask[b]);
            }

            highlighted.Add(Assemble(TileSet.FromPacked4Bpp(masked)));
        }

        var overlays = ImmutableArray.CreateBuilder<StatusEffectIcon>(StatusTiles.Length);
        // The index is cast to StatusEffectKind, so StatusTiles must stay in that enum's order.
        for (var id = 0; id < StatusTiles.Length; id++)
        {
            var (top, bottom) = StatusTiles[id];
            var pixels = new byte[16 * 8];
            for (var row = 0; row < 8; row++)
            {
                for (var col = 0; col < 8; col++)
                {
                    // Overlays are one tile high: the first tile fills columns 0-7 and the second
                    // fills columns 8-15.
                    pixels[row * 16 + col] = baseTiles.Tile(top)[row * 8 + col];
                    pixels[row * 16 + 8 + col] = baseTiles.Tile(bottom)[row * 8 + col];
                }
            }

            overlays.Add(new((StatusEffectKind)id, new(16, 8, [.. pixels])));
        }

        return new(icons.MoveToImmutable(), highlighted.MoveToImmutable(),
            overlays.MoveToImmutable());
    }

    /// <summary>
    /// The two base tiles of each status effect overlay, in status effect order; the
    /// first is drawn on the left, the second on the right.
    /// </summary>
    public static readonly (int Top, int Bottom)[] StatusTiles =
    [
        (236, 237), (232, 233), (226, 227), (228, 229), (234, 235), (230, 231),
        (161, 162), (163, 164), (221, 223),
    ];

    private static IndexedImage Assemble(TileSet tiles)
    {
        var pixels = new byte[16 * 24];
        for (var t = 0; t < 6; t++)
        {
            var tilePixels = tiles.Tile(t);
            for (var row = 0; row < 8; row++)
            {
                for (var col = 0; col < 8; col++)
                {
                    // Tile t goes to column t % 2 and row band t / 2: tile 3 lands at x 8-15, y
                    // 8-15.
                    pixels[((t / 2) * 8 + row) * 16 + (t % 2) * 8 + col] = tilePixels[row * 8 + col];
                }
            }
        }

        return new IndexedImage(16, 24, [.. pixels]);
    }
}
