using Godot;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Graphics;

namespace SF2.Host.Battle;

/// <summary>A combatant's map sprite: where it stands or walks, its facing, its animation and its blink.</summary>
/// <remarks>
/// Positions are kept in entity units, 384 to a 24-pixel cell. A walk runs the console's move string
/// (<see cref="MoveStringWalk"/>) along neighbouring cells; a steered step is a walk of one cell.
/// Facings are 0 right, 1 up, 2 left and 3 down.
/// </remarks>
public sealed class UnitSprite
{
    /// <summary>One cell in entity units.</summary>
    const int Block = EntityMotion.Block;

    /// <summary>Entity units in one pixel.</summary>
    const int UnitsPerPixel = 16;

    /// <summary>The animation counter runs 0 to 30 and starts over.</summary>
    const int AnimationMax = 30;

    /// <summary>The counter value from which the second frame shows.</summary>
    const int SecondFrameAt = 15;

    int _x;
    int _y;
    (int X, int Y) _cell;
    MoveStringWalk? _walk;
    (int X, int Y) _stepDestination;

    /// <summary>
    /// A sprite for <paramref name="combatant"/> drawn by <paramref name="node"/>, standing on
    /// (<paramref name="cellX"/>, <paramref name="cellY"/>), its animation counter starting at
    /// <paramref name="animation"/>.
    /// </summary>
    public UnitSprite(int combatant, Sprite2D node, int cellX, int cellY, int animation, int entityIndex, int moveType)
    {
        Combatant = combatant;
        Node = node;
        EntityIndex = entityIndex;
        AnimCounter = animation;
        Place(cellX, cellY);
    }

    /// <summary>The combatant the sprite shows.</summary>
    public int Combatant { get; }

    /// <summary>The node that draws it.</summary>
    public Sprite2D Node { get; }

    /// <summary>Its place among the battle's entities, in the order the sprites were made.</summary>
    public int EntityIndex { get; }

    /// <summary>The facing it is drawn in.</summary>
    public int Facing { get; set; } = 3;

    /// <summary>Whether it flickers, as the acting unit does while it chooses.</summary>
    public bool Blinking { get; set; }

    /// <summary>The script the next walk starts with: standing until a walk has run, walking after.</summary>
    public WalkScript Script { get; set; } = WalkScript.Standing;

    /// <summary>Called as each cell of a walk begins.</summary>
    public Action? StepSound { get; set; }

    /// <summary>The animation counter, 0 to 30.</summary>
    public int AnimCounter { get; private set; }

    /// <summary>Which of the two frames shows: the first under 15, the second from 15.</summary>
    public int Frame => AnimCounter < SecondFrameAt ? 0 : 1;

    /// <summary>The position in entity units.</summary>
    public int EntityX => _x;

    /// <summary>The position in entity units.</summary>
    public int EntityY => _y;

    /// <summary>The position in map pixels.</summary>
    public int X => _x / UnitsPerPixel;

    /// <summary>The position in map pixels.</summary>
    public int Y => _y / UnitsPerPixel;

    /// <summary>The cell it stands on, or the last cell of the walk under way.</summary>
    public (int X, int Y) DestinationCell => _cell;

    /// <summary>Whether a walk is under way.</summary>
    public bool IsMoving => _walk is not null;

    /// <summary>The cell the land effect is read under: the walk's current cell, or the one it stands on.</summary>
    public (int X, int Y) LandEffectCell => _walk is { } walk ? walk.LandEffectCell : _cell;

    /// <summary>Stands the sprite on a cell at once, ending any walk.</summary>
    public void Place(int cellX, int cellY)
    {
        _walk = null;
        _cell = (cellX, cellY);
        _x = cellX * Block;
        _y = cellY * Block;
    }

    /// <summary>Turns in place.</summary>
    public void Turn(int facing) => Facing = facing;

    /// <summary>One steered step to the neighbouring cell, facing <paramref name="facing"/>.</summary>
    public void Step(int dx, int dy, int facing)
    {
        Facing = facing;
        WalkMoveString([_cell, (_cell.X + dx, _cell.Y + dy)]);
    }

    /// <summary>Walks a route of neighbouring cells, the first being the cell it stands on.</summary>
    public void Walk(IReadOnlyList<(int X, int Y)> route) => WalkMoveString(route);

    /// <summary>
    /// Walks a move string from the first cell to the last. The move string steps between
    /// neighbouring cells only, so two cells further apart (a path with no trace between its ends)
    /// are joined by a straight run, across first, and a repeated cell is passed over.
    /// </summary>
    public void WalkMoveString(IReadOnlyList<(int X, int Y)> cells)
    {
        if (cells.Count == 0) return;
        var steps = new List<(int X, int Y)> { cells[0] };
        foreach (var (toX, toY) in cells.Skip(1))
        {
            var (x, y) = steps[^1];
            while (x != toX) steps.Add((x += Math.Sign(toX - x), y));
            while (y != toY) steps.Add((x, y += Math.Sign(toY - y)));
        }
        var walk = new MoveStringWalk(steps, Script);
        _cell = cells[^1];
        _x = walk.X;
        _y = walk.Y;
        if (walk.Finished)
        {
            Place(_cell.X, _cell.Y);
            return;
        }
        _walk = walk;
        Facing = walk.Facing;
        _stepDestination = (walk.DestX, walk.DestY);
        StepSound?.Invoke();
    }

    /// <summary>Drops the walk under way; the sprite stands on the walk's last cell.</summary>
    public void ClearWalk() => Place(_cell.X, _cell.Y);

    /// <summary>Restarts the animation counter at <paramref name="counter"/>.</summary>
    public void ResetAnimation(int counter) => AnimCounter = counter;

    /// <summary>One frame: the walk moves on, and the animation counter with it.</summary>
    public void Tick()
    {
        int advance = 1;
        if (_walk is { } walk)
        {
            walk.Tick();
            _x = walk.X;
            _y = walk.Y;
            Facing = walk.Facing;
            advance = Math.Max(1, walk.AnimationAdvance);
            if (walk.Finished)
            {
                _walk = null;
                Script = MoveStringWalk.After;
            }
            else if ((walk.DestX, walk.DestY) != _stepDestination)
            {
                // A new cell has begun.
                _stepDestination = (walk.DestX, walk.DestY);
                StepSound?.Invoke();
            }
        }
        AnimCounter += advance;
        if (AnimCounter > AnimationMax) AnimCounter = 0;
    }
}
