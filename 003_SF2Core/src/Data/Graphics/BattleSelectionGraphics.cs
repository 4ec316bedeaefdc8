using System;
using System.Collections.Immutable;
using System.Linq;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Compose the Menu diamonds and spell-level indicators (kBattleSelectionGfx).
/// </summary>
public sealed record BattleSelectionGraphics(ImmutableArray<MapTile> MagicLayout, ImmutableArray<MapTile> ItemLayout,
    ImmutableArray<ImmutableArray<MapTile>> SpellLevelIndicators, ImmutableArray<IndexedImage> SideBorders,
    TileSet TextHighlightTiles, ImmutableArray<TileSet> ItemActionTiles, ImmutableArray<string> ItemActionNames)
{
    /// <summary>
    /// The indicator row for <paramref name="shown"/> of the spell's
    /// <paramref name="maxLevel"/> levels (0..3).
    /// </summary>
    public ImmutableArray<MapTile> SpellLevelIndicator(int maxLevel, int shown)
    {
        // Indicators are stored four per maxLevel, so the array needs 16 rows. For example,
        // maxLevel 2 with 1 shown reads row 9.
        if (maxLevel is < 0 or > 3 || shown < 0 || shown > maxLevel)
            throw new ArgumentOutOfRangeException(nameof(shown));
        return SpellLevelIndicators[maxLevel * 4 + shown];
    }

    public const int Width = 18;
    public const int Height = 6;
    public const int MenuFirstTile = 0x5C0;
    public const int HighlightFirstTile = 0x5E0;
    /// <summary>
    /// Up fills tiles 0–5, left 6–13, down 14–19 and right 20–27, so 6+8+6+8 = 28 tiles, as the *At
    /// offsets lay out.
    /// </summary>
    public const int MenuTileCount = 7 + 7 + 7 + 7;

    public const int UpAt = 0;
    public const int LeftAt = 6;
    public const int DownAt = 14;
    public const int RightAt = 20;

    public const int NameX = 9;
    public const int NameY = 2;
    public const int LevelX = 9;
    public const int LevelY = 3;
    public const int MpCostX = 12;
    public const int MpCostY = 4;
    public const int EquippedY = 4;
    public const int NothingY = 3;

    /// <summary>
    /// Expand the four arrow icons (the magic set or the item set) into the
    /// battle menu tile ramp.
    /// </summary>
    public TileSet ComposeMenuTiles(IndexedImage up, IndexedImage left, IndexedImage right, IndexedImage down)
    {
        byte[] pixels = new byte[MenuTileCount * TileSet.PixelsPerTile];
        PutIcon(pixels, UpAt, up);
        PutSide(pixels, LeftAt, left, SideBorders[0], SideBorders[1]);
        PutIcon(pixels, DownAt, down);
        PutSide(pixels, RightAt, right, SideBorders[2], SideBorders[3]);
        return new TileSet(pixels.ToArray().ToImmutableArray());
    }

    // Side diamond: the icon between its top and bottom border strips.
    private static void PutSide(byte[] pixels, int firstTile, IndexedImage icon, IndexedImage top, IndexedImage bottom)
    {
        // The side image is 16×32: rows 0–3 are the top strip (64 bytes), rows 4–27 the 16×24
        // icon, and rows 28–31 the bottom strip from byte 448.
        byte[] side = new byte[512];
        top.Pixels.CopyTo(side);
        icon.Pixels.CopyTo(side.AsSpan(64));
        bottom.Pixels.CopyTo(side.AsSpan(448));
        PutIcon(pixels, firstTile, new IndexedImage(16, 32, side.ToArray().ToImmutableArray()));
    }

    // A 16×(8a) sprite becomes a pair of 8×8s per eight rows, pasted as
    // consecutive tiles (kLoadMenuDiamondGfx).
    private static void PutIcon(byte[] pixels, int firstTile, IndexedImage image)
    {
        // Even squares take columns 0–7 and odd ones 8–15, and each pair is one eight-row band.
        // Square 3 reads rows 8–15, columns 8–15. The image must be 16 wide.
        for (int square = 0; square < 2 * (image.Height / 8); square++)
            for (int row = 0; row < 8; row++)
                for (int column = 0; column < 8; column++)
                    pixels[(firstTile + square) * TileSet.PixelsPerTile + row * TileSet.TileSize + column]
                        = image.Pixels[(square / 2 * 8 + row) * 16 + square % 2 * 8 + column];
    }
}
