using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

/// The battle screen. The view drives the turns; this screen draws
/// them and paces them by the frame clock.
public partial class BattleScreen : Node2D, IGameFrameTick {
    /// Leaving a target choice. A give returns to the item list it
    /// came from; any other choice backs out of the item menu too.
    private void CancelTarget()
    {
        // Read before the view cancels, because the second branch below depends on whether this
        // choice was a give.
        var giving = _giveTargeting;
        _view.Cancel();
        if (_view.Stage == ViewStage.Menu && _view.MenuMode == MenuMode.Item)
        {
            if (giving)
            {
                _resumeSub = Sub.ItemList;
                _purpose = ItemPurpose.Give;
                _lastMode = MenuMode.Action;
            }
            else
            {
                // A second cancel backs out of the item menu as well, leaving only the give case
                // inside it.
                _view.Cancel();
            }
        }
        // Cleared on every cancel, whether or not the view landed in the item menu.
        _giveTargeting = false;
    }

    /// The icon of the i-th spell option, or the empty icon (127).
    private int SpellIcon(int i)
    {
        var options = _view.SpellOptions;
        if (i >= options.Count) return 127;
        var icon = IconGraphics.SpellIconNumber(options[i].Spell);
        if (!IconGraphics.HasIcon(icon)) return 127;
        return icon;
    }

    /// The note window: three wrapped lines at the bottom of the screen
    /// until the note runs out.
    private void DrawNote(CanvasItem canvas)
    {
        if (_tick >= _noteUntil || _note.Length == 0) return;
        var lines = SelectionWindows.Wrap(_note, 30);
        while (lines.Count < 3) lines.Add("");
        // Padded or cut to exactly three lines, so the window always has the same height.
        if (lines.Count > 3) lines.RemoveRange(3, lines.Count - 3);
        // Keyed by the three padded lines, so a note with the same wrapped text maps to the same
        // key.
        var key = "note|" + string.Join("\n", lines);
        var texture = Window(key,
            () => BattleWindows.Text(32, lines).Render(Ui, UiPalette, null));
        // Bottom edge held at screen row 224.
        canvas.DrawTexture(texture, new Vector2(0, 224 - texture.GetHeight()));
    }

    /// The battle's pacing, bundled for the soak harness.
    internal SoakBattleProbe SoakProbe(SessionView session)
    {
        var state = _view.State;
        // The active combatant's sprite cell — the slide's destination
        // when one is running, the settled cell otherwise — plus the
        // nearest living enemy.
        var engine = _view.Actor < 0
            ? null
            : state.Combatants.FirstOrDefault(c => c.Index == _view.Actor);
        var unitCell = (engine?.X ?? -1, engine?.Y ?? -1);
        var unit = ActorUnit();
        if (unit is not null) unitCell = unit.DestinationCell;
        (int, int)? foeNearest = null;
        if (engine is not null)
        {
            var best = int.MaxValue;
            foreach (var c in state.Combatants)
            {
                if (!c.IsActive || c.Side == engine.Side) continue;
                // Manhattan distance from the slide's destination, not from the engine's cell.
                var distance = System.Math.Abs(c.X - unitCell.Item1)
                    + System.Math.Abs(c.Y - unitCell.Item2);
                // Ties keep the first foe found; with no active foe the result stays null.
                if (distance >= best) continue;
                best = distance;
                foeNearest = (c.X, c.Y);
            }
        }
        return new SoakBattleProbe(
            state.Battle ?? -1,
            session?.Session.Round ?? -1,
            session?.Session.Phase.ToString() ?? "-",
            session?.Session.Result?.ToString() ?? "-",
            _view.Stage,
            _view.Actor,
            engine is not null && engine.Side == SF2.Core.Battle.Side.Ally,
            InputReady,
            _view.Busy,
            _field.Mode,
            _field.MenuSelection,
            _view.Scene?.Serial ?? -1,
            _view.Cutscene is not null,
            _view.Cutscene?.Waiting ?? false,
            _view.Cutscene?.EventsShown ?? -1,
            unitCell,
            foeNearest,
            state.Combatants.Count(c => c.IsActive && c.Side == SF2.Core.Battle.Side.Ally),
            state.Combatants.Count(c => c.IsActive && c.Side != SF2.Core.Battle.Side.Ally),
            SceneText(),
            SceneKind());
    }

    private string SceneKind()
    {
        var show = _view.Scene;
        if (show is null) return "-";
        var action = show.Action;
        var frame = show.Frame;
        // Combatants from 128 on are enemies.
        var side = action.Actor >= 128 ? "enemy" : "ally";
        // A target equal to the actor reads as self before its side is checked. Example: actor
        // 130, target 3, ranged gives "enemy-on-ally-ranged".
        var onSide = action.Target is { } target ? target == action.Actor ? "self" : target >= 128 ? "enemy" : "ally" : "none";
        return $"{side}-on-{onSide}{(action.Ranged ? "-ranged" : "")}"
            + $"{(frame.DustCloud ? ":dust" : "")}"
            + $"{(frame.SpellToggle != 0 ? ":spell-armed" : "")}"
            + $"{(frame.DialogueOpen ? ":dialogue" : "")}";
    }

    /// The scene being shown — the action, its step plan, and where
    /// the frame stands in that plan — as one fact.
    private string SceneText()
    {
        var show = _view.Scene;
        if (show is null) return "-";
        var action = show.Action;
        // Null steps count as none. Steps of one type are grouped in order of first appearance,
        // and repeats show as Name x count.
        var steps = string.Join(",", (action.Steps ?? [])
            .GroupBy(s => s.GetType().Name)
            .Select(g => g.Count() > 1 ? $"{g.Key}x{g.Count()}" : g.Key));
        var frame = show.Frame;
        return $"[actor {action.Actor} target {action.Target?.ToString() ?? "-"} ranged {action.Ranged} ally {action.SceneAlly?.ToString() ?? "-"} enemy {action.SceneEnemy?.ToString() ?? "-"} "
            + $"steps {steps} | message {frame.Message?.ToString() ?? "-"} arrow {frame.WaitArrow} dust {frame.DustCloud} shaking {frame.Shaking} "
            + $"dialogue {frame.DialogueOpen} finished {frame.Finished} sprites {frame.SpellSprites.Length} spell-countdown {frame.SpellCountdown} spell-toggle {frame.SpellToggle}]";
    }

    /// Where each unit's sprite now stands, for the soak harness's
    /// movement checks. The unit being steered is flagged as such.
    internal IEnumerable<SoakUnit> SoakUnits()
    {
        foreach (var (id, unit) in _units)
            if (unit.Node.Visible || unit.Blinking) // blinking units stay
            {
                // Dying units are left out even while they still blink.
                if (_view.Dying.Contains(id)) continue;
                var steering = id == _view.Actor && _view.Stage == ViewStage.Steer;
                yield return new SoakUnit(
                    id, unit.X, unit.Y, unit.Facing, unit.IsMoving, steering);
            }
    }

    /// The battle's map root, for the soak harness.
    internal Node2D SoakMapRoot => _world;

    /// The battle's window nodes, for the soak harness.
    internal IEnumerable<CanvasItem> SoakWindowNodes =>
        [_windows, _hud];

    /// The material and the two frames of a special sprite, built once
    /// and kept.
    private (ShaderMaterial, Texture2D, Texture2D) SpecialArt(int sprite)
    {
        if (!_specials.TryGetValue(sprite, out var art))
        {
            var special = _content.GetSpecialSprite(sprite);
            var palette = Art.PaletteTexture(_content.BattleMap.Map.Palette, special.Palette);
            art = (FieldMaterial(palette, true),
                Art.SpriteFrame(special.FirstFrame),
                Art.SpriteFrame(special.SecondFrame));
            _specials[sprite] = art;
        }
        return art;
    }

    /// Draws a combatant whose sprite is a special one (240 and up);
    /// false when it is an ordinary walk sprite.
    private bool ShowSpecial(Combatant c, UnitSprite unit)
    {
        var sprite = SpriteIndexOf(c);
        if (sprite < 240) return false;
        var (material, first, second) = SpecialArt(sprite);
        unit.Node.Material = material;
        unit.Node.Texture = unit.AnimCounter > BlinkThreshold ? first : second;
        unit.Node.FlipH = false;
        unit.Node.Position = new Vector2(unit.X - 12, unit.Y - 20 - 8);
        // The row sets the draw order, so lower units draw over higher ones.
        unit.Node.ZIndex = unit.Y / Cell + 1;
        // A blinking unit is hidden while the blink counter is at or past the threshold.
        unit.Node.Visible = !unit.Blinking || _blinkCounter < BlinkThreshold;
        return true;
    }

    public bool WindowsBusy => _slides.Busy;

    /// After a battle scene returns, the walk cycles reset and the
    /// camera jumps to the returning cell, so the next cue reads as it
    /// was left.
    private void ResetAfterScene()
    {
        // Runs once per scene return, keyed on the view's return counter.
        if (_view.SceneReturns == _returnsSeen) return;
        _returnsSeen = _view.SceneReturns;
        // Makes the next turn flight use the activation kind instead of the plain turn return.
        _cursorCold = true;
        foreach (var unit in _units.Values)
        {
            unit.Script = WalkScript.Standing;
            unit.Facing = 3;
            unit.ResetAnimation(unit.EntityIndex + 1);
        }

        // A negative return focus means the scene left no return cell.
        var (cx, cy) = _view.ReturnFocus < 0
            ? (-1, -1)
            : _view.ReturnCell;
        if (cx < 0)
        {
            // Without a return cell, the actor's combatant.
            var actor = _view.State.Combatants.FirstOrDefault(c => c.Index == _view.Actor);
            if (actor is not null) (cx, cy) = (actor.X, actor.Y);
        }
        // With no cell, the walk reset and cold cursor still stand, but the camera and flight are
        // left as they were.
        if (cx < 0) return;
        _cam.JumpTo(cx, cy);
        _previousFocus = (cx, cy);
        _focusActor = -1;
        // The next flight starts fresh.
        _flight = null;
        _flightShown = false;
    }

    /// One cursor flight to the turn's cell. After a scene return the
    /// flight is the activation kind, otherwise the plain turn return.
    private void StartTurnFlight(int cellX, int cellY, (int X, int Y) from)
    {
        var kind = _cursorCold ? CursorFlightKind.ToUnitAfterLoad
            : CursorFlightKind.ToUnit;
        _cursorCold = false;
        var move = CursorFlight.Frames(from, (cellX, cellY), kind);
        _flight = new CursorFlight(from, (cellX, cellY), kind);
        _flightShown = true;
        _flightDelay = 3;
        // A negative count means shots have not started; they start once, and only with a
        // FlightShot handler attached.
        if (_flightShots < 0 && FlightShot != null)
        {
            _flightShots = int.MaxValue;
            _flightShotAge = 0;
        }
        // The arrival waits out the flight, or the fade when the view
        // is busy, whichever is longer.
        _arriveWait = 3 + System.Math.Max(move, _view.Busy ? FadeSettingFlickerOnce : 0);
        _hideCursorWait = -1;
        // Center after travel starts.
        (_focusCell, _focusFrom) = ((cellX, cellY), from);
        _focusWait = 3;
    }

    private void UpdateTargetFocus()
    {
        var focus = _view.TargetFocus;
        if (focus == _targetFocus) return;
        _targetFocus = focus;
        if (focus < 0)
        {
            // Focus lost: the flight ends.
            _flight = null;
            _flightShown = false;
            return;
        }
        var state = _view.State;
        var source = state.Combatants.FirstOrDefault(id => id.Index == _view.Actor);
        var target = state.Combatants.FirstOrDefault(id => id.Index == focus);
        // The new focus is already recorded, so a missing combatant is not retried until the focus
        // changes again.
        if (source is null || target is null) return;
        _flight = new CursorFlight((source.X, source.Y), (target.X, target.Y),
            CursorFlightKind.ToTarget);
        _flightShown = true;
        // Target moves leave at once, with no departure delay.
        _flightDelay = 0;
        _previousFocus = (target.X, target.Y);
    }

    /// One frame of pacing: camera focus, cursor flight, arrival and
    /// the cursor's hiding, then the window slides.
    private void UpdateTiming()
    {
        // Order matters: a scene return clears the flight before a new target focus may start one
        // on the same frame.
        ResetAfterScene();
        UpdateTargetFocus();
        if (_view.Scene is not null) _slides.Clear();
        if (_focusWait > 0 && --_focusWait == 0)
            _cam.FocusCell(_focusCell.Item1, _focusCell.Item2, _focusFrom.Item1, _focusFrom.Item2);
        if (_flight is { } flight)
        {
            if (_flightDelay > 0)
            {
                // Sliding windows hold the departure and push arrival back.
                if (!_slides.Busy) _flightDelay--;
                else _arriveWait++;
            }
            else
            {
                flight.Tick();
            }
        }
        if (_arriveWait > 0 && --_arriveWait == 0)
            _hideCursorWait = KillSpriteY;
        // The cursor is hidden only when no target is focused, since a target flight keeps it
        // shown.
        if (_hideCursorWait > 0 && --_hideCursorWait == 0 && _targetFocus < 0)
        {
            _flight = null;
            _flightShown = false;
        }
        _slides.Frame(_cam.IsScrolling);
    }

    /// The flying cursor's pixel, while it is shown outside a scene.
    private Vector2? FlightPixel()
    {
        if (!_flightShown || _flight is not { } flight || _view.Scene is not null)
            return null;
        // Flight positions are in sixteenths of a pixel; 1600 becomes pixel 100, plus the 12-pixel
        // offset.
        return new Vector2(flight.Position.Item1 / 16f + 12f, flight.Position.Item2 / 16f + 12f);
    }

    private bool FreeLookActive =>
        _view.Stage == ViewStage.Observe && !_view.Busy && !_field.Modal
        && _view.Scene is null && !_pendingField;

    private static PadDirections HeldDirections() => PadInput.CurrentDirections;

    /// Holds a direction on the pad for a few frames.
    private void TapDirection(PadDirections direction)
    {
        PadInput.Hold(Pad.ToButtons(direction), _tapOwner);
        _tapFrames = 3;
    }

    private void UpdateFreeCursor()
    {
        if (!FreeLookActive || _slides.Busy || _field.ShowInfo || _infoClosed)
        {
            _free.Tick(PadDirections.None);
            // A closed info window blocks input for just this one frame.
            _infoClosed = false;
        }
        else
        {
            _free.Tick(HeldDirections());
        }
        if (_tapFrames > 0 && --_tapFrames == 0)
            PadInput.ReleaseHold(_tapOwner);
        (_cursorX, _cursorY) = _free.Cell;
    }

    /// Prints the view's facts once, when the highlights are up and the
    /// camera has settled, or at once when forced.
    private void PrintViewFacts(bool force = false)
    {
        // Printed at most once; nothing here clears the flag.
        if (_viewFactsPrinted) return;
        if (!force
            && (_view.Highlights.Count == 0 || _arriveWait > 0 || _focusWait > 0 || _cam.IsScrolling))
            return;
        _viewFactsPrinted = true;
        var (viewX, viewY) = _cam.Pixel;
        var combatants = string.Join(";", _view.State.Combatants
            .Where(c => c.IsActive && c.X >= 0)
            .Select(c => $"({c.X},{c.Y})"));
        var pulse = string.Join(";", _view.Highlights.Select(h => $"({h.X},{h.Y})"));
        var neutrals = string.Join(";", _neutrals.Select(n =>
            $"({n.Entity.X},{n.Entity.Y}):{n.Entity.MapSprite}:{(n.State.Lying ? "lying" : n.State.Immersed ? "immersed" : "standing")}"));
        var animated = string.Join(";", _painter.AnimatedBlocks.Select(b => $"({b.Item1},{b.Item2})"));
        GD.Print($"SF2 view: battle {_view.State.Battle}, view ({viewX},{viewY}), area {_areaWidth}x{_areaHeight}, "
            + $"combatants [{combatants}], pulse [{pulse}], animated {_painter.AnimatedBlocks.Count} [{animated}], neutrals [{neutrals}]");
    }
}
