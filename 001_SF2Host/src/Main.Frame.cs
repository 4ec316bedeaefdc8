/*
 * Runs one host tick: PhysicsFrame advances the frame counter and then, in a fixed order, handles
 * screen changes, auto start, pending story data, timed input holds, the soak and script steps,
 * periodic screenshots, the field's quit request, the marathon end-of-battle fade and finally the
 * smoke-run report and quit. The helpers below turn script steps into injected joypad and touch
 * events. _padButton, _padFace, _padAxis and _joyHeld remember what a step left held, so the next
 * step can release it before pressing anything new. Shot and MapShots write PNGs into the --shots
 * directory and record their names in _saved for the final reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Graphics;
using SF2.Core.Field;
using SF2.Core.Field.Events;
using SF2.Core.Game;
using SF2.Core.Sound;
using SF2.Host.Battle;
using SF2.Host.Field;
using SF2.Host.Marathon;
using SF2.Import;

namespace SF2.Host;

public partial class Main : Node2D, IGameFrameTick
{
    private void PhysicsFrame()
    {
        // The counter goes up first, so every check and log line later in this tick sees the same,
        // new frame number.
        _frame++;
        // PadInput is told once per change of ScreenToken, because the cached _screenToken is
        // updated at the same time.
        if (ScreenToken != _screenToken)
        {
            _screenToken = ScreenToken;
            PadInput.ScreenChanged();
        }
        // This runs once: _storyFieldReady latches true on the first frame the game screen reports
        // InputReady, so story.ready is printed a single time.
        if (Perf.Enabled && !_storyFieldReady && _gameScreen is { InputReady: true })
        {
            _storyFieldReady = true;
            GD.Print($"SF2 PERF story.ready frame={_frame}");
        }
        // A value of -1 means auto start is off; resetting it to -1 before the invoke makes the
        // title's OnStart fire only once.
        if (_autoStartAt >= 0 && _frame >= _autoStartAt)
        {
            _autoStartAt = -1;
            _title?.OnStart?.Invoke();
        }
        // The flag is cleared before StoryData runs, so a throw is not retried every frame, and
        // the finally block clears the witch notice either way.
        if (_storyPending && _witch != null)
            try { _storyPending = false; StoryData(); }
            finally { _witch.Notice = null; }
        // The prefix decrement releases the hold on the tick it reaches zero: 3 becomes 2, then 1,
        // then 0 on the third frame. Zero or negative values never release.
        if (_holdFrames > 0 && --_holdFrames == 0) PadInput.ReleaseHold(null);
        SoakFrame();
        RunScript();
        // Cutscene shots are taken only without the services screen. _cutFrames counts frames
        // while a cutscene exists, so with _cutShotEvery 30 the shots fall on frames 0, 30 and 60,
        // with five-digit names and a "-waiting" suffix while the cutscene waits.
        if (_services == null && _cutShotEvery > 0 && _view?.Cutscene != null)
        {
            if (_cutFrames % _cutShotEvery == 0)
                Shot($"cutscene-f{_cutFrames:D5}{(_view.Cutscene.Waiting ? "-waiting" : "")}");
            _cutFrames++;
        }
        if (_services == null && _sceneShotEvery > 0) SceneShots();
        if (_services == null && _sceneFrameEvery > 0)
        {
            // With no battlescene shown the count is reset, so the next scene is numbered from
            // frame 0 again.
            if (_view?.Scene is not { } scene) _sceneFrameCount = 0;
            else
            {
                if (_sceneFrameCount % _sceneFrameEvery == 0)
                {
                    Shot($"scene-f{_sceneFrameCount:D4}");
                    // The log line lists enemy plane rows, background X and the spell sprites
                    // sorted by Index, each as position, size and a three-digit hex tile, with m
                    // and f flags for mirror and flip.
                    GD.Print($"SCENE FRAME {_sceneFrameCount} rows {string.Join(",", scene.Frame.EnemyPlaneRows)} " +
                        $"bg {scene.Frame.BackgroundX} sprites " + string.Join(" ",
                        scene.Frame.SpellSprites.OrderBy(s => s.Index)
                            .Select(s => $"{s.Index}:{s.X},{s.Y},{s.Width},{s.Height},{s.Tile:X3}" +
                                        $"{(s.Mirror ? "m" : "")}{(s.Flip ? "f" : "")}")));
                }
                _sceneFrameCount++;
            }
        }
        // The field machine asked to quit: a running story or marathon battle is suspended first.
        if (_services == null && _title == null && _witch == null && _screen is { Field.QuitRequested: true })
        {
            // The branches are checked in order (story screen, marathon, plain quit). Each stops
            // the audio, quits the tree and returns, so nothing else runs this tick.
            if (_gameScreen != null)
            {
                var gsResult = _gameScreen.SuspendBattle();
                GD.Print($"STORY: battle {gsResult.Saved.Battle} suspended into {_marathonSave}, the run exits.");
                _audio?.Stop();
                GetTree().Quit();
                return;
            }
            if (_marathon != null)
            {
                var suspended = _marathon.SuspendBattle();
                // The marathon suspension is written to _marathonSave before quitting, and
                // _suspends counts it for the marathon report.
                MarathonHost.Write(_marathonSave, suspended);
                _suspends++;
                if (_screen != null) _screen.Quitting = true;
                GD.Print($"MARATHON: battle {suspended.Saved.Battle} suspended into {_marathonSave}, the demo exits.");
                _audio?.Stop();
                GetTree().Quit();
                return;
            }
            GD.Print("QUIT: suspend confirmed, the demo exits.");
            if (_screen != null) _screen.Quitting = true;
            _audio?.Stop();
            GetTree().Quit();
            return;
        }
        // _endPhase drives the end of a battle: 0 is idle, 1 waits for _nextAt, and 2 fades out.
        // The branches are tested from phase 2 down, so a tick moves at most one phase forward.
        if (_marathon is { } marathon)
        {
            // The fade is ticked before any branch reads its Active flag, so a fade that finishes
            // this frame is seen on the same tick.
            _endFade?.Tick(_frame);
            // _endFading marks the fade in after the camp has come up; it is cleared and logged
            // once, when that fade stops.
            if (_endFading && _endFade is { Active: false })
            {
                _endFading = false;
                GD.Print($"MARATHON FADE: in done (frame {_frame}), the overlay is clear: {!_endFade.Drawn}");
            }
            // The fade out reached black: the battle ends, the camp comes up on the black screen and fades in.
            if (_endPhase == 2 && _endFade is { Active: false })
            {
                _endPhase = 0;
                // The overlay stays black while EndBattle runs and the camp is built, so neither
                // change shows on screen before the fade in.
                _endFade.HoldBlack();
                GD.Print($"MARATHON FADE: out reached black after {_endFade.Frames} frames (frame {_frame}), the battle ends on black");
                // Only the first BattleEnded event is used, for its exit. When there is none, exit
                // is null and the log prints blanks through the null-conditional accesses.
                var exit = marathon.EndBattle().OfType<SF2.Core.Game.BattleEnded>().FirstOrDefault()?.Exit;
                var progress = marathon.State.Marathon;
                GD.Print($"MARATHON: {progress?.LastOutcome} at battle {exit?.Battle}, now {marathon.Mode}, before battle {progress?.NextBattle} (frame {_frame}), " +
                    $"retries {progress?.Retries}, won [{string.Join(",", progress?.Won ?? Array.Empty<int>())}], gold {marathon.State.Saved.Gold}, " +
                    $"placement map {exit?.Placement.Map} ({exit?.Placement.X},{exit?.Placement.Y}) facing {exit?.Placement.Facing?.ToString() ?? "-"}");
                // GameMode.Finished after EndBattle means no battle is left in the schedule, so
                // the run quits instead of opening the camp.
                if (marathon.Mode == GameMode.Finished)
                {
                    GD.Print("MARATHON COMPLETE: the schedule's last battle is won, the run is over.");
                    _audio?.Stop();
                    GetTree().Quit();
                    return;
                }
                // The camp is shown on the held black screen, then FadeIn starts, and _endFading
                // makes the branch above report when it ends.
                ShowMarathonCamp();
                _endFade.FadeIn(_frame);
                _endFading = true;
                GD.Print($"MARATHON FADE: camp up on black (frame {_frame}), fading in");
            }
            else if (_endPhase == 1 && _frame >= _nextAt)
            {
                // Phase 2 starts the fade out and its sound. _nextAt goes back to -1 because its
                // wait has been used.
                _endPhase = 2;
                _nextAt = -1;
                _endFade!.FadeOut(_frame, false);
                _audio?.Play(BattleSounds.BattlesceneFadeOut());
                GD.Print($"MARATHON FADE: out begins (frame {_frame})");
            }
            else if (marathon.Mode == GameMode.Battle && _endPhase == 0 && _view is SessionView { Session.Phase: BattlePhase.Finished } result && !result.Busy)
            {
                // The battle screen is disabled so the picture stays frozen. The fade is created
                // once, from the content of the current battle (or battle 1 when State.Battle is
                // null), and reused later; AddChild runs only when it has no parent yet.
                if (_screen != null) _screen.ProcessMode = ProcessModeEnum.Disabled;
                _endFade ??= new EndFade(Content(result.Session.State.Battle ?? 1).Fade);
                if (_endFade.GetParent() == null) AddChild(_endFade);
                _endPhase = 1;
                // The fade out waits _flowDelay frames, truncated to int: at frame 1000 with a
                // delay of 30, phase 1 hands over at frame 1030.
                _nextAt = (int)(_frame + _flowDelay);
                GD.Print($"MARATHON: battle {result.Session.State.Battle} {result.Session.Result} (frame {_frame}) -> " +
                    $"fade to black, then " + (result.Session.Result == BattleOutcome.Victory ? "the camp and the next battle" : "the camp and the retry"));
            }
        }
        // Outside marathon and story runs, a finished battle only disables the screen. The
        // ProcessMode test keeps this from repeating on later ticks.
        if (_marathon == null && _gameScreen == null && _screen is { ProcessMode: not ProcessModeEnum.Disabled } && _view is SessionView { Session.Phase: BattlePhase.Finished } result3 && !result3.Busy)
        {
            _screen.ProcessMode = ProcessModeEnum.Disabled;
            GD.Print($"BATTLE: battle {result3.Session.State.Battle} {result3.Session.Result} (frame {_frame}), the picture is held where the last action left it");
        }
        // A smoke run ends once _quitAt is reached and the script is empty. The first matching
        // branch prints its report and quits: sound test, story, services, title or witch, camp,
        // field view, no screen, then battle.
        if (_frame >= _quitAt && _script.Count == 0)
        {
            if (_soundTest != null)
            {
                GD.Print(_soundTest.Report());
                _soundTest.Stop();
                // The sound test quits with an explicit exit code 0 after printing its report and
                // stopping.
                GetTree().Quit(0);
                return;
            }
            if (_gameScreen != null)
            {
                // The story save is written only when a story session exists and a save-story
                // argument was given; its path goes through ProjectPath.
                if (_storySession != null && _args.TryGetValue("save-story", out var storySavePath))
                    WriteStorySave(ProjectPath(storySavePath));
                GD.Print($"SMOKE STORY: {_gameScreen.Report()}");
                if (_touch != null) GD.Print($"SMOKE TOUCH: {_touch.Report()}");
                if (_audio != null) GD.Print(_audio.Report());
                GD.Print($"SMOKE OK: story mode, {_frame} frames, {_saved.Count} screenshots {string.Join(",", _saved)}, {_gameScreen.Report()}");
                _audio?.Stop();
                GetTree().Quit();
                return;
            }
            if (_services != null)
            {
                GD.Print($"SMOKE SERVICES: {_services.Report()}");
                GD.Print($"SMOKE OK: {_frame} frames, {_saved.Count} screenshots {string.Join(",", _saved)}, services finished {_services.Finished}");
                _audio?.Stop();
                GetTree().Quit();
                return;
            }
            if (_title != null || _witch != null)
            {
                GD.Print($"SMOKE OK: the title and witch screens, {_frame} frames, {_saved.Count} screenshots {string.Join(",", _saved)}, " +
                    $"title {_title != null}, witch {_witch != null}, state {(_witch?.State is { } state ? $"map {state.Saved.Map}" : "none")}");
                _audio?.Stop();
                GetTree().Quit();
                return;
            }
            // The marathon report does not return, so a marathon run continues into the camp,
            // field or battle branches below.
            if (_marathon != null) PrintMarathonReport();
            if (_camp != null)
            {
                // Quitting is set before any report is read.
                _camp.Quitting = true;
                GD.Print($"SMOKE CAMP: services opened {_camp.ServicesOpened}, actions {_camp.ActionsMade}, messages {_camp.MessagesShown}, " +
                    $"questions {_camp.QuestionsAsked}, saves {_camp.SavesMade}, caravan open {_camp.CaravanOpened}, closed {_camp.CaravanClosed}, " +
                    $"next battle requested {_camp.NextBattleRequested}");
                GD.Print(_camp.Report());
                if (_audio != null) GD.Print(_audio.Report());
                GD.Print($"SMOKE OK: camp, {_frame} frames, {_saved.Count} screenshots {string.Join(",", _saved)}, battle {_camp.Battle}");
                _audio?.Stop();
                GetTree().Quit();
                return;
            }
            if (_fieldScreen != null)
            {
                _fieldScreen.Quitting = true;
                var menuLine = _fieldScreen.MenuReport();
                if (!string.IsNullOrEmpty(menuLine)) GD.Print($"SMOKE FIELD MENU: {menuLine}");
                GD.Print($"SMOKE FIELD VIEW: {_fieldScreen.Report()}");
                GD.Print($"SMOKE OK: field view, {_frame} frames, {_saved.Count} screenshots {string.Join(",", _saved)}, " +
                    $"settled {_fieldScreen.Settled}");
                if (_audio != null) GD.Print(_audio.Report());
                _audio?.Stop();
                GetTree().Quit();
                return;
            }
            // No battle screen at this point means no battle was started, so only the picker line
            // is printed.
            if (_screen == null)
            {
                GD.Print($"SMOKE OK: no battle started, {_frame} frames, the ROM picker is open.");
                GetTree().Quit();
                return;
            }
            // In the battle report, each optional part yields null when its pattern fails, and
            // string concatenation drops it.
            _screen.Quitting = true;
            var field = _screen.Field;
            GD.Print($"SMOKE FIELD: minimaps {field.MapsOpened}, settings screens {field.SettingsOpened} (changes {field.SettingsChanged}), quit prompts {field.QuitPrompts}");
            if (_touch != null) GD.Print($"SMOKE TOUCH: {_touch.Report()}");
            if (_audio != null) GD.Print(_audio.Report());
            GD.Print($"SMOKE OK: {_frame} frames, {_saved.Count} screenshots {string.Join(",", _saved)}, cursor {_screen.Cursor}, ai turns shown {_screen.AiTurnsShown}, target moves {_screen.TargetMoves}, " +
                $"battlefield menu opened {_screen.Field.MenusOpened}, members list {_screen.Field.ListsOpened}, member screens {_screen.Field.ScreensOpened}, " +
                $"spell windows {_screen.SpellWindowsOpened}, level choices {_screen.LevelChoicesOpened}, item action menus {_screen.ItemMenusOpened}, item windows {_screen.ItemWindowsOpened}, battlescenes shown {_screen.ScenesShown}, animated battlescenes shown {_session?.AnimatedScenesShown ?? 0} (last idle one: {_session?.LastNotAnimated}), spell battlescenes animated {_session?.SpellScenesShown ?? 0}, " +
                $"equips {_screen.EquipsMade}, drops {_screen.DropsMade}, gives {_screen.GivesMade}, lower-level casts {_screen.LowerLevelCasts}, steered unit facing {_screen.ActorFacing}, turns in place {_screen.TurnsInPlace}, cutscenes shown {_view.CutscenesShown}, cutscene textboxes {_view.CutsceneDialogues}" +
                (_session is { CutscenesShown: > 0 } c ? $", cutscene events {c.CutsceneEvents}, block copies {c.CutsceneBlockCopies}, facings {c.CutsceneFacings}, moves shown as jumps {c.CutsceneMoves}, not drawn [{string.Join(" ", c.CutsceneNotShown)}]" : null) +
                (_session is { ScenesRefused: > 0 } r ? $", battlescenes refused {r.ScenesRefused} ({r.LastRefusal})" : null) +
                $", battle {_view.State.Battle}, final prompt \"{_view.Prompt}\"" +
                (_view.Log.LastOrDefault(l => l.StartsWith("Not supported yet")) is { } refusal ? $", refusal \"{refusal}\"" : null));
            _audio?.Stop();
            GetTree().Quit();
        }
    }

    /// <summary>
    /// This reads _marathon without a null check; its one caller here runs it only when _marathon
    /// is set. Null Won and Joined lists print as empty brackets.
    /// </summary>
    private void PrintMarathonReport()
    {
        var progress = _marathon.State.Marathon;
        var saved = _marathon.State.Saved;
        GD.Print($"SMOKE MARATHON: mode {_marathon.Mode}, camp visits {_campVisits}, suspends {_suspends}, save {_marathonSave}, " +
            $"won [{string.Join(",", progress?.Won ?? Array.Empty<int>())}], next {progress?.NextBattle}, retries {progress?.Retries}, " +
            $"joined [{string.Join(",", progress?.Joined ?? Array.Empty<int>())}], gold {saved.Gold}, " +
            $"party [{string.Join(",", BattleParty.Members(saved))}], " +
            $"reserve [{string.Join(",", BattleParty.Reserve(saved))}], storehouse {saved.CaravanItems.Length}");
    }

    /// <summary>
    /// The letters are ORed into flags, so "UR" gives Up|Right. A repeated letter changes nothing,
    /// an empty string gives no direction, and any other letter throws with the step text.
    /// </summary>
    private static PadDirections Directions(string letters)
    {
        PadDirections directions = 0;
        foreach (var letter in letters)
        {
            directions |= letter switch
            {
                'U' => PadDirections.Up,
                'D' => PadDirections.Down,
                'L' => PadDirections.Left,
                'R' => PadDirections.Right,
                _ => throw new ArgumentException($"Unknown direction '{letter}' in script step 'X:{letters}'."),
            };
        }
        return directions;
    }

    /// <summary>
    /// "T:0" without a touch handler does nothing, but every other T step needs one. Substring(2)
    /// drops the "T:" prefix before the test press.
    /// </summary>
    private void TouchStep(string step)
    {
        if (_touch == null && step == "T:0") return;
        if (_touch == null) throw new InvalidOperationException("T: steps need --touch (or a touchscreen).");
        if (step == "T:0")
        {
            _touch.ReleaseTestTouches();
            return;
        }
        _touch.PressByTest(step.Substring(2));
    }

    /// <summary>
    /// Steps starting with P press buttons, while the other steps drive the left stick. Face
    /// buttons and d-pad directions are held in two separate slots, so one of each can be down at
    /// once. A new press in a slot releases the old one first, and "P:0" releases both slots.
    /// </summary>
    private void PadStep(string step)
    {
        if (step[0] == 'P')
        {
            if (step.Substring(2) == "0")
            {
                if (_padButton is { } heldButton) PadButton(heldButton, false);
                if (_padFace is { } heldFace) PadButton(heldFace, false);
                _padButton = _padFace = null;
                return;
            }
            var button = step.Substring(2) switch
            {
                "A" => JoyButton.X,
                "B" => JoyButton.B,
                "C" => JoyButton.A,
                "START" => JoyButton.Start,
                "UP" => JoyButton.DpadUp,
                "DOWN" => JoyButton.DpadDown,
                "LEFT" => JoyButton.DpadLeft,
                "RIGHT" => JoyButton.DpadRight,
                _ => throw new ArgumentException($"Unknown pad button in script step '{step}'."),
            };
            // The script's A, B and C map to JoyButton X, B and A; these three and Start share the
            // face slot.
            if (button is JoyButton.A or JoyButton.B or JoyButton.X or JoyButton.Start)
            {
                if (_padFace is { } oldFace) PadButton(oldFace, false);
                _padFace = button;
            }
            else
            {
                if (_padButton is { } oldButton) PadButton(oldButton, false);
                _padButton = button;
            }
            PadButton(button, true);
            return;
        }
        // The previously held stick direction is always released first, so a "0" step only
        // releases.
        if (_padAxis is { } heldAxis) Stick(heldAxis, _padAxisSign, false);
        _padAxis = null;
        if (step.Substring(2) == "0") return;
        var (axis, sign) = step.Substring(2) switch
        {
            "L" => (JoyAxis.LeftX, -1f),
            "R" => (JoyAxis.LeftX, 1f),
            "U" => (JoyAxis.LeftY, -1f),
            "D" => (JoyAxis.LeftY, 1f),
            _ => throw new ArgumentException($"Unknown stick direction in script step '{step}'."),
        };
        _padAxis = axis;
        _padAxisSign = sign;
        Stick(axis, sign, true);
    }

    /// <summary>
    /// Pressing sends the StickTilts values in order, times the sign; releasing sends them in
    /// reverse and then 0. With three tilts a, b, c, a press sends a, b, c and a release sends c,
    /// b, a, 0.
    /// </summary>
    private static void Stick(JoyAxis axis, float sign, bool held)
    {
        for (var i = 0; i < StickTilts.Length; i++)
            PadAxis(axis, sign * StickTilts[held ? i : StickTilts.Length - 1 - i]);
        if (!held) PadAxis(axis, 0f);
    }

    /// <summary>
    /// These taps go straight to Input.ParseInputEvent, not through ScriptedInput. Device 0 gets a
    /// d-pad up tap, and device 3 gets an A tap and a left stick push up and back to centre.
    /// </summary>
    private static void ForeignPad()
    {
        Tap(new InputEventJoypadButton { Device = 0, ButtonIndex = JoyButton.DpadUp, Pressed = true });
        Tap(new InputEventJoypadButton { Device = 0, ButtonIndex = JoyButton.DpadUp, Pressed = false });
        Tap(new InputEventJoypadButton { Device = 3, ButtonIndex = JoyButton.A, Pressed = true });
        Tap(new InputEventJoypadButton { Device = 3, ButtonIndex = JoyButton.A, Pressed = false });
        Tap(new InputEventJoypadMotion { Device = 3, Axis = JoyAxis.LeftY, AxisValue = -1f });
        Tap(new InputEventJoypadMotion { Device = 3, Axis = JoyAxis.LeftY, AxisValue = 0f });
    }

    private static void Tap(InputEvent @event) => Input.ParseInputEvent(@event);

    private void JoyStep(string step)
    {
        var parts = step.Split(':');
        // The step must split into three parts. NumberStyles.None accepts digits only, with no
        // sign or spaces, so "J:-1:A" throws.
        if (parts.Length != 3 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var device))
            throw new ArgumentException($"Script step '{step}': it is J:DEVICE:BUTTON or J:DEVICE:0.");
        // Whatever this device held is released before the new step, so "J:2:0" only releases
        // device 2.
        if (_joyHeld.Remove(device, out var held)) JoySend(device, held, false);
        if (parts[2] == "0") return;
        // Button names map to button indices 0 to 6, 9 and 10; LT and RT map to axes 4 and 5.
        var source = parts[2] switch
        {
            "A" => PadSource.Button(0),
            "B" => PadSource.Button(1),
            "X" => PadSource.Button(2),
            "Y" => PadSource.Button(3),
            "BACK" => PadSource.Button(4),
            "GUIDE" => PadSource.Button(5),
            "START" => PadSource.Button(6),
            "LS" => PadSource.Button(9),
            "RS" => PadSource.Button(10),
            "LT" => PadSource.Axis(4),
            "RT" => PadSource.Axis(5),
            _ => throw new ArgumentException($"Script step '{step}': unknown pad button '{parts[2]}'."),
        };
        // Each device holds at most one source, keyed by device number in _joyHeld.
        _joyHeld[device] = source;
        JoySend(device, source, true);
    }

    private static void JoySend(int device, PadSource source, bool pressed)
    {
        // Axis sources are sent as full deflection 1 when pressed and 0 when released, and their
        // Index is cast to JoyAxis.
        if (source.IsAxis)
        {
            ScriptedInput.Inject(new InputEventJoypadMotion
            {
                Device = device,
                Axis = (JoyAxis)source.Index,
                AxisValue = pressed ? 1f : 0f,
            });
            return;
        }
        ScriptedInput.Inject(new InputEventJoypadButton
        {
            Device = device,
            ButtonIndex = (JoyButton)source.Index,
            Pressed = pressed,
        });
    }

    /// <summary>
    /// Scripted pad buttons always come from device 0.
    /// </summary>
    private static void PadButton(JoyButton button, bool pressed) =>
        ScriptedInput.Inject(new InputEventJoypadButton { Device = 0, ButtonIndex = button, Pressed = pressed });

    /// <summary>
    /// Scripted stick motion also comes from device 0.
    /// </summary>
    private static void PadAxis(JoyAxis axis, float value) =>
        ScriptedInput.Inject(new InputEventJoypadMotion { Device = 0, Axis = axis, AxisValue = value });

    /// <summary>
    /// Takes the normal shot, hides every node in FieldMapGroup, forces a redraw, takes a second
    /// shot named with "_bare", then shows the maps again.
    /// </summary>
    private void MapShots(string name)
    {
        Shot(name);
        List<CanvasItem> maps = GetTree().GetNodesInGroup(FieldMapGroup).Cast<CanvasItem>().ToList();
        foreach (var map in maps) map.Visible = false;
        RenderingServer.ForceDraw(true, 0);
        Shot(name + "_bare");
        foreach (var map in maps) map.Visible = true;
    }

    /// <summary>
    /// An empty _shots throws, since S steps need --shots. The viewport texture is saved as
    /// name.png in that folder, and the name is added to _saved for the SMOKE OK lines.
    /// </summary>
    private void Shot(string name)
    {
        if (_shots.Length == 0) throw new InvalidOperationException("S:name needs --shots DIR.");
        Directory.CreateDirectory(_shots);
        var image = GetViewport().GetTexture().GetImage();
        var path = Path.Combine(_shots, name + ".png");
        image.SavePng(path);
        _saved.Add(name);
        GD.Print($"SHOT: {path} at frame {_frame}");
    }
}
