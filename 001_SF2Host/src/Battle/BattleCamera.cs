using System;

namespace SF2.Host.Battle;

/// <summary>
/// The battle camera: a scrolling viewport onto the battle map, and the shared source of camera state.
/// All positions are in sixteenths of a pixel. The camera glides toward its destination at a per-axis speed,
/// follows a unit a block at a time when it nears the screen's edges, and clamps its destinations to the map.
/// </summary>
public sealed class BattleCamera
{
    public const int Block = 384;       // 24px per engine cell -> 384 units per block

    /// <summary>
    /// On a 20-cell-wide map, _endX is 19 * 384 = 7296, so the right clamp puts the view at 7296 -
    /// 3840 = 3456.
    /// </summary>
    private const int EndMarginX = 240 << 4, EndMarginY = 216 << 4;
    /// <summary>
    /// A unit between X + 1536 and X + 2304 (96 to 144 px into the view) causes no follow step.
    /// </summary>
    private const int WindowNear = 96 << 4, WindowFar = 144 << 4;
    private const int CentreOffset = 120 << 4;
    private const int BottomReach = 96 << 4;

    private readonly int _endX, _endY;                          // the last block the renderer can reach
    private int _followFrames;

    public BattleCamera(int cellsX, int cellsY, int cellX, int cellY) : this(cellsX, cellsY)
    {
        (DestX, DestY) = Destination(cellX, cellY);
        X = DestX;
        Y = DestY;
    }

    private BattleCamera(int cellsX, int cellsY)
    {
        _endX = (cellsX - 1) * Block;
        _endY = (cellsY - 1) * Block;
        SpeedX = SpeedY = 24;   // cam_speedx = cam_speedy = 0x18
    }

    /// <summary>
    /// A camera already sitting at the view's own units, with nothing left to glide.
    /// </summary>
    public static BattleCamera AtView(int cellsX, int cellsY, int viewX, int viewY) =>
        new(cellsX, cellsY) { X = viewX, Y = viewY, DestX = viewX, DestY = viewY };

    /// <summary>
    /// Resumes a saved glide: the saved destination, speed and follow count.
    /// </summary>
    public void ResumeScroll(int destX, int destY, int speed, int followFrames)
    {
        // X and Y are left as they are, so the glide continues from the current view.
        DestX = destX; DestY = destY; SpeedX = SpeedY = speed; _followFrames = followFrames;
    }

    // The current scroll and its destination, in sixteenths of a pixel.
    public int X { get; private set; }
    public int Y { get; private set; }
    public int DestX { get; private set; }
    public int DestY { get; private set; }

    /// <summary>
    /// cam_speedx/speedy: the per-frame step the glide moves toward the destination, in the same units.
    /// </summary>
    public int SpeedX { get; private set; }
    public int SpeedY { get; private set; }

    /// <summary>
    /// The scene's own glide step, in the same units as every other camera value here, when the beat
    /// names one; zero leaves the camera's own speed.
    /// </summary>
    public int SpeedOverride { get; set; }

    /// <summary>
    /// Sets the destination to a whole block.
    /// </summary>
    public void ScrollTo(int blockX, int blockY)
    {
        ScrollToUnits(blockX * Block, blockY * Block);
    }

    /// <summary>
    /// Sets the destination in units rather than whole blocks.
    /// </summary>
    public void ScrollToUnits(int x, int y)
    {
        DestX = x;
        DestY = y;
    }

    /// <summary>The current scroll in whole pixels; the draw nodes take this.</summary>
    public (int X, int Y) Pixel => (X >> 4, Y >> 4);

    public void JumpTo(int cellX, int cellY)
    {
        (X, Y) = Destination(cellX, cellY);
        (DestX, DestY) = (X, Y);
        // Reset so the follow speed starts again from 24.
        _followFrames = 0;
    }

    public bool IsScrolling => X != DestX || Y != DestY;

    /// <summary>
    /// Glides to centre on a cell, each axis at a speed set by how far the focus travelled from the other cell.
    /// </summary>
    public void FocusCell(int cellX, int cellY, int fromCellX, int fromCellY)
    {
        SpeedX = TravelSpeed(System.Math.Abs(cellX - fromCellX) * Block);
        SpeedY = TravelSpeed(System.Math.Abs(cellY - fromCellY) * Block);
        (DestX, DestY) = Destination(cellX, cellY);
    }

    /// <summary>
    /// Speed is 16 plus one per 128 units of travel, clamped to 80–112. For 5 cells, 1920 &gt;&gt;
    /// 7 = 15 and +16 gives 31, which clamps to 80. Only travel past 21 cells goes above 80, and 32
    /// cells reaches 112.
    /// </summary>
    private static int TravelSpeed(int travel) => Math.Clamp((travel >> 7) + 16, 80, 112);

    private (int X, int Y) Destination(int cellX, int cellY)
    {
        int x = cellX * Block, y = cellY * Block;
        // The right and bottom clamps run after the zero clamps. On a map smaller than the
        // margins, they win.
        int lo = x - CentreOffset, hi = y - CentreOffset;
        // A target near the screen's left rests at 0.
        if (lo < 0) lo = 0;
        // A target near the right clamps to the last reachable view.
        if (x + CentreOffset > _endX) lo = _endX - EndMarginX;
        if (hi < 0) hi = 0;
        if (y + BottomReach > _endY) hi = _endY - EndMarginY;
        return (lo, hi);
    }

    /// <summary>
    /// Called once per engine frame. When there is no unit or the camera is at rest, it follows the unit a block
    /// at a time once it comes near an edge and picks the glide speed; then it steps toward its destination.
    /// </summary>
    public void Update((int X, int Y)? entity, bool cursor, bool rangeShown)
    {
        // A glide already under way keeps its destination and speed. Following and the speed
        // choice wait until it ends.
        if (entity == null || !IsScrolling)
        {
            if (entity != null)
            {
                var (ex, ey) = entity.Value;
                // Glide one block toward the unit once it comes near either edge, within the limits above.
                int tx = X, ty = Y;
                bool following = false;
                // Left and up stop at 0. Right and down stop at the same limit that Destination
                // clamps to.
                if (ex < X + WindowNear) { if (X > 0) { tx -= Block; following = true; } }
                else if (ex > X + WindowFar && X < _endX - EndMarginX) { tx += Block; following = true; }
                if (ey < Y + WindowNear) { if (Y > 0) { ty -= Block; following = true; } }
                else if (ey > Y + WindowFar && Y < _endY - EndMarginY) { ty += Block; following = true; }
                // _followFrames counts consecutive frames that started a step. A frame with the
                // unit inside the window resets it.
                if (following) { DestX = tx; DestY = ty; _followFrames++; }
                else _followFrames = 0;
            }
            // Later assignments win: range display over cursor, and cursor over follow speed.
            int speed = _followFrames > 6 ? 32 : 24;
            if (cursor) speed = 64;
            if (rangeShown) speed = 32;
            SpeedX = SpeedY = speed;
        }
        // Applied after the choice above and during a glide too, so a nonzero override beats every
        // other speed.
        if (SpeedOverride != 0)
            SpeedX = SpeedY = SpeedOverride;
        X = Approach(X, DestX, SpeedX);
        Y = Approach(Y, DestY, SpeedY);
    }

    /// <summary>
    /// Never passes dest, and stays put when at equals dest.
    /// </summary>
    private static int Approach(int at, int dest, int speed) =>
        at < dest ? Math.Min(at + speed, dest) : Math.Max(at - speed, dest);
}
