using System.Buffers.Binary;
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Shop inventory scene.
///
/// <para>A 27x6 inventory layout map, a blank price tag, 20-byte price
/// digit patterns and the tiles used to highlight the selected cell.</para>
/// </summary>
public sealed record ShopScreenGraphics(
    ImmutableArray<MapTile> InventoryLayout,
    TileSet PriceTagBlank,
    ImmutableArray<byte> PriceTagDigits,
    TileSet HighlightTiles)
{
    public const int Width = 27;
    public const int Height = 6;
    public const int ItemsPerPage = 6;
    public const int PriceTagDigitBytes = 20;
    public const int PriceTagBlankBytes = 128;
    /// <summary>
    /// This is a byte address: tile 46 times 32 bytes per tile, which is 1472.
    /// </summary>
    public const int FirstCellTile = 46 * 32;
    /// <summary>
    /// 320 bytes is ten 32-byte tiles per cell.
    /// </summary>
    public const int CellBytes = 320;
}
