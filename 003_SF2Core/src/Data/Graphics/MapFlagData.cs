using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>One map cell: its block index, passage and trigger.</summary>
public readonly record struct MapCellInfo(
    int Block, MapCellPassage Passage, MapCellTrigger Trigger)
{
    /// <summary>
    /// Ten bits, covering block values 0 to 1023.
    /// </summary>
    public const int BlockMask = 0x3FF;

    /// <summary>
    /// Only the two layer triggers give a layer; every other trigger, the bookshelf included, gives
    /// null.
    /// </summary>
    public int? Layer => Trigger switch
    {
        MapCellTrigger.Layer2 => 2,
        MapCellTrigger.Layer0 => 0,
        _ => null,
    };

    public bool Immersed => Trigger == MapCellTrigger.Bookshelf;

    /// <summary>
    /// Any trigger other than the two block copy triggers gives None.
    /// </summary>
    public MapBlockCopyKind BlockCopy => Trigger switch
    {
        MapCellTrigger.BlockCopyShow => MapBlockCopyKind.Show,
        MapCellTrigger.BlockCopyHide => MapBlockCopyKind.Hide,
        _ => MapBlockCopyKind.None,
    };

    public bool Obstructed => Passage == MapCellPassage.Blocked;
}

/// <summary>A block copy tied to a game flag.</summary>
public sealed record FlagBlockCopy(int Flag, MapArea Source, int DestX, int DestY);

/// <summary>A chest on the map: its position, game flag and item.</summary>
public sealed record ChestBlock(int X, int Y, int Flag, int Item);
