using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Import;

using Godot;

using Side = SF2.Core.Battle.Side;

namespace SF2.Host.Battle;

public partial class BattleScreen : Node2D, IGameFrameTick
{
    // The dying event's sprite while a casualty is still on the map: the first pending casualty's art.
    private int DyingSprite()
    {
        // Only the first pending casualty is looked at. -1 means nothing is dying or that casualty
        // is not among the combatants.
        if (_view.Dying.Count > 0 &&
            _view.State.Combatants.FirstOrDefault(c => c.Index == _view.Dying[0]) is { } casualty)
        {
            return SpriteIndexOf(casualty);
        }

        return -1;
    }

    /// <summary>Whether a key press advances the event now: the cutscene is waiting on input.</summary>
    public bool InputReady => _view.Cutscene is { } playback ? playback.Waiting : Settled;

    /// <summary>Whether the event's motion and ritual are running.</summary>
    public bool Busy => _view.Busy;

    /// <summary>How many AI turns the view has shown.</summary>
    public int AiTurnsShown => _view.AiTurnsShown;

    /// <summary>How many reticle moves the player's live aiming made.</summary>
    public int TargetMoves { get; private set; }

    /// <summary>How many whole turns the player turned in place rather than stepped.</summary>
    public int TurnsInPlace { get; private set; }

    /// <summary>The facing the acting character's sprite is shown in.</summary>
    public int ActorFacing => _units.TryGetValue(_view.Actor, out var unit) ? unit.Facing : -1;

    private void EnterStage()
    {
        var stage = _view.Stage;
        var actor = _view.Actor;
        var busy = _view.Busy;
        if (stage == _lastStage && actor == _lastActor && busy == _lastBusy) return;
        // A flight starts only when the actor changes during steering or while the view is busy.
        if (actor >= 0 && actor != _lastActor && (stage == ViewStage.Steer || busy) &&
            _view.State.Combatants.FirstOrDefault(c => c.Index == actor) is { } turner)
        {
            _blinkCounter = 0;
            // The flight leaves from the previous actor's cell when there was one still on the map.
            var previous = _previousFocus;
            if (_focusActor >= 0 && _focusActor != actor &&
                _view.State.Combatants.FirstOrDefault(c => c.Index == _focusActor) is { X: >= 0 } last)
            {
                previous = (last.X, last.Y);
            }

            StartTurnFlight(turner.X, turner.Y, previous);
            _previousFocus = (turner.X, turner.Y);
            _focusActor = actor;
        }

        // _lastBusy is stored after the flight check so the check sees the old value. _lastStage
        // and _lastActor are stored last because the code in between still reads them.
        _lastBusy = busy;
        if (stage == ViewStage.Menu && _lastStage != ViewStage.Menu)
        {
            // The start is clamped into the menu, and an empty menu caps it at 0.
            _menuSelection = Math.Min(_view.MenuStart, Math.Max(0, _view.Menu.Count - 1));
        }

        if (stage == ViewStage.Target)
        {
            // The index resets on any change of stage, actor or busy flag while targeting, not
            // only on entry.
            _targetIndex = 0;
            if (_lastStage != ViewStage.Target &&
                ActorUnit() is { } actorUnit)
            {
                var (cellX, cellY) = actorUnit.DestinationCell;
                // The reticle starts on the actor and flies to the first target.
                _cursorEntity = (cellX * 384, cellY * 384);
                _targetStep = TargetStep.Flying;
                _targetAge = 0;
                _targetWait = 2;
                _targetFollow = true;
                var targets = Targets();
                // (-1, -1) when there is nothing to aim at.
                _targetSent = (targets.Count > 0 ? targets[0].Item1 : -1, targets.Count > 0 ? targets[0].Item2 : -1);
                _targetWindowUp = false;
            }
        }
        else
        {
            _targetStep = TargetStep.None;
            _targetWindowUp = false;
        }

        // The acting unit was blinking only while it selected its action.
        if (_units.TryGetValue(_lastActor, out var previousActor))
        {
            // This runs before _lastActor is updated, so it clears the previous actor. When only
            // the stage changed it clears the current actor, and Steer sets the flag again the
            // next frame.
            previousActor.Blinking = false;
        }

        _lastStage = stage;
        _lastActor = actor;
    }

    private void Steer()
    {
        if (ActorUnit() is { } blinking)
        {
            // The acting unit flickers while its menus are up and while its own event plays.
            blinking.Blinking =
                _view.Stage is ViewStage.Menu or ViewStage.MenuAction ||
                _field.Active || _view.ActorBlinking;
        }

        if (_view.Stage != ViewStage.Steer || ActorUnit() is not { } actor) return;
        if (actor.IsMoving) return;
        // No step starts while windows slide or the arrive and focus waits run.
        if (_slides.Busy || _arriveWait > 0 || _focusWait > 0) return;
        var steer = PadInput.Directions;
        var (fromX, fromY) = actor.DestinationCell;
        var dx = 0;
        var dy = 0;
        var facing = -1;
        // A later match in Directions overwrites an earlier one, so with two keys held one axis
        // wins. A direction leading off the area is skipped first, so a diagonal press against an
        // edge still moves along the other axis.
        foreach (var (flag, candidate) in Directions)
        {
            if (!steer.HasFlag(flag)) continue;
            var cdx = flag == PadDirections.Left ? -1 : flag == PadDirections.Right ? 1 : 0;
            var cdy = flag == PadDirections.Up ? -1 : flag == PadDirections.Down ? 1 : 0;
            if (fromX + cdx < 0 || fromY + cdy < 0 || fromX + cdx >= _areaWidth || fromY + cdy >= _areaHeight) continue;
            (dx, dy, facing) = (cdx, cdy, candidate);
        }

        if (facing < 0) return;
        var toX = fromX + dx;
        var toY = fromY + dy;
        // A press toward a cell the unit cannot enter only turns it that way.
        if (_view.CanWalk(toX, toY))
        {
            actor.Step(dx, dy, facing);
        }
        else
        {
            // Only a real change of facing counts, so pressing into a wall the unit already faces
            // adds nothing.
            if (actor.Facing != facing)
            {
                TurnsInPlace++;
            }

            actor.Turn(facing);
        }
    }


    private UnitSprite? ActorUnit() => _units.GetValueOrDefault(_view.Actor);

    private IReadOnlyList<(int X, int Y)> Targets() =>
        Highlights.Where(h => h.Kind == HighlightKind.Target).Select(h => (h.X, h.Y)).ToArray();

    // Movement cells show only once the waits are over and the mini and land windows are up; the
    // filtered list is kept until the gate or the view's highlights change.
    private IReadOnlyList<CellHighlight> Highlights
    {
        get
        {
            var highlights = _view.Highlights;
            var open = _arriveWait <= 0 && _focusWait <= 0 && _slides.IsUp("mini") && _slides.IsUp("land");
            // The cache is keyed by the list's reference, so the view must hand out a new list for
            // a change to show here.
            if (_gateKey.Item1 == open && ReferenceEquals(_gateKey.Item2, highlights)) return _gatedHighlights;
            _gateKey = (open, highlights);
            // While the gate is closed only Move cells are dropped; Target and other kinds still
            // show.
            _gatedHighlights = open ? highlights : highlights.Where(h => h.Kind != HighlightKind.Move).ToArray();
            return _gatedHighlights;
        }
    }


    private Vector2 FocusPixel()
    {
        switch (_view.Stage)
        {
            case ViewStage.Steer or ViewStage.Menu when ActorUnit() is { } actor:
                // The +12 points at the middle of a 24-pixel cell, which FocusCell divides back
                // out: x 48 gives 60, which is cell 2.
                return new Vector2(actor.X + 12f, actor.Y + 12f);
            case ViewStage.Target:
            {
                var targets = Targets();
                if (targets.Count > 0)
                {
                    // The index is clamped in case the target list shrank.
                    var cursor = targets[Math.Min(_targetIndex, targets.Count - 1)];
                    return new Vector2(cursor.Item1 * Cell + 12f, cursor.Item2 * Cell + 12f);
                }

                break;
            }
        }

        return new Vector2(_cursorX * Cell + 12f, _cursorY * Cell + 12f);
    }

    // The cell under the focus pixel.
    private (int, int) FocusCell()
    {
        var focus = FocusPixel();
        return ((int)(focus.X / 24f), (int)(focus.Y / 24f));
    }

    // The reticle glides onto the chosen target and, once the view has settled, the target window opens.
    // While closing, the window is taken down first and the reticle is sent again a few frames after it
    // has gone.
    private void UpdateTargetChoice()
    {
        // Leaving Target clears all aiming state, so the next entry starts fresh.
        if (_view.Stage != ViewStage.Target)
        {
            _targetStep = TargetStep.None;
            _targetWindowUp = false;
            _targetFollow = false;
            _targetSent = (-1, -1);
            return;
        }

        var targets = Targets();
        // With no targets the window counts as open at once and no flight runs.
        if (targets.Count == 0)
        {
            _targetStep = TargetStep.Open;
            _targetWindowUp = true;
            return;
        }

        var cursor = targets[Math.Min(_targetIndex, targets.Count - 1)];
        var goalX = cursor.Item1 * 384;
        var goalY = cursor.Item2 * 384;
        switch (_targetStep)
        {
            case TargetStep.Closing:
                // The first Closing frame is skipped, and because of the short circuit
                // ViewWaitOver only counts down on later frames. Once the window is lowered,
                // _targetSend drops only on frames where the target window is absent, so from 3
                // the reticle is sent again on the fourth such frame.
                if (_targetAge++ != 0 && ViewWaitOver())
                {
                    if (_targetWindowUp)
                    {
                        _targetWindowUp = false;
                        _targetSend = 3;
                    }
                    else if (!_slides.Present("target") && _targetSend-- <= 0)
                    {
                        _targetStep = TargetStep.Flying;
                        _targetAge = 0;
                        _targetFollow = true;
                        _targetWait = 2;
                        _targetSent = (cursor.Item1, cursor.Item2);
                        TargetMoves++;
                    }
                }

                break;
            case TargetStep.Flying:
                // Cells are 384 entity units apart and the reticle moves at most 64 per axis each
                // frame, so a one-cell hop takes 6 frames, straight or diagonal. The clamp lands
                // exactly on the goal, which the equality test below relies on.
                _cursorEntity = (_cursorEntity.Item1 + Math.Clamp(goalX - _cursorEntity.Item1, -64, 64),
                    _cursorEntity.Item2 + Math.Clamp(goalY - _cursorEntity.Item2, -64, 64));
                if (_cursorEntity.Item1 == goalX && _cursorEntity.Item2 == goalY)
                {
                    _targetFollow = false;
                    if (ViewWaitOver())
                    {
                        _targetStep = TargetStep.Opening;
                        _targetAge = 0;
                        _targetWindowUp = true;
                    }
                }

                break;
            case TargetStep.Opening:
                if (_slides.IsUp("target"))
                {
                    _targetStep = TargetStep.Open;
                    _targetAge = 0;
                }

                break;
        }
    }

    private bool ViewWaitOver()
    {
        // The wait counts down only on frames the camera is still, and a scroll does not reset it.
        // From 2 it returns true on the second still call.
        if (!_cam.IsScrolling && _targetWait > 0)
        {
            _targetWait--;
        }

        return _targetWait == 0 && !_cam.IsScrolling;
    }

    /// <summary>Overview mode: the view scales down until the whole area fits on the screen.</summary>
    public bool Overview { get; set; }


    private void UpdateCamera()
    {
        // The cutscene camera, when it drives the view, replaces the stage target for this frame.
        if (UpdateCutsceneCamera()) return;
        (int X, int Y)? target = null;
        var free = false;
        switch (_view.Stage)
        {
            case ViewStage.Steer when ActorUnit() is { } actor:
                target = (actor.EntityX, actor.EntityY);
                break;
            case ViewStage.Target when _targetFollow:
                // Follows the aimed-at unit while the reticle flies.
                var aimedAt = Targets();
                var aiming = aimedAt != null && aimedAt.Count > 0
                    ? aimedAt[Math.Min(_targetIndex, aimedAt.Count - 1)] : ((int X, int Y)?)null;
                var foe = aiming is null ? null : _units.Values.FirstOrDefault(u =>
                {
                    var (ax, ay) = u.DestinationCell;
                    return ax == aiming.Value.X && ay == aiming.Value.Y;
                });
                if (foe != null)
                    target = (foe.EntityX, foe.EntityY);
                break;
            case ViewStage.Observe when _view.Busy:
                var focused = _view.TargetFocus >= 0 && _units.TryGetValue(_view.TargetFocus, out var targeted)
                    ? targeted : ActorUnit();
                if (focused != null)
                    target = (focused.EntityX, focused.EntityY);
                break;
            case ViewStage.Observe:
                target = _free.Position;
                free = true;
                break;
        }

        _cam.Update(target, free, Highlights.Count > 0);
    }

    private void ApplyCamera()
    {
        if (Overview)
        {
            // An area 768 pixels wide and 480 tall scales by min(256/768, 224/480) = 1/3.
            var scale = Math.Min(256f / (_areaWidth * Cell), 224f / (_areaHeight * Cell));
            _world.Scale = new Vector2(scale, scale);
            _world.Position = Vector2.Zero;
            return;
        }

        var (left, top) = _cam.Pixel;
        _world.Scale = Vector2.One;
        _world.Position = new Vector2(-left, -top - 8);
    }

    // Units further down the map draw in front.
    private int UnitZIndex(UnitSprite unit) => unit.Y / Cell + 1;

    /// <summary>
    /// Each source counts at most once, so the result is between 0 and 5.
    /// </summary>
    private int OpenWindowCount =>
        (_slides.Present("mini") ? 1 : 0) + (_slides.Present("target") ? 1 : 0) +
        (_slides.Present("menu-action") ? 1 : 0) + (_view.Cutscene != null ? 1 : 0) +
        (_field.Modal ? 1 : 0);

    // The sprite a combatant is drawn with: one a cutscene assigned, else the ally's battle sprite or the
    // enemy's.
    private int SpriteIndexOf(Combatant c)
    {
        if (_entitySprite.TryGetValue(c.Index, out var placed)) return placed;
        // Allies need Class and enemies need EnemyType, since reading .Value on a null one throws
        // InvalidOperationException.
        return c.Side == Side.Ally
            ? _content.CombatantSprites.ForAllyInBattle(c.Index, c.Class!.Value, f => _view.State.SetFlags.Contains(f))
            : _content.CombatantSprites.ForEnemy(c.EnemyType!.Value);
    }

    /// <summary>
    /// An ally without a name is shown as "ALLY" and its index.
    /// </summary>
    private string NameOf(Combatant c) => c.Side == Side.Ally
        ? c.Name ?? $"ALLY {c.Index}"
        : _content.EnemyName(c.EnemyType!.Value);

    // Walks are drained first so a walked move is animated along its cells rather than snapped.
    private void SyncUnits()
    {
        // Walks are consumed here, so a walk for a combatant that is inactive this call is
        // dropped.
        var walks = _view.DrainWalks();
        foreach (var c in _view.State.Combatants)
        {
            if (!c.IsActive)
            {
                // A dying combatant is drawn by its death event.
                if (_view.Dying.Contains(c.Index)) continue;
                if (_view.PendingDeaths.Contains(c.Index))
                {
                    // A casualty waiting its turn stays on the cell it fell on.
                    if (_units.TryGetValue(c.Index, out var kept))
                        kept.Place(_view.PendingDeathCell(c.Index).X, _view.PendingDeathCell(c.Index).Y);
                    continue;
                }
                // The sprite stays in _units hidden, so it is reused if the combatant becomes
                // active again.
                if (_units.TryGetValue(c.Index, out var released)) released.Node.Visible = false;
                continue;
            }

            if (!_units.TryGetValue(c.Index, out var unit))
            {
                var node = new Sprite2D { Centered = false, Material = _spriteMaterial };
                _world.AddChild(node);
                unit = new UnitSprite(c.Index, node, c.X, c.Y, 14 + _units.Count, _units.Count, c.MoveType);
                unit.StepSound = () => HostSound(MoveSfxFor(unit.Combatant));
                _units[c.Index] = unit;
            }

            // A walk that starts where the unit stands is played along its cells; one already ending there
            // is skipped.
            foreach (var walk in walks.Where(w => w.Combatant == c.Index))
            {
                // Walks of one cell or starting on another cell fall through to the straight route
                // below.
                if (walk.Cells.Count > 0 && walk.Cells[^1] == unit.DestinationCell) continue;
                if (walk.Cells.Count > 1 && walk.Cells[0] == unit.DestinationCell)
                    unit.WalkMoveString(walk.Cells);
            }

            // An acting unit is left alone so the model's cell does not pull it back while the
            // player steers.
            var acting = _view.Actor == c.Index && _view.Stage != ViewStage.None;
            // A cutscene placement overrides the combatant's own cell.
            var placed = _cutPlaced.TryGetValue(c.Index, out var at) ? at : (c.X, c.Y);
            if (!unit.IsMoving && unit.DestinationCell != placed &&
                // An acting unit is placed by steering.
                !acting)
            {
                // A unit moved without a walk follows in a straight line.
                unit.Walk(StraightRoute(unit.DestinationCell, placed));
            }
        }
    }

    private static IReadOnlyList<(int, int)> StraightRoute((int, int) from, (int, int) to)
    {
        // Horizontal steps come first and the start is included: (1,1) to (3,0) gives (1,1),
        // (2,1), (3,1), (3,0). Equal ends give just the start.
        var route = new List<(int, int)> { from };
        var (x, y) = from;
        while (x != to.Item1)
        {
            x += Math.Sign(to.Item1 - x);
            route.Add((x, y));
        }

        while (y != to.Item2)
        {
            y += Math.Sign(to.Item2 - y);
            route.Add((x, y));
        }

        return route;
    }

    private void ShowUnits()
    {
        var turnFront = TargetFacing();
        foreach (var c in _view.State.Combatants)
        {
            if (!_units.TryGetValue(c.Index, out var unit)) continue;
            var dying = _view.Dying.Contains(c.Index);
            // Released combatants are hidden; pending casualties stay drawn.
            if (!c.IsActive && !dying &&
                !_view.PendingDeaths.Contains(c.Index))
            {
                unit.Node.Visible = false;
                continue;
            }
            // The order matters: death drawing replaces everything, then the target facing, and
            // only then the forced downward facing.
            if (dying && ShowDying(c, unit)) continue;
            if (turnFront is { } faceTarget && c.Index == _view.Actor) unit.Facing = faceTarget;
            // The facing is reported before ActorFacesDown forces 3, so the view sees the steered
            // or target facing.
            if (c.Index == _view.Actor) _view.SteerFacing(unit.Facing);
            if (c.Index == _view.Actor && _view.ActorFacesDown) unit.Facing = 3;
            if (ShowSpecial(c, unit)) continue;
            // Sheet rows: up, side, down.
            var mode = unit.Facing switch { 1 => 0, 3 => 2, _ => 1 };
            unit.Node.Texture = FrameTexture(SpriteIndexOf(c), mode, unit.Frame);
            // The side row is mirrored for facing 0, the facing TargetFacing gives for dx ≥ 0.
            unit.Node.FlipH = unit.Facing == 0;
            if (FacingLog) LogFacing(c.Index, unit, mode);
            unit.Node.Position = new Vector2(unit.X, unit.Y - 8);
            unit.Node.ZIndex = UnitZIndex(unit);
            unit.Node.Visible = !unit.Blinking || _blinkCounter < BlinkThreshold;
        }
    }

    // The dying combatant: while it spins the sprite turns through its facings, then the puff sprite takes
    // its place and hides once the death frame reaches 61. Returns false when no death is playing.
    private bool ShowDying(Combatant c, UnitSprite unit)
    {
        var frame = _view.DeathFrame;
        if (frame < 0) return false;
        var step = CasualtyPresentation.PuffStep(frame);
        if (step < 0)
        {
            // Math.Max keeps a negative spin step on the first facing.
            unit.Facing = CasualtyPresentation.SpinFacing(Math.Max(0, CasualtyPresentation.SpinStep(frame)));
            if (ShowSpecial(c, unit)) return true;
            var mode = unit.Facing switch { 1 => 0, 3 => 2, _ => 1 };
            unit.Node.Material = _spriteMaterial;
            unit.Node.Texture = FrameTexture(SpriteIndexOf(c), mode, 0);
            unit.Node.FlipH = unit.Facing == 0;
            unit.Node.Position = new Vector2(unit.X, unit.Y - 8);
            unit.Node.ZIndex = UnitZIndex(unit);
            unit.Node.Visible = true;
            return true;
        }

        var facing = CasualtyPresentation.PuffFacing(step);
        var modeIndex = facing switch { 1 => 0, 3 => 2, _ => 1 };
        unit.Node.Material = _spriteMaterial;
        unit.Node.Texture = FrameTexture(63, modeIndex, 0);
        unit.Node.FlipH = facing == 0;
        unit.Node.Position = new Vector2(unit.X, unit.Y - 8);
        unit.Node.ZIndex = UnitZIndex(unit);
        unit.Node.Visible = frame < 61;
        return true;
    }

    // The facing that turns the actor toward what it acts on: the focused target, else the aimed cell.
    private int? TargetFacing()
    {
        if (_view.TargetFocus >= 0 && ActorUnit() is { } actor &&
            _units.TryGetValue(_view.TargetFocus, out var focused))
        {
            var (ax, ay) = actor.DestinationCell;
            var (tx, ty) = focused.DestinationCell;
            var dx = tx - ax;
            var dy = ty - ay;
            // Vertical wins ties: dx 2, dy -2 gives 1, and dx 3, dy 1 gives 0.
            return Math.Abs(dy) >= Math.Abs(dx) ? (dy >= 0 ? 3 : 1) : (dx >= 0 ? 0 : 2);
        }

        if (_view.Stage == ViewStage.Target && ActorUnit() is { } aimer)
        {
            var targets = Targets();
            if (targets.Count == 0) return null;
            var (tx, ty) = targets[Math.Min(_targetIndex, targets.Count - 1)];
            var (ax, ay) = aimer.DestinationCell;
            var dx = tx - ax;
            var dy = ty - ay;
            return Math.Abs(dy) >= Math.Abs(dx) ? (dy >= 0 ? 3 : 1) : (dx >= 0 ? 0 : 2);
        }

        return null;
    }

    // A sprite frame's texture, cut once and cached by sprite, row and frame.
    private Texture2D FrameTexture(int sprite, int variant, int frame)
    {
        if (!_frames.TryGetValue((sprite, variant, frame), out var cut))
        {
            var art = _content.GetMapSprite(sprite);
            // Any row other than 0 or 1 reads Down, and any frame other than 0 reads Frame2.
            // Entries are never removed.
            var set = variant switch { 0 => art.Up, 1 => art.Side, _ => art.Down };
            var index = frame == 0 ? set.Frame1 : set.Frame2;
            cut = Art.SpriteFrame(index);
            _frames[(sprite, variant, frame)] = cut;
        }

        return cut;
    }

    /// <summary>How many cutscenes the battle has shown.</summary>
    public int CutscenesShown => _view.CutscenesShown;

    /// <summary>
    /// How many of the event's lines the screen has shown.
    /// </summary>
    public int CutsceneDialogues => _view.CutsceneDialogues;

    private void UpdateCutscene()
    {
        // The last playback is kept in _cutSeen so the actions it still holds drain on the frame
        // the view's cutscene ends.
        var playback = _view.Cutscene ?? _cutSeen;
        if (playback == null) return;
        foreach (var action in playback.Drain())
        {
            switch (action)
            {
                case BlocksCopiedAction copy:
                    _painter.CopyBlocks(
                        copy.SourceX, copy.SourceY, copy.Width, copy.Height, copy.DestinationX, copy.DestinationY);
                    break;
                case FacingAction facing:
                    // Actions for entities without a sprite are ignored.
                    if (!_units.TryGetValue(facing.Entity, out var turning)) break;
                    turning.Facing = facing.Facing;
                    break;
                // A moved entity walks its sprite along.
                case EntityMovedAction move:
                    if (!_units.TryGetValue(move.Entity, out var walking)) break;
                    MoveEntity(walking, move);
                    break;
                case ScrollAction scroll:
                    _cam.ScrollTo(scroll.BlockX, scroll.BlockY);
                    break;
                // A takeover gives the entity its sprite and the facing of the one it replaces.
                case TakeOverAction give:
                    if (_view.State.Combatants.FirstOrDefault(c => c.Index == give.Entity) is { } reached)
                    {
                        // SpriteIndexOf returns an already assigned sprite unchanged, so only the
                        // first takeover of an entity computes one.
                        _entitySprite[give.Entity] = SpriteIndexOf(reached);
                        if (_units.TryGetValue(give.Previous, out var before) &&
                            _units.TryGetValue(give.Entity, out var after))
                            after.Facing = before.Facing;
                    }

                    break;
            }
        }

        // Once the cutscene ends, the units it placed return to their combatants' cells.
        if (_view.Cutscene is null)
        {
            foreach (var (index, (x, y)) in _cutPlaced)
            {
                if (_units.TryGetValue(index, out var unit) &&
                    _view.State.Combatants.FirstOrDefault(c => c.Index == index) is { } sitting)
                    unit.Place(sitting.X, sitting.Y);
            }

            _cutPlaced.Clear();
            _cutSeen = null;
            // Zero hands the camera back its normal speed.
            _cam.SpeedOverride = 0;
            _cutPortraitWas = false;
            return;
        }

        _cutSeen = playback;
        // Logged once every 24 frames.
        if (CutsceneLog && _tick % 24 == 0)
        {
            GD.Print($"CUTSCENELOG screen frame {_tick}: view ({_cam.X}, {_cam.Y}) destination ({_cam.DestX}, {_cam.DestY}) speed {_cam.SpeedX} follow {playback.Follow} settled {Settled}");
        }

        if (CutsceneLog && playback.DialogueUp && _tick % 2 == 0)
        {
            GD.Print($"CUTSCENELOG screen frame {_tick}: dialogue up, window present {_slides.Present("cut-dialogue")} open {_slides.IsUp("cut-dialogue")}, view scrolling {_cam.IsScrolling}, slides busy {_slides.Busy}");
        }

        _cam.SpeedOverride = playback.CameraSpeed;
        // The first count after the portrait appears is 20 frames. Each later reload draws 30 to
        // 149, since Next(120) yields 0 to 119.
        if (playback.PortraitUp && !_cutPortraitWas) _cutBlink = 20;
        _cutPortraitWas = playback.PortraitUp;
        if (playback.PortraitUp && --_cutBlink == 0) _cutBlink = 30 + _cutBlinkRandom.Next(120);
    }

}
