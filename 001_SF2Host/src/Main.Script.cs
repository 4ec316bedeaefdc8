using System;
using System.Globalization;
using System.Linq;
using Godot;
using Environment = System.Environment;
using Side = SF2.Core.Battle.Side;
using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Data.Graphics;
using SF2.Core.Sound;
using SF2.Core.Text;
using SF2.Core.Field;
using SF2.Host.Battle;
using SF2.Host.Camp;
using SF2.Host.Field;
using SF2.Host.Intro;
using SF2.Host.Options;
using SF2.Host.Audio;
using SF2.Host.Services;
using SF2.Host.Title;

namespace SF2.Host;

/// <summary>The client's root node: its screens, the battle music and the scripted input.</summary>
public partial class Main : Node2D, IGameFrameTick
{
    // How the battle's scene plays: its animations, backgrounds, names and
    // spell and invocation graphics, all taken from the ROM content.
    private static SceneMotion SceneMotionFor(RomContent content) => new(
        content.SceneAnimations, content.Fade, content.Text,
        content.SceneGraphics,
        c => c.Side != Side.Ally
            ? content.EnemyName(c.EnemyType!.Value)
            : c.Name ?? $"ALLY {c.Index}",
        i => i >= 0 && i < content.BattleData.Spells.Names.Length
            ? content.BattleData.Spells.Names[i] : "",
        i => i >= 0 && i < content.BattleData.Items.Length
            ? content.BattleData.Items[i].Name.Replace('\r', ' ') : "",
        i => i >= 0 && i < content.ClassNames.Count ? content.ClassNames[i] : "",
        i => content.SpellTilesets[i],
        content.SpellTables,
        i => content.BackgroundEnemySwitch[i] != 0,
        i => content.Invocations[i],
        content.InvocationLayout,
        content.InvocationMirrorLayout);

    private void ShowBattle(RomContent content, IBattleView view, string? note)
    {
        // Removing the old battle screen also clears _session and _view, so this has to run before
        // they are set below.
        RemoveBattleScreen();
        // A battle replaces the camp, which is removed from the tree and freed.
        if (_camp != null)
        {
            RemoveChild(_camp);
            _camp.QueueFree();
            _camp = null;
        }
        // This is null when the view is not a SessionView; _view keeps it either way.
        _session = view as SessionView;
        _view = view;
        _cutFrames = 0;
        // The track follows the map: the area music at the tile of the
        // combatant who names the ground, turned into the battle's music.
        BattleState battle = view.State;
        // Hero 0 at his square when he is on the board - otherwise the first
        // active ally.
        Combatant host = battle.Combatants.FirstOrDefault(c => c.Index == 0 && c.X >= 0)
            ?? battle.Combatants.First(c => c.Side == Side.Ally && c.IsActive);
        // The host's square is relative to the battle area, so the map tile adds the area's
        // corner: an area at (10,4) and a host at (3,2) read tile (13,6).
        int area = SF2.Core.Sound.MapMusic.MusicAt(
            content.MapAreas, battle.Area.X + host.X, battle.Area.Y + host.Y);
        // The command is the one for a battle.
        SoundCommand command = BattleMusic.PlayMapMusic(area, inBattle: true);
        GD.Print($"SF2 music: map {battle.Map}, area music {area:X2} -> battle music {command.Command:X2} "
            + $"(combatant 0 at {host.X},{host.Y}).");

        GD.Print($"MUSIC {command.Command:X4}");
        // With no audio the music is not played, but the screen below still gets the command.
        _audio?.Play(command);
        _screen = new BattleScreen();
        AddChild(_screen);
        _screen.StartNote = note;
        // Either the debug-log or the readonly switch turns the log on.
        _screen.ShowLog = _args.ContainsKey("debug-log") || _args.ContainsKey("readonly");
        _screen.Overview = _args.ContainsKey("overview");
        _screen.Audio = _audio;
        _screen.Music = command;
        // The screen is added to the tree and given its options before Setup runs.
        _screen.Setup(view, content, _shader);
        GD.Print($"SF2 host: battle {view.State.Battle}, map {view.State.Map}, "
            + $"area {content.BattleMap.Area.Width}x{content.BattleMap.Area.Height}, "
            + $"{view.State.Combatants.Count(c => c.IsActive)} combatants on the field.");
    }

    /// <summary>
    /// Session and view are cleared even when there is no battle screen.
    /// </summary>
    private void RemoveBattleScreen()
    {
        if (_screen != null)
        {
            RemoveChild(_screen);
            _screen.QueueFree();
            _screen = null;
        }
        _session = null;
        _view = null;
    }

    // Comma separated steps: a key letter (UDLRCBA) with an optional count,
    // Wn a wait of n frames, WH/WS/WV/WC:name waits for a screen state,
    // S:name a screenshot once the screen has settled, N:name one at once,
    // V:name a map's view, P:/PN:/PF:/M: pad steps, T: touch steps, J: joy
    // steps, H: a button hold, G:XxY a walk to a field tile and X: steering.
    private void ParseScript(string script)
    {
        _scriptWait = MusicWitch;    // let the title shoot draw itself before the first key
        foreach (string step in script.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (step.StartsWith("S:"))
            {
                // a shot waits until the screen has settled
                _script.Enqueue("WS");
                // Every S: shot is queued behind its own WS, so it waits for the screen to settle.
                _script.Enqueue(step);
            }
            else if (step == "WH")
                _script.Enqueue(step);    // wait until the hub screen is up
            else if (step == "WV")
                _script.Enqueue(step);    // wait until a menu's highlight blinks
            else if (step.StartsWith("WC:"))
                _script.Enqueue(step);    // press Confirm until the screen is the named step
            else if (step.StartsWith("N:"))
                _script.Enqueue(step);
            else if (step[0] == 'W')
                _script.Enqueue(step);
            else if (step.StartsWith("P:") || step.StartsWith("PN:") || step.StartsWith("PF:")
                || step.StartsWith("M:") || step.StartsWith("T:")
                || step.StartsWith("H:") || step.StartsWith("J:"))
                _script.Enqueue(step);    // planned pad sequence (slow/fast), or a multi-button hold (H)
            else if (step.StartsWith("G:"))
                _script.Enqueue(step);    // walk toward a field tile, watching the arrival
            else if (step.StartsWith("V:"))
                _script.Enqueue(step);
            else if (step.StartsWith("X:"))
                _script.Enqueue(step);    // steer a direction through the gameport
            else
            {
                // Every letter is its own key: U/D/L/R move, C confirms,
                // A asks for info and B cancels; a number after it repeats it.
                if ("UDLRCBA".IndexOf(step[0]) < 0)
                {
                    // Every prefixed step is tested above, so only plain key letters get this far.
                    throw new ArgumentException($"Unknown script step '{step}'.");
                }
                // "R3" queues three separate R presses, and "C0" queues none.
                int times = step.Length > 1
                    ? int.Parse(step[1..], CultureInfo.InvariantCulture) : 1;
                for (int i = 0; i < times; i++)
                {
                    _script.Enqueue(step[0..1]);
                }
            }
        }
    }

    // What the current screen tells the script: whether its motion has played
    // out, whether it is busy, and whether it takes input.
    private bool ScreenSettled =>
        _logo != null ? true : _intro != null ? true
        : _gameScreen != null ? _gameScreen.Settled
        : _title != null ? _title.Settled
        : _witch != null ? _witch.Settled
        : _services != null ? _services.Settled
        : _fieldScreen != null ? _fieldScreen.Settled
        : (_camp?.Settled ?? _screen!.Settled);

    /// <summary>
    /// This uses the same order as ScreenSettled. The logo, intro and service screens never count
    /// as busy, and with no screen at all the final _screen! dereference throws.
    /// </summary>
    private bool ScreenBusy =>
        _logo != null ? false : _intro != null ? false
        : _gameScreen != null ? _gameScreen.Busy
        : _title != null ? _title.Busy
        : _witch != null ? _witch.Busy
        : _services != null ? false : _fieldScreen != null ? _fieldScreen.Busy
        : (_camp?.Busy ?? _screen!.Busy);

    private bool ScreenInputReady =>
        _logo != null ? true : _intro != null ? true
        : _gameScreen != null ? _gameScreen.InputReady
        : _title != null ? _title.InputReady
        : _witch != null ? _witch.InputReady
        : _services != null ? _services.InputReady : _fieldScreen != null ? _fieldScreen.InputReady
        : (_camp?.InputReady ?? _screen!.InputReady);

    /// <summary>
    /// The logo ignores presses, the camp takes them directly, and every other screen reads them
    /// from the injected pad.
    /// </summary>
    private void ScreenPress(Command command)
    {
        if (_logo != null)
        {
            return;
        }
        else if (_camp != null)
        {
            _camp.Press(command);
        }
        else PadInput.Inject(command);
    }

    private void RunScript()
    {
        // Each call uses up one frame of the wait before anything else, so holds and steps never
        // start during a wait.
        if (_scriptWait > 0)
        {
            _scriptWait--;
            return;
        }
        // While a hold runs, the queue does not advance.
        if (_holdFrames > 0)
        {
            return;    // an H: hold is overlaying the queue's own key state
        }
        if (!_script.TryPeek(out string? step))
        {
            return;
        }
        if (step.StartsWith("H:"))
        {
            // H:buttons:frames holds a '+'-joined set of buttons
            // (U D L R A B C START) for the given frames.
            string[] parts = step[2..].Split(':');
            // The step is dequeued before its buttons are read, so a bad button throws with the
            // step already gone.
            _script.Dequeue();
            if (parts[0] == "0")
            {
                // H:0 releases the hold.
                PadInput.ReleaseHold(null);
                _scriptWait = 1;
                return;
            }
            PadButtons buttons = PadButtons.None;
            foreach (string level in parts[0].Split('+'))
            {
                // "U+R" holds Up and Right together.
                buttons |= level switch
                {
                    "U" => PadButtons.Up,
                    "D" => PadButtons.Down,
                    "L" => PadButtons.Left,
                    "R" => PadButtons.Right,
                    "A" => PadButtons.A,
                    "B" => PadButtons.B,
                    "C" => PadButtons.C,
                    "START" => PadButtons.Start,
                    _ => throw new ArgumentException($"Unknown button in script step '{step}'."),
                };
            }
            PadInput.Hold(buttons, PadInput.ScriptHold);
            _holdFrames = int.Parse(parts[1], CultureInfo.InvariantCulture);
            _scriptWait = 1;
            return;
        }
        if (step == "WH")
        {
            // With no camp, HubOpen reads as false, and the step moves on after 40000 frames
            // anyway.
            if (!(_camp?.HubOpen == true) && ++_settleWaited <= 40_000)
                return;
            _script.Dequeue();
            _settleWaited = 0;
            _scriptWait = 2;    // the screen's first render
            return;
        }
        if (step == "WS")
        {
            // Wait, at most 4000 frames, until the screen has settled and is
            // no longer busy.
            if (!ScreenSettled || ScreenBusy)
            {
                // After 4000 frames the step ends unsettled, and the shot queued behind it is
                // still taken.
                if (++_settleWaited <= 4_000)
                    return;
            }
            _script.Dequeue();
            _settleWaited = 0;
            _scriptWait = 2;    // a screenshot's first render
            return;
        }
        if (step.StartsWith("WC:"))
        {
            // Press Confirm whenever the screen takes input, until the named
            // screen is up.
            string target = step[3..];
            // "Field" means the game screen is up, and any other name is matched against the
            // new-game screen's step.
            if (target == "Field" ? _gameScreen != null : _witch != null && _witch.StepName == target)
            {
                _script.Dequeue();
                _settleWaited = 0;
                _scriptWait = 2;    // a screenshot's first render
                return;
            }
            // Because of the short-circuit, the counter only rises on frames that take input, so
            // it counts presses. A screen that never takes input keeps this step waiting with no
            // limit.
            if (!ScreenInputReady || ++_settleWaited > 4_000)
            {
                // After 4000 tries give up and log the screen that is up
                if (_settleWaited > 4_000)
                {
                    GD.Print($"SCRIPT: WC:{target} gave up with the screen "
                        + $"at {(_witch != null ? _witch.StepName : _gameScreen != null ? "Field" : "the title")}");
                    _script.Dequeue();
                    _settleWaited = 0;
                    _scriptWait = 2;
                }
                return;
            }
            ScreenPress(Command.Confirm);
            _scriptWait = 4;
            return;
        }
        if (step == "WV")
        {
            // Wait, at most 40 frames, until the new-game screen's highlight
            // is visible.
            if (_witch != null && !_witch.HighlightVisible && ++_settleWaited <= 40)
                return;
            _script.Dequeue();
            _settleWaited = 0;
            _scriptWait = 0;    // hands straight to S: below
            return;
        }
        if (step.StartsWith("G:"))
        {
            // G:XxY walks toward a field tile one step at a time, across
            // first, then up or down; it ends on arrival, when the map
            // changes, or after 900 tries.
            string[] parts = step[2..].Split('x');
            int goalX = int.Parse(parts[0], CultureInfo.InvariantCulture);
            int goalY = int.Parse(parts[1], CultureInfo.InvariantCulture);
            FieldEntity pawn = _gameScreen?.Session.State.Field?.Entities[0]
                ?? throw new InvalidOperationException(
                    "G: steps are for the story's field, and there is no field here.");
            GameScreen walking = _gameScreen!;
            // The map the walk started on: leaving it ends the walk too.
            if (_walkMap < 0)
                _walkMap = walking.Session.State.Saved.Map;
            if ((pawn.X == goalX && pawn.Y == goalY)
                || walking.Session.State.Saved.Map != _walkMap)
            {
                _script.Dequeue();
                _keyWaited = 0;
                _walkMap = -1;
                _scriptWait = 2;
                return;
            }
            // Tries count every call past the waits, including those where the screen is not
            // ready.
            if (++_keyWaited > 900)
            {
                GD.Print($"SCRIPT: G:{goalX}x{goalY} gave up at ({pawn.X},{pawn.Y})");
                _script.Dequeue();
                _keyWaited = 0;
                _walkMap = -1;
                _scriptWait = 2;
                return;
            }
            if (!ScreenInputReady)
                return;
            // From (3,5) to (5,2) the walk presses Right twice, then Up three times.
            Command choice = pawn.X != goalX
                ? (pawn.X < goalX ? Command.Right : Command.Left)
                : (pawn.Y < goalY ? Command.Down : Command.Up);
            ScreenPress(choice);
            // The walk waits 15 frames between steps.
            _scriptWait = 15;
            return;
        }
        // Key, pad, touch, joy and steering steps wait, at most 600 frames,
        // until the screen takes input; a release (P:0, M:0, T:0 or a J: step
        // ending in :0) and a PN: step go ahead regardless.
        bool keyIdle = ScreenInputReady;
        // A release goes ahead even when the screen is not ready, so a held pad is not left down.
        if (!keyIdle && (step == "P:0" || step == "M:0" || step == "T:0"))
            keyIdle = true;
        // && binds tighter than ||, so only a J: step ending in ":0" bypasses the wait.
        bool stepInput = keyIdle || step.StartsWith("PN:") || step.StartsWith("J:") && step.EndsWith(":0");
        // W, S, N and V steps are not in this list, so they never wait for input.
        if (step[0] is 'A' or 'B' or 'C' or 'D' or 'J' or 'L' or 'M' or 'P' or 'R' or 'T' or 'U' or 'X'
            && !stepInput && ++_keyWaited < 600)
            return;
        // After 600 frames the step runs whether the screen is ready or not.
        _keyWaited = 0;
        _script.Dequeue();
        if (Environment.GetEnvironmentVariable("SF2_SCRIPT_LOG") == "1")
        {
            GD.Print($"SCRIPTLOG frame={_frame} step={step}");
        }
        if (step.StartsWith("S:") || step.StartsWith("N:"))
        {
            // Both prefixes are two characters long. The settling wait for S: was already queued
            // by ParseScript.
            Shot(step[2..]);
        }
        else if (step[0] == 'W')
        {
            // WH, WS, WV and WC: are handled above, so only Wn gets here; "W30" waits 30 frames.
            _scriptWait = int.Parse(step[1..], CultureInfo.InvariantCulture);
        }
        else if (step.StartsWith("V:"))
        {
            MapShots(step[2..]);
        }
        else if (step.StartsWith("PF:"))
        {
            // PF: is played as a P: step, with no wait after it
            PadStep("P:" + step[3..]);
        }
        else if (step[0] is 'M' or 'P')
        {
            // PN: differs from P: only in skipping the input wait above.
            PadStep(step.StartsWith("PN:") ? "P:" + step[3..] : step);
            _scriptWait = 3;
        }
        else if (step[0] == 'T')
        {
            TouchStep(step);
            _scriptWait = 3;
        }
        else if (step[0] == 'J')
        {
            JoyStep(step);
            _scriptWait = 3;
        }
        else if (step[0] == 'X')
        {
            // Steering only drives the battlefield, so any other screen being up is an error.
            if (_services != null || _camp != null || _witch != null || _title != null || _fieldScreen != null)
            {
                throw new InvalidOperationException(
                    "X: steps are for the battlefield's steering, not the service, camp, new-game or field screens.");
            }
            PadInput.Inject(Pad.ToButtons(Directions(step[2..])));
            _scriptWait = 13;
        }
        else
        {
            Command command = step[0] switch
            {
                'U' => Command.Up,
                'D' => Command.Down,
                'L' => Command.Left,
                'R' => Command.Right,
                'C' => Command.Confirm,
                'A' => Command.Info,
                _ => Command.Cancel,
            };
            ScreenPress(command);
            // a direction waits 13 frames for the move, the other keys 4
            _scriptWait = command <= Command.Right ? 13 : 4;
        }
    }

    // One game frame: the foreign pad's feed when due, then the physics
    // frame, timed by Perf.
    public void GameFrame()
    {
        // A _foreignPadFrames of 0 turns the feed off; a value of 4 feeds on frames 0, 4, 8 and so
        // on.
        if (_foreignPadFrames > 0 && _frame % _foreignPadFrames == 0)
            ForeignPad();
        Perf.FrameLine(_frame);
        long t = Perf.Start();
        // The finally keeps the frame's timing recorded and flushed even when PhysicsFrame throws.
        try { PhysicsFrame(); }
        finally { Perf.End("main", t); if (Perf.IsFlushFrame(_frame)) Perf.Flush(); }
    }

    // The screen that is up, the first one found in this order.
    private object? ScreenToken =>
        (object?)_logo ?? _intro ?? (object?)_menu ?? _title ?? (object?)_witch
        ?? _camp ?? (object?)_services ?? _fieldScreen ?? (object?)_screen ?? _gameScreen;
}
