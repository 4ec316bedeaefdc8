using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// One map's palette, graphics, blocks and layout.
/// Building this performs no pixel work - tilesets, blocks and the layout
/// are held as references.
/// </summary>
public sealed record MapGraphics(
    int Map,
    Palette Palette,
    ImmutableArray<TileSet> Tilesets,
    MapBlockSet Blocks,
    MapLayout BaseLayout,
    ImmutableArray<FlagBlockCopy> FlagBlockCopies,
    ImmutableArray<ChestBlock> ChestBlocks,
    MapTileAnimation? Animation = null)
{
    /// <summary>The number of tileset slots a map has, TilesPerSlot tiles each.</summary>
    public const int TilesetSlots = 5;

    /// <summary>Tile indices start here; LocateTile gives null for any index below it.</summary>
    public const int FirstTileIndex = 256;

    /// <summary>
    /// Tile 256 is slot 0, position 0; 400 is slot 1, position 16; 896 (256 + 5 * 128) is the first
    /// index past the last slot.
    /// </summary>
    public const int TilesPerSlot = 128;

    /// <summary>The layout cell a chest is given once its flag is set.</summary>
    public static readonly MapLayoutCell OpenChestCell = new(2, 0xD800);

    /// <param name="battleArea">
    /// An area of the layout to copy to its top-left corner, if any.
    /// </param>
    public MapLayout ResolveLayout(Func<int, bool> isFlagSet, MapArea? battleArea = null)
    {
        // Each edit returns a new layout, so BaseLayout is never changed and the same map can be
        // resolved again with other flags.
        var layout = BaseLayout;

        // Flag copies run first and in list order, so a later copy reads the cells an earlier one
        // wrote. Chests come after, so no block copy covers an opened chest. The battle area goes
        // last and sees both.
        foreach (var copy in FlagBlockCopies)
        {
            if (isFlagSet(copy.Flag))
                layout = layout.CopyBlocks(copy.Source, copy.DestX, copy.DestY);
        }

        foreach (var chest in ChestBlocks)
        {
            if (isFlagSet(chest.Flag))
                layout = layout.With(chest.X, chest.Y, OpenChestCell);
        }

        if (battleArea is { } area)
            layout = layout.CopyBlocks(area, 0, 0);

        return layout;
    }

    /// <summary>
    /// Where a tile lives after the tilesets have been concatenated, in
    /// slot order. Null for an index that points into no slot.
    /// </summary>
    public static (int Slot, int InSlot)? LocateTile(int tileIndex)
    {
        int slot = tileIndex - FirstTileIndex;
        // Checking the offset range first keeps negative indices out of the division.
        return slot is < 0 or >= TilesetSlots * TilesPerSlot ? null : (slot / TilesPerSlot, slot % TilesPerSlot);
    }
}
