/*
 * Moves every slot of the field through one FieldActors table each frame, with positions in units
 * of Cell per map cell. The constructor takes the state's rows into the actors, starts followers
 * from their declared starts and hands the player to its script; Tick then runs queued follower
 * moves, ticks the actors and writes their destinations back into the state's rows through Sync.
 * Step applies one player step with PlayerStep's rules and moves the player's actor to match,
 * while Adopt takes rows the session changed. A NotSupportedException from the actors stores a
 * refusal, after which Tick does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Host.Audio;
using Environment = System.Environment;
namespace SF2.Host.Field;

/// <summary>Free field movement: the player's steps and every slot's walk through the field's actor table.</summary>
public partial class FieldScreen
{
    /// <summary>Runs the player entity, the walkers and their followers through one actor table.</summary>
    private sealed class Walk
    {
        /// <summary>
        /// Actor coordinates are cell times 384; dividing a destination by Cell gives the cell
        /// back, so 4224 is cell 11.
        /// </summary>
        private const int Cell = 384;
        /// <summary>
        /// A follower starts its move on the fourth tick after its row changed.
        /// </summary>
        private const int FollowerDelayFrames = 4;
        private readonly FieldScreen _screen;
        private readonly FieldState _field;
        private readonly MapSections _sections;
        private readonly FieldActors _actors;
        private readonly bool _trace;
        /// <summary>
        /// Follower moves waiting to start; the last field counts frames down.
        /// </summary>
        private readonly List<(int Slot, int DestX, int DestY, int Facing, int Frames)> _delayed = new();
        /// <summary>
        /// The first follower slot, or -1, used only by the trace.
        /// </summary>
        private readonly int _follower;
        /// <summary>
        /// Set while asking to the player's interrupted destination, which DestinationOf reports
        /// until the next Tick or Adopt.
        /// </summary>
        private (int X, int Y, int Facing)? _stepCell;
        private int _layoutStamp;
        private long _ticks;
        /// <summary>
        /// -1 so the first CameraUpdated traces before any tick.
        /// </summary>
        private long _traced = -1;
        /// <summary>
        /// Once set, Tick returns at once.
        /// </summary>
        private string? _refused;
        private Func<int, (int X, int Y, int Facing)>? _presentation;

        public FieldActors Actors => _actors;

        public Walk(FieldScreen screen, RomContent content, GameState state, FieldActors actors)
        {
            // Tracing is on when the variable exists and is not empty.
            string? trace = Environment.GetEnvironmentVariable("SF2_FIELD_WALK_TRACE");
            _trace = trace is not null and not "";
            _screen = screen;
            // A state without a field throws ArgumentException.
            _field = state.Field ?? throw new ArgumentException("the field's walk needs a GameState with a FieldState", nameof(state));
            _sections = content.FieldSections(state.Saved.Map);
            _actors = actors;
            // Every other slot is taken from its row; the player only when present and its actor
            // is not mid-move, so a walking player keeps its walk.
            for (int slot = 0; slot < 49 && slot < _field.Entities.Length; slot++)
            {
                if (slot != PlayerSlot)
                {
                    _actors.Adopt(slot, _field.Entities[slot]);
                }
            }
            FieldEntity player = _field.Entities[PlayerSlot];
            if (player.Present && !_actors[PlayerSlot].IsMoving)
            {
                _actors.Adopt(PlayerSlot, player);
            }
            var starts = content.FieldDeclaredStarts(state, default(ScriptEntry));
            foreach (int slot in _field.Roles.Followers)
            {
                // A follower starts following only when its row is present with a Follower
                // actscript and the map declares a start for its slot.
                if (slot > 0 && slot < 49 && _field.Entities[slot] is { Present: true, Script.Kind: EntityActscriptKind.Follower }
                    && starts.TryGetValue(slot, out ActorStart start))
                {
                    _actors.Follow(slot, start);
                }
            }
            // The player's script is set after adoption; a refusal here stops the walk before it
            // ticks.
            Control();
            _follower = _field.Roles.Followers.Length > 0 ? _field.Roles.Followers[0] : -1;
            // Baseline for Step's door check.
            _layoutStamp = LayoutStamp();
        }

        /// <summary>The player's script from the actor table; a refusal stops the walk.</summary>
        private void Control()
        {
            try
            {
                _actors.ControlPlayer();
            }
            catch (NotSupportedException refused)
            {
                Refuse(refused);
            }
        }

        /// <summary>Takes the state's entity rows into the walk: the player re-targets, followers move after a delay.</summary>
        public void Adopt()
        {
            // The held step cell is cleared, then set again only if the player is re-targeted
            // below.
            _stepCell = null;
            for (int slot = 0; slot < 49; slot++)
            {
                FieldEntity truth = _field.Entities[slot];
                ActorView view = _actors[slot];
                // Absent rows, and other slots that are not present followers, take the row as is.
                if (!truth.Present || slot != PlayerSlot && (!view.Present || truth.Script.Kind != EntityActscriptKind.Follower))
                {
                    _actors.Adopt(slot, truth);
                    continue;
                }
                int restX = truth.X * Cell, restY = truth.Y * Cell;
                if (slot == PlayerSlot)
                {
                    // A player absent from the table is placed and handed back to its script.
                    if (!view.Present)
                    {
                        _actors.Adopt(slot, truth);
                        Control();
                    }
                    else if (view.IsMoving)
                    {
                        // A moving player only turns; while the game is asking and the walk was
                        // going elsewhere, the old destination is kept for a scene and the player
                        // is sent to the session's cell.
                        _actors.Turn(PlayerSlot, truth.Facing);
                        if (_screen.Game?.Mode == GameMode.Asking && (view.DestX != restX || view.DestY != restY))
                        {
                            _stepCell = (view.DestX, view.DestY, view.Facing);
                            GD.Print($"FIELD WALK re-target: the walk was taking the player to ({view.DestX / Cell},{view.DestY / Cell}), "
                                + $"the session has it on ({truth.X},{truth.Y}); a scene of the call continues the step to ({view.DestX / Cell},{view.DestY / Cell})");
                            MoveTo(slot, restX, restY);
                        }
                    }
                    else if (Math.Abs(view.DestX - restX) <= Cell && Math.Abs(view.DestY - restY) <= Cell && Math.Abs(view.DestX - restX) + Math.Abs(view.DestY - restY) > 0)
                    {
                        // Within one cell the player walks: destination (10,5) and row (11,5)
                        // differ by 384, so it moves; (12,5) is 768 away and is adopted in place,
                        // as is a zero difference.
                        MoveTo(slot, restX, restY);
                        _actors.Turn(slot, truth.Facing);
                    }
                    else
                    {
                        _actors.Adopt(slot, truth);
                    }
                    continue;
                }
                // Followers whose row moved are queued rather than moved at once.
                if (view.DestX != restX || view.DestY != restY)
                {
                    _delayed.Add((slot, restX, restY, truth.Facing, FollowerDelayFrames));
                }
            }
            PlayerAtRest = AtRest(PlayerSlot);
        }

        /// <summary>True while the player stands still.</summary>
        public bool PlayerAtRest { get; private set; }

        /// <summary>
        /// False for absent slots as well as moving ones.
        /// </summary>
        public bool AtRest(int slot) => _actors[slot].Present && !_actors[slot].IsMoving;

        /// <summary>The cell a slot is walking to, or null when it stands.</summary>
        public (int X, int Y, int Facing)? DestinationOf(int slot) =>
            (slot == PlayerSlot ? _stepCell : null)
            ?? PendingDestination(slot)
            ?? (_actors[slot].Present && _actors[slot].IsMoving ? (_actors[slot].DestX, _actors[slot].DestY, _actors[slot].Facing) : null);

        /// <summary>True when every walk has stopped and no follower move is still owed.</summary>
        public bool Settled
        {
            get
            {
                for (int slot = 0; slot < 49; slot++)
                {
                    // Slots running their own loop, held, or moving on their own do not hold up
                    // settling; any other present moving slot does.
                    if (!_actors.RunsLoop(slot) && !_actors.IsHeld(slot)
                        && !_actors.MovesOnItsOwn(slot) && _actors[slot].Present && _actors[slot].IsMoving)
                    {
                        return false;
                    }
                }
                // Queued follower moves also count as unsettled.
                return _delayed.Count == 0;
            }
        }

        /// <summary>A slot's own walk, for the map's sprite placement.</summary>
        public (int X, int Y, int Facing) Presentation(int slot)
        {
            ActorView view = _actors[slot];
            return (view.X, view.Y, view.Facing);
        }

        /// <summary>
        /// Created once on first use and then returned each time.
        /// </summary>
        public Func<int, (int X, int Y, int Facing)> PresentationDelegate =>
            _presentation ??= Presentation;

        public void CameraUpdated()
        {
            // When no script runs and the view draws from another source, the view's sprite
            // callbacks are pointed back at this walk.
            if (!_screen.ScriptRunning && _screen._map.Presentation != PresentationDelegate)
            {
                _screen._map.Presentation = PresentationDelegate;
                _screen._map.AnimationCounter = AnimationCounter;
                _screen._map.SpriteDrawn = SpriteDrawn;
            }
            // Traces at most once per tick.
            if (_trace && _traced != _ticks)
            {
                TraceFrame();
            }
        }

        /// <summary>Advances every present walk by one frame.</summary>
        public void Tick()
        {
            _stepCell = null;
            if (_refused is not null)
            {
                return;
            }
            // Queued follower moves start before the actors tick, so a move that comes due is
            // ticked on the same frame.
            TickDelayed();
            long start = Perf.Start();
            try
            {
                _actors.Tick();
            }
            catch (NotSupportedException refused)
            {
                Refuse(refused);
                return;
            }
            finally
            {
                // The timing ends in finally, also when the tick is refused.
                Perf.End("field.actors.walk", start);
            }
            // After the tick the rows take the actors' destinations, so the state leads the drawn
            // positions by up to one cell.
            Sync();
            PlayerAtRest = AtRest(PlayerSlot);
            _ticks++;
        }

        private void Refuse(NotSupportedException refused)
        {
            _refused = refused.Message;
            GD.Print("FIELD WALK REFUSED: " + refused.Message.Replace('\n', ' '));
        }

        /// <summary>One player step; a warp it leaves pending loads the new map.</summary>
        public void Step(FieldDirection direction, bool loadWarp = true)
        {
            FieldEntity before = _field.Entities[PlayerSlot];
            // PlayerStep changes the state's player row; the actor follows only if the cell
            // changed.
            PlayerStep.Step(_screen.State, direction, _sections);
            FieldEntity after = _field.Entities[PlayerSlot];
            if (after.X != before.X || after.Y != before.Y)
            {
                MoveTo(PlayerSlot, after.X * Cell, after.Y * Cell);
            }
            // Facing and layer are applied even when the step was blocked.
            _actors.Turn(PlayerSlot, after.Facing);
            _actors.Dress(PlayerSlot, after.Layer, after.Look.Immersed);
            // A step that changes the layout, such as opening a door, repaints the map.
            if (LayoutStamp() != _layoutStamp)
            {
                _layoutStamp = LayoutStamp();
                _screen.RepaintMap();
                GD.Print($"FIELD WALK door: the step changed the layout of map {_screen.State.Saved.Map}, the map is painted again");
            }
            // Present passes false, so a pending warp stays pending instead of loading a map.
            if (loadWarp && _field.PendingEvent is { Kind: MapEventKind.Warp } warp)
            {
                _screen.LoadWarp(warp);
            }
        }

        public void Present(FieldDirection direction) => Step(direction, false);

        /// <summary>Writes each walk's destination back into the state's entity rows.</summary>
        private void Sync()
        {
            for (int slot = 0; slot < 49; slot++)
            {
                ActorView view = _actors[slot];
                // Looping, held and absent slots are left as their rows stand, as are rows absent
                // from the state.
                if (!view.Present || _actors.RunsLoop(slot) || _actors.IsHeld(slot))
                {
                    continue;
                }
                FieldEntity truth = _field.Entities[slot];
                if (!truth.Present)
                {
                    continue;
                }
                if (_actors.MovesOnItsOwn(slot))
                {
                    // Slots moving on their own take the row the actor table builds.
                    FieldEntity ambient = _actors.AmbientRow(slot, truth);
                    if (ambient != truth)
                    {
                        _field.Entities[slot] = ambient;
                    }
                }
                else
                {
                    // Other slots write destination cell, facing, layer, collision and look;
                    // integer division gives the cell, so 4224 / 384 is 11.
                    FieldEntity row = truth with { X = view.DestX / Cell, Y = view.DestY / Cell, Facing = view.Facing, Layer = view.Layer,
                        Collision = CollisionOf(view.FlagsA), Look = LookOf(view.FlagsB) };
                    // Rows are replaced only when something differs.
                    if (row != truth)
                    {
                        _field.Entities[slot] = row;
                    }
                }
            }
        }

        private void TickDelayed()
        {
            // Iterates backwards so RemoveAt does not skip an entry. An entry queued with 4 frames
            // counts 3, 2, 1, then moves on the fourth tick.
            for (int i = _delayed.Count - 1; i >= 0; i--)
            {
                (int slot, int destX, int destY, int facing, int frames) = _delayed[i];
                if (frames > 1)
                {
                    _delayed[i] = (slot, destX, destY, facing, frames - 1);
                }
                else
                {
                    _delayed.RemoveAt(i);
                    // A slot that has gone absent meanwhile is dropped without a move.
                    if (_actors[slot].Present)
                    {
                        MoveTo(slot, destX, destY);
                        _actors.Turn(slot, facing);
                    }
                }
            }
        }

        public void Turn(int slot, int facing) => _actors.Turn(slot, facing);

        private (int X, int Y, int Facing)? PendingDestination(int slot)
        {
            // Returns the first queued move for the slot.
            foreach ((int delayedSlot, int destX, int destY, int facing, _) in _delayed)
            {
                if (delayedSlot == slot)
                {
                    return (destX, destY, facing);
                }
            }
            return null;
        }

        /// <summary>
        /// Slots outside 0 to 48 report 0.
        /// </summary>
        public int AnimationCounter(int slot) => slot < 0 || slot >= 49 ? 0 : _actors[slot].AnimationCounter;

        public void SpriteDrawn(int slot) => _actors.SpriteDrawn(slot);

        private void MoveTo(int slot, int destX, int destY)
        {
            try
            {
                // A refused move stops the walk like a refused tick.
                _actors.Move(slot, destX, destY);
            }
            catch (NotSupportedException refused)
            {
                Refuse(refused);
            }
        }

        private int LayoutStamp()
        {
            // Same stamp as LayoutStampOf, so both detect the same layout changes.
            int stamp = 17;
            foreach (MapCellInfo cell in _field.Layout)
            {
                stamp = stamp * 31 + HashCode.Combine(cell.Block, cell.Passage, cell.Trigger);
            }
            return stamp;
        }

        /// <summary>One trace line: the player's and the follower's walk next to the camera planes.</summary>
        private void TraceFrame()
        {
            _traced = _ticks;
            FieldCamera camera = _screen._map.Camera;
            ActorView player = _actors[PlayerSlot];
            string follower = _follower >= 0 && _actors[_follower].Present
                ? $"follower={_actors[_follower].X},{_actors[_follower].Y} fdest={_actors[_follower].DestX},{_actors[_follower].DestY} "
                    + $"ffacing={_actors[_follower].Facing}"
                : "follower=none";
            GD.Print($"WALK f{_screen.Frame} player={player.X},{player.Y} pdest={player.DestX},{player.DestY} pfacing={player.Facing} {follower} "
                + $"planeA={camera.PlaneAX},{camera.PlaneAY} planeB={camera.PlaneBX},{camera.PlaneBY}");
        }

        /// <summary>
        /// Bits 32, 64 and 128 of the actor's first flags become the three collision values.
        /// </summary>
        private static EntityCollision CollisionOf(int flags) =>
            new EntityCollision((flags & 32) != 0, (flags & 64) != 0, (flags & 128) != 0);

        /// <summary>
        /// The low two bits of the second flags give a value from 0 to 3; each bit from 4 to 128
        /// gives one flag, in order.
        /// </summary>
        private static EntityLook LookOf(int flags) =>
            new EntityLook(flags & 3, (flags & 4) != 0, (flags & 8) != 0, (flags & 16) != 0, (flags & 32) != 0, (flags & 64) != 0, (flags & 128) != 0);
    }
}
