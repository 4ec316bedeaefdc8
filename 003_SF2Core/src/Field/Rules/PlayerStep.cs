using System;
using SF2.Core.Battle;
using SF2.Core.Data.Battles;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Game;
using SF2.Core.Script;

namespace SF2.Core.Field.Rules;

/// <summary>
/// One player step — the rules half of <c>src/entities/entity_movement.asm</c>:
/// the step's axes, the stairs' redirection, the entities that block the
/// player, and the roof's block copy under the player.
/// </summary>
public static partial class PlayerStep
{
    /// <summary>The player's entity slot (<c>PLAYER_ENTITY</c>).</summary>
    public const int PlayerEntity = 0;

    /// <summary><c>CARAVAN_UNLOCKED_FLAG</c>.</summary>
    private const int CaravanUnlockedFlag = 65;

    /// <summary><c>RAFT_UNLOCKED_FLAG</c>.</summary>
    private const int RaftUnlockedFlag = 64;

    /// <summary>Entity slots ≥ this never block the player.</summary>
    private const int BlockingSlots = 32;

    /// <summary>UNITS_PER_CELL.</summary>
    private const int UnitsPerCell = 384;

    /// <summary>ENTITY_BLOCK_DISTANCE (<c>include/entity_movement.inc</c>).</summary>
    private const int BlockDistance = 256;

    /// <summary>
    /// The player's planned step in <paramref name="direction"/>
    /// (<c>CommitPlayerMove</c>), without moving.
    /// </summary>
    public static bool Commit(GameState state, FieldDirection direction, MapSections sections) =>
        Advance(state, direction, sections, move: false);

    /// <summary>
    /// A full step (<c>WalkPlayer</c>): <see cref="Commit"/> followed by the
    /// player's movement.
    /// </summary>
    public static bool Step(GameState state, FieldDirection direction, MapSections sections) =>
        Advance(state, direction, sections, move: true);

    /// <summary>The player's own step: the direction's axes, clipped at the area edge. A port.</summary>
    private static (int Dx, int Dy, FieldDirection? Direction) AxesOf(FieldDirection direction, int x, int y, FieldArea area)
    {
        int dx = 0;
        int dy = 0;
        FieldDirection? axis = null;

        // The `is ... or ...` pattern binds before &&, so the edge test applies to all three
        // directions. Later axes overwrite axis, so a diagonal reports its horizontal axis. At an
        // edge the diagonal keeps only the open axis: UpLeft on Layer1StartX gives (0,-1,Up), and
        // in the top-left corner it gives (0,0,null).
        if (direction is FieldDirection.Up or FieldDirection.UpLeft or FieldDirection.UpRight && y > area.Layer1StartY)
        {
            dy = -1;
            axis = FieldDirection.Up;
        }

        if (direction is FieldDirection.Down or FieldDirection.DownLeft or FieldDirection.DownRight && y < area.Layer1EndY)
        {
            dy = 1;
            axis = FieldDirection.Down;
        }

        if (direction is FieldDirection.Left or FieldDirection.UpLeft or FieldDirection.DownLeft && x > area.Layer1StartX)
        {
            dx = -1;
            axis = FieldDirection.Left;
        }

        if (direction is FieldDirection.Right or FieldDirection.UpRight or FieldDirection.DownRight && x < area.Layer1EndX)
        {
            dx = 1;
            axis = FieldDirection.Right;
        }

        return (dx, dy, axis);
    }

    /// <summary>
    /// <c>StairsUpDownAdjust</c>: on a stairs cell, a step right or left
    /// onto the next stairs cell of the same kind along the slope gets a
    /// vertical delta of 1 or -1; anything else gets 0.
    /// </summary>
    private static int StairsStep(FieldState field, FieldArea area, int layer, int x, int y, FieldDirection facing)
    {
        // For example, StairsDown at 5,5 stepping right gives +1 only when 6,6 is StairsDown too.
        MapCellPassage passage = CellOf(field, area, layer, x, y).Passage;

        if (passage == MapCellPassage.StairsDown)
        {
            return facing switch
            {
                FieldDirection.Right => CellOf(field, area, layer, x + 1, y + 1).Passage == passage ? 1 : 0,
                FieldDirection.Left => CellOf(field, area, layer, x - 1, y - 1).Passage == passage ? -1 : 0,
                _ => 0,
            };
        }

        // StairsUp and StairsUpAlt each match only their own kind, not each other.
        if (passage is MapCellPassage.StairsUp or MapCellPassage.StairsUpAlt)
        {
            return facing switch
            {
                FieldDirection.Right => CellOf(field, area, layer, x + 1, y - 1).Passage == passage ? -1 : 0,
                FieldDirection.Left => CellOf(field, area, layer, x - 1, y + 1).Passage == passage ? 1 : 0,
                _ => 0,
            };
        }

        return 0;
    }

    /// <summary>
    /// <c>CheckEntityBlocking</c>: a present obstructable entity in slots
    /// 0..31, its box the 256-unit distance a collision map blocks with
    /// (<c>CanEntityWalkInDirection</c>'s <c>ali</c>) — taken against both
    /// ends of its travel, since a step may meet an entity mid-flight.
    /// </summary>
    private static bool BlockedByEntity(FieldState field, int x, int y)
    {
        // Cells become units here: cell 3 is 1152 units.
        int playerLeft = x * UnitsPerCell;
        int playerTop = y * UnitsPerCell;

        // Slots from 32 up never block.
        for (int slot = 0; slot < BlockingSlots; slot++)
        {
            FieldEntity entity = field.Entities[slot];

            if (!entity.Present || !entity.Collision.Obstructable)
            {
                continue;
            }

            (int left, int top, int right, int bottom) = entity.Travel is EntityTravel travel
                ? (travel.X, travel.Y, travel.DestX, travel.DestY)
                : (entity.X * UnitsPerCell, entity.Y * UnitsPerCell, entity.X * UnitsPerCell, entity.Y * UnitsPerCell);

            // Each end is tested on both axes together; points between the two ends are not
            // tested.
            if (ali(left, playerLeft) && ali(top, playerTop))
            {
                return true;
            }

            if (ali(right, playerLeft) && ali(bottom, playerTop))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// <c>RunBlockCopyUnderPlayer</c>: the roof's hiding where the player
    /// stands on a "show" block, or its restore off a "hide" block.
    /// </summary>
    public static void RunBlockCopyUnderPlayer(GameState state, MapSections sections)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sections);

        FieldState? field = state.Field;

        if (field?.Area is not { } area)
        {
            return;
        }

        // The step's cell is the cell of the player in slot 0; an absent player runs nothing.
        if (field.Entities[0] is not { Present: true } player)
        {
            return;
        }

        var cell = CellOf(field, area, player.Layer, player.X, player.Y);

        // Other block-copy kinds leave the roof as it is.
        switch (cell.BlockCopy)
        {
            case MapBlockCopyKind.Show:
                MapLayoutRules.PerformMapBlockCopyScript(field, sections.RoofEvents, player.X, player.Y);
                break;
            case MapBlockCopyKind.Hide:
                MapLayoutRules.RestoreRoof(field);
                break;
        }
    }

    /// <summary>A unit step as one of the eight directions, or <paramref name="toward"/> for any other.</summary>
    private static FieldDirection MoveFacing(FieldDirection toward, int dx, int dy)
    {
        // A (0,0) step, or any larger step, keeps toward.
        return (dx, dy) switch
        {
            (0, -1) => FieldDirection.Up,
            (1, -1) => FieldDirection.UpRight,
            (1, 0) => FieldDirection.Right,
            (1, 1) => FieldDirection.DownRight,
            (0, 1) => FieldDirection.Down,
            (-1, 1) => FieldDirection.DownLeft,
            (-1, 0) => FieldDirection.Left,
            (-1, -1) => FieldDirection.UpLeft,
            _ => toward,
        };
    }

    /// <summary>
    /// The player's entity turns to <paramref name="facing"/> only when its
    /// look's auto-facing bit is set.
    /// </summary>
    private static void ApplyFacing(FieldState field, FieldDirection facing)
    {
        FieldEntity player = field.Entities[0];

        // Skipping an equal facing avoids rewriting the entity.
        if (!player.Look.AutoFacing || player.Facing == (int)facing)
        {
            return;
        }

        field.Entities[0] = player with { Facing = (int)facing };
    }

    private static MapCellInfo CellOf(FieldState field, FieldArea area, int layer, int x, int y)
    {
        // The bounds check is on the unshifted cell, and the raised layer's shift then wraps: x 60
        // with origin 10 reads column 6.
        if ((uint)x >= 64 || (uint)y >= 64)
        {
            throw new NotSupportedException($"the step reads the cell ({x},{y}), outside the 64x64 layout (the ROM reads other work RAM there)");
        }

        if (layer != 0)
        {
            // The circular buffer's origin.
            (int originX, int originY) = area.RaisedLayerStart();
            x = (x + originX) & 63;
            y = (y + originY) & 63;
        }

        return field.Layout[(y * 64) + x];
    }

    // The signed 16-bit distance is under ENTITY_BLOCK_DISTANCE — the same
    // predicate a collision map's box half-width uses.
    internal static bool ali(int a, int b)
    {
        // The difference wraps at 16 bits before its size is taken.
        int delta = (short)(a - b);

        if (delta < 0)
        {
            delta = (short)-delta;
        }

        // 256 is less than the 384 units of a cell, so an entity a whole cell away never blocks.
        // Only one within 255 units on both axes does.
        return delta < BlockDistance;
    }
}
