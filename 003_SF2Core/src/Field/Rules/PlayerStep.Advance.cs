using System;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Game;

namespace SF2.Core.Field.Rules;

public static partial class PlayerStep
{
    /// <summary>
    /// The step shared by <see cref="Commit"/> and <see cref="Step"/>: the step's axes clipped at
    /// the area edge, the stairs' vertical shift, the turn, the vehicles, the blocked cell or
    /// entity, then the step events of the cell reached — doors, warps and zone events. Only with
    /// <paramref name="move"/> does the player then stand on the cell, taking its layer and
    /// immersion. Returns whether the step opened a door.
    /// </summary>
    private static bool Advance(GameState state, FieldDirection direction, MapSections sections, bool move)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sections);

        FieldState field = state.Field ?? throw new InvalidOperationException(
            "a player step runs on the field, and the game state has none (GameState.Field is null in battle and in marathon mode)");
        FieldArea area = field.Area ?? throw new NotSupportedException(
            "the field has no area, so the step has no edges to stop at");
        FieldEntity player = field.Entities[PlayerEntity];
        if (!player.Present)
        {
            throw new NotSupportedException($"entity {PlayerEntity} is not on the map, so there is no player to step");
        }

        (int dx, int dy, FieldDirection? axis) = AxesOf(direction, player.X, player.Y, area);

        // Only a straight step right or left meets a staircase's slope; a diagonal keeps its own
        // vertical part.
        if (dy == 0 && axis is FieldDirection horizontal)
        {
            dy = StairsStep(field, area, player.Layer, player.X, player.Y, horizontal);
        }

        // The player turns to the step even when it goes nowhere: at the area edge the step is
        // (0,0) and the facing is the direction asked for.
        ApplyFacing(field, MoveFacing(direction, dx, dy));

        if (dx == 0 && dy == 0)
        {
            return false;
        }

        int x = player.X + dx;
        int y = player.Y + dy;
        MapCellInfo cell = CellOf(field, area, player.Layer, x, y);

        // A vehicle moves only across the cells of its own boarding trigger; a step off them gets
        // out of it. On foot, a step onto a boarding cell of an unlocked vehicle boards it. Either
        // event moves the player itself, so the step goes no further.
        MapEventKind vehicleEvent = state.PlayerType switch
        {
            PlayerVehicle.Caravan when cell.Trigger != MapCellTrigger.CaravanBoarding => MapEventKind.OutOfCaravan,
            PlayerVehicle.Raft when cell.Trigger != MapCellTrigger.RaftBoarding => MapEventKind.OutOfRaft,
            PlayerVehicle.Bowie when cell.Trigger == MapCellTrigger.CaravanBoarding
                && GameFlags.Check(state.Saved, CaravanUnlockedFlag) => MapEventKind.IntoCaravan,
            PlayerVehicle.Bowie when cell.Trigger == MapCellTrigger.RaftBoarding
                && GameFlags.Check(state.Saved, RaftUnlockedFlag) => MapEventKind.IntoRaft,
            _ => MapEventKind.None,
        };

        if (vehicleEvent != MapEventKind.None)
        {
            field.PendingEvent = new MapEvent(vehicleEvent);
            return false;
        }

        // A vehicle reaching here stands on its own trigger's cells, which are open to it whatever
        // their passage. The entities block on foot and riding alike.
        bool riding = state.PlayerType != PlayerVehicle.Bowie;

        if (!riding && player.Collision.MapCollidable && cell.Obstructed)
        {
            return false;
        }

        if (player.Collision.EntityCollidable && BlockedByEntity(field, x, y))
        {
            return false;
        }

        // CheckEntityStepEvents: a door whose trigger is the cell reached opens; the cell's own
        // trigger then arms a warp or a zone event for the field to run.
        bool doorOpened = MapLayoutRules.OpenDoor(field, sections.StepEvents, x, y);

        switch (cell.Trigger)
        {
            case MapCellTrigger.Warp:
                Probes.WarpIfSetAtPoint(field, sections.Warps, x * UnitsPerCell, y * UnitsPerCell);
                break;
            case MapCellTrigger.ZoneEvent:
                field.PendingEvent = new MapEvent(MapEventKind.ZoneEvent, X: x, Y: y);
                break;
        }

        if (move)
        {
            // The row is read again, since the turn above may have replaced it. A cell with no
            // layer trigger keeps the player's layer.
            FieldEntity stepped = field.Entities[PlayerEntity];
            field.Entities[PlayerEntity] = stepped with
            {
                X = x,
                Y = y,
                Layer = cell.Layer ?? stepped.Layer,
                Look = stepped.Look with { Immersed = cell.Immersed },
            };
        }

        return doorOpened;
    }
}
