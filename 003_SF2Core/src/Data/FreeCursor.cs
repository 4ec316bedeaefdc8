/*
 * Moves a search cursor one block at a time across an area, in EntityMotion units. Tick first
 * steps the motion and, only once the cursor rests, reads the held directions and sets a new
 * destination one block away at constant speed 64. Factors and flags stay zero, so there is no
 * acceleration and a block takes 384 / 64 = 6 ticks. Cell reports the destination, so it names the
 * target cell while moving. Place snaps position and destination together.
 */
using SF2.Core.Data.Graphics;

namespace SF2.Core.Data;

/// <summary>
/// The free search cursor: the entity motion law, bounded by the chart's own area.
/// </summary>
public sealed class FreeCursor
{
    public const int Speed = 64;

    private readonly int _width;
    private readonly int _height;

    private readonly EntityMotion _motion = new();

    public FreeCursor(int cellX, int cellY, int areaWidth, int areaHeight)
    {
        _width = areaWidth;
        _height = areaHeight;
        _motion.X = _motion.DestX = cellX * EntityMotion.Block;
        _motion.Y = _motion.DestY = cellY * EntityMotion.Block;
    }

    public (int X, int Y) Position => (_motion.X, _motion.Y);

    public (int X, int Y) Cell => (_motion.DestX / EntityMotion.Block, _motion.DestY / EntityMotion.Block);

    public bool IsMoving => _motion.IsMoving;

    /// <summary>One motion tick, and one block the way any direction is held.</summary>
    public void Tick(PadDirections seen)
    {
        _motion.Step();

        if (_motion.IsMoving)
        {
            return;
        }

        var dx = 0;
        var dy = 0;

        const int Block = EntityMotion.Block;
        const int Speed = FreeCursor.Speed;

        // Moves stay between block 1 and block size minus 2 on each axis: with a width of 10,
        // Right works while X is below 8 blocks and Left while X is above 1 block. Down overrides
        // Up, and Right overrides Left, when both are held.
        if (seen.HasFlag(PadDirections.Up) && _motion.Y > Block)
        {
            dy = -Block;
        }

        if (seen.HasFlag(PadDirections.Down) && _motion.Y < (_height - 2) * Block)
        {
            dy = Block;
        }

        if (seen.HasFlag(PadDirections.Left) && _motion.X > Block)
        {
            dx = -Block;
        }

        if (seen.HasFlag(PadDirections.Right) && _motion.X < (_width - 2) * Block)
        {
            dx = Block;
        }

        if (dx == 0 && dy == 0)
        {
            return;
        }

        _motion.VelocityX = dx == 0 ? 0 : Math.Sign(dx) * Speed;
        _motion.VelocityY = dy == 0 ? 0 : Math.Sign(dy) * Speed;
        _motion.TravelX = Math.Abs(dx);
        _motion.TravelY = Math.Abs(dy);
        _motion.DestX += dx;
        _motion.DestY += dy;
    }

    /// <summary>Snaps the cursor to a cell.</summary>
    public void Place(int cellX, int cellY)
    {
        _motion.X = _motion.DestX = cellX * EntityMotion.Block;
        _motion.Y = _motion.DestY = cellY * EntityMotion.Block;
        _motion.TravelX = _motion.TravelY = 0;
    }
}
