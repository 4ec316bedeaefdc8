/*
 * Turns script events into on-screen effects. Per-slot motion records hold tint transitions,
 * sprite flashes and jiggles, and TickMotion advances them each frame into `_tints` and pixel
 * offsets. Screen fades are queued from a palette row and stepped by TickFades, which also runs
 * the screen flash, quake tick and storm palette timer. _Draw requests the portrait, dialogue and
 * yes/no windows from `_slides` every draw, with images cached in `_textures` by a key holding
 * every input that changes them. Most effect starters return a frame count the caller can wait on,
 * while Walk and Quake return 0.
 */
using Godot;
using SF2.Core;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Core.Text;
using SF2.Host.Battle;
using System;
using System.Linq;
using GodotNode = Godot.Node;

namespace SF2.Host.Field
{
    public sealed partial class FieldScriptPlayer : Node2D, ICutsceneStage, IGameFrameTick
    {
        /// <summary>
        /// Tries `_callRoles` first, then the single-argument lookup, then `_startRoles`; the first
        /// non-negative slot wins, and -1 means no table knows the entity.
        /// </summary>
        private int RoleSlot(int entity)
        {
            if (_callRoles is { } b && SlotOrNone(b, entity) is var s and >= 0) { return s; }
            if (SlotOrNone(entity) is var c and >= 0) { return c; }
            return _startRoles is { } r ? SlotOrNone(r, entity) : -1;
        }

        /// <summary>
        /// Motion records are created on first use and kept in `_motions` so TickMotion finds them.
        /// An event with no slot gets the shared `_ignored` record, which this method does not
        /// store in `_motions`.
        /// </summary>
        private SlotMotion Motion(ScriptEvent e)
        {
            var slot = SlotOf(e);
            if (slot < 0) { return _ignored; }
            if (!_motions.TryGetValue(slot, out var motion))
            {
                motion = new() { Slot = slot };
                _motions[slot] = motion;
            }
            return motion;
        }

        /// <summary>
        /// A NotSupportedException from the actors goes to Refuse and ends the call. If this event
        /// is the one that set the current gate and the actors already report it done, the gate is
        /// closed and playback released at once rather than waiting for a later check.
        /// </summary>
        private void Act(ScriptEvent e)
        {
            if (_actors is null) { return; }
            try { _actors.Apply(e); }
            catch (NotSupportedException refusal) { Refuse(refusal); return; }
            if (!ReferenceEquals(e, _gateEvent) || _gate is not { } gate) { return; }
            if (_actors.IsDone(gate)) { CloseGate(); Release(); }
        }

        /// <summary>
        /// The start position is read before Act because Act moves the actor. The end position is
        /// only recomputed for the log by summing each action's DeltaOf from the start. For
        /// example, start cell (4,2) with MoveRight 2 then MoveDown 1 logs (6,3).
        /// </summary>
        private int Walk(EntityActionsRun r)
        {
            var slot = SlotOf(r);
            if (slot < 0 || _actors is null) { return 0; }
            int x0 = _actors[slot].X, y0 = _actors[slot].Y;
            Act(r);
            _moves++;
            var (x, y) = r.Actions.Aggregate((x0, y0), (p, a) => (p.Item1 + DeltaOf(a).X, p.Item2 + DeltaOf(a).Y));
            GD.Print($"FIELD SCRIPT move: entity {r.Entity} from ({x0 / Cell},{y0 / Cell}) to ({x / Cell},{y / Cell}) " +
                $"({(r.Actions.Count == 0 ? "" : string.Join(",", r.Actions.Select(a => a.Kind)))})");
            return 0;
        }

        /// <summary>
        /// An action's move in camera units: its signed-byte amount of cells along the move's
        /// direction, up being negative; a facing, wait or jump moves nothing.
        /// </summary>
        private static (int X, int Y) DeltaOf(EntityAction action)
        {
            // The sbyte cast makes an amount of 255 read as -1, so MoveRight 255 moves one cell
            // left. Diagonals shift both axes by the full amount.
            int amount = (sbyte)action.Amount * Cell;
            return action.Kind switch
            {
                EntityActionKind.MoveRight => (amount, 0),
                EntityActionKind.MoveUp => (0, -amount),
                EntityActionKind.MoveLeft => (-amount, 0),
                EntityActionKind.MoveDown => (0, amount),
                EntityActionKind.MoveUpRight => (amount, -amount),
                EntityActionKind.MoveUpLeft => (-amount, -amount),
                EntityActionKind.MoveDownLeft => (-amount, amount),
                EntityActionKind.MoveDownRight => (amount, amount),
                _ => (0, 0),
            };
        }

        /// <summary>
        /// Valid slots are 0 to 48; out-of-range slots or absent actors give -1 instead of a
        /// counter.
        /// </summary>
        private int SceneCounter(int slot) =>
            _actors is { } a && slot >= 0 && slot < 49 && a[slot] is { Present: true } v ? v.AnimationCounter : -1;
        private void SceneSpriteDrawn(int slot)
        {
            if (_actors is { } a && slot >= 0 && slot < 49) { a.SpriteDrawn(slot); }
        }

        /// <summary>
        /// Events without a gate leave the previous gate in place. Otherwise the gate and its event
        /// are remembered so Act can spot completion, and the wait is pointed at the gate's slot
        /// with its clock restarted at the current frame and counting off.
        /// </summary>
        private void Gate(ScriptEvent e)
        {
            if (FieldActors.GateOf(e) is not { } gate) { return; }
            _gate = gate;
            _gateEvent = e;
            _waitSlot = gate.Slot;
            _waitCounting = false;
            _waitStarted = _frame;
        }

        /// <summary>
        /// Codes 1, 3, 5 and 7 reveal (transparent white to opaque white), and any other code
        /// hides. Codes 6 and 7 take MosaicFrames, and the rest take TransitionFrames. The start
        /// tint is written to `_tints` at once so the slot shows it before the first TickMotion
        /// step.
        /// </summary>
        private int Transition(ScriptEvent e, int transition)
        {
            var motion = Motion(e);
            bool reveal = transition is 1 or 3 or 5 or 7;
            int frames = transition is 6 or 7 ? MosaicFrames : TransitionFrames;
            motion.TintFrom = reveal ? new Color(1, 1, 1, 0) : Colors.White;
            motion.TintTo = reveal ? Colors.White : new Color(1, 1, 1, 0);
            motion.TintFrames = frames;
            motion.TintAge = 0;
            _tints[motion.Slot] = motion.TintFrom;
            _transitions++;
            return frames;
        }

        /// <summary>
        /// Rounds the duration down to a multiple of 4 and adds 4, so 0 gives 4, 5 gives 8 and 8
        /// gives 12. Negative durations count as 0.
        /// </summary>
        private int Flash(ScriptEvent e, int duration)
        {
            var motion = Motion(e);
            motion.FlashFrames = 4 * (Math.Max(0, duration) / 4 + 1);
            motion.FlashAge = 0;
            _flashes++;
            return motion.FlashFrames;
        }

        /// <summary>
        /// Shiver moves horizontally, and Nod and Shake move vertically. The subject's animation is
        /// held for the jiggle, and TickMotion releases it when the jiggle ends; slots outside 0 to
        /// 48 are not held.
        /// </summary>
        private int Jiggle(ScriptEvent e, int frames, JiggleMode mode)
        {
            var motion = Motion(e);
            motion.JiggleFrames = frames;
            motion.JiggleAge = 0;
            motion.JiggleVertical = mode != JiggleMode.Shiver;
            motion.JiggleMode = mode;
            int subject = SlotOf(e);
            if (subject >= 0 && subject < 49) { _actors?.HoldAnimation(subject, true); }
            return frames;
        }

        private void TickMotion()
        {
            foreach (var motion in _motions.Values)
            {
                if (motion.TintFrames > 0)
                {
                    motion.TintAge++;
                    // Linear blend per channel, clamped at 1. With TintFrames 8, age 2 is a
                    // quarter of the way from TintFrom to TintTo.
                    float amount = Math.Min(1, motion.TintAge / (float)motion.TintFrames);
                    _tints[motion.Slot] = new(
                        motion.TintFrom.R + (motion.TintTo.R - motion.TintFrom.R) * amount,
                        motion.TintFrom.G + (motion.TintTo.G - motion.TintFrom.G) * amount,
                        motion.TintFrom.B + (motion.TintTo.B - motion.TintFrom.B) * amount,
                        motion.TintFrom.A + (motion.TintTo.A - motion.TintFrom.A) * amount);
                    // Snaps to the exact target and clears TintFrames, so the final tint stays in
                    // `_tints` but stops updating.
                    if (motion.TintAge >= motion.TintFrames)
                    {
                        motion.TintFrames = 0;
                        _tints[motion.Slot] = motion.TintTo;
                    }
                }
                // Age advances before the test, so a flash of N frames paints ages 1 to N-1 and
                // stops at age N.
                if (motion.FlashFrames > 0 && ++motion.FlashAge >= motion.FlashFrames) { motion.FlashFrames = 0; motion.FlashAge = 0; }
                if (motion.FlashFrames > 0)
                {
                    // Alternates every two frames between an overbright (3,3,3) modulate and plain
                    // white, overriding any tint written above. Lengths from Flash are multiples
                    // of 4, so the last painted age is odd over 2 and the flash leaves white.
                    _tints[motion.Slot] = motion.FlashAge / 2 % 2 == 0
                        ? new(3, 3, 3, 1) : Colors.White;
                }
                if (motion.JiggleFrames > 0)
                {
                    motion.JiggleAge++;
                    // Nod drops the offset to 0 for ages above YesNoRestFrames up to ShiverFrames
                    // and keeps Pixel otherwise. Shake toggles every 3 frames (ages 1 to 2 at 0, 3
                    // to 5 at Pixel), and Shiver toggles every 5.
                    int pixel = motion.JiggleMode switch
                    {
                        JiggleMode.Nod => motion.JiggleAge is > YesNoRestFrames and <= ShiverFrames ? 0 : Pixel,
                        JiggleMode.Shake => motion.JiggleAge / 3 % 2 == 0 ? 0 : Pixel,
                        _ => motion.JiggleAge / 5 % 2 == 0 ? 0 : Pixel,
                    };
                    motion.OffsetX = motion.JiggleMode == JiggleMode.Shiver ? pixel : 0;
                    motion.OffsetY = motion.JiggleMode == JiggleMode.Shiver ? 0 : pixel;
                    // On the last frame the offsets return to 0 and the held animation is
                    // released.
                    if (motion.JiggleAge >= motion.JiggleFrames)
                    {
                        motion.JiggleFrames = 0;
                        motion.OffsetX = motion.OffsetY = 0;
                        if (motion.Slot is >= 0 and < 49) { _actors?.HoldAnimation(motion.Slot, false); }
                    }
                }
            }
        }

        /// <summary>
        /// Each supported fade maps to a palette row and a step count. Any other fade throws
        /// NotSupportedException. The first steps-1 entries of the row are skipped and counted as
        /// hold frames. The wait is therefore hold + remaining + 2. For InFromBlack (row 1, 3 steps) with
        /// a 10-entry row, that is 2 + 8 + 2 = 12 frames.
        /// </summary>
        private int Fade(ScreenFade fade)
        {
            var (row, steps) = fade switch
            {
                ScreenFade.InFromBlack => (1, 3),
                ScreenFade.SlowInFromBlack => (1, 6),
                ScreenFade.OutToBlack => (2, 3),
                ScreenFade.SlowOutToBlack => (2, 6),
                ScreenFade.InFromWhite => (3, 1),
                ScreenFade.OutToWhite => (4, 1),
                ScreenFade.HalfOutToBlack => (9, 6),
                ScreenFade.HalfInFromBlack => (10, 6),
                ScreenFade.Tint => (14, 6),
                ScreenFade.FlickerOnce => (15, 6),
                ScreenFade.MapInFromWhite => (3, 3),
                ScreenFade.MapOutToWhite => (4, 3),
                _ => throw new NotSupportedException($"the field's playback does not present the fade {fade}"),
            };
            // A new fade replaces any steps still queued from an earlier one.
            _fadeSteps.Clear();
            _fadeHold = steps - 1;
            foreach (int step in _content.Fade.Frames(row, steps, steps).Skip(_fadeHold))
            {
                _fadeSteps.Enqueue(step);
            }

            // The row is kept for the trace lines in TickFades.
            _fadeSetting = row;
            _fades++;
            return _fadeHold + _fadeSteps.Count + 2;
        }

        /// <summary>
        /// Only the magnitude sets the level, capped at 7, so -9 gives 7 and 3 gives 3; the sign is
        /// read by the caller as colour.
        /// </summary>
        private static int FadeLevel(int step) => Math.Min(7, Math.Abs(step));

        /// <summary>
        /// Level 7 is fully opaque, level 0 is hidden, and the overlay is also hidden while the
        /// storm palette is up.
        /// </summary>
        private void DrawFade()
        {
            if (_fade is null) { return; }
            float alpha = _fadeLevel / 7f;
            _fade.Color = _fadeWhite ? new(1, 1, 1, alpha) : new(0, 0, 0, alpha);
            _fade.Visible = _fadeLevel > 0 && !StormPaletteUp;
        }

        /// <summary>
        /// Whether the storm's lightning palette is currently up.
        /// </summary>
        private bool StormPaletteUp => _stormFrames > 0 && _stormAge < _stormFrames;

        /// <summary>
        /// Only hides the overlay; the level and any queued steps are kept, so a later DrawFade can
        /// show it again.
        /// </summary>
        public void RetireFade()
        {
            if (_fade is not null) { _fade.Visible = false; }
        }

        /// <summary>Advances the fade palette one 1/60 s tick.</summary>
        private void TickFades()
        {
            // Saved into `_fadeStepped` at the end so the first idle tick after the row logs
            // row-ended once.
            var stepped = _fadeHold > 0 || _fadeSteps.Count > 0;
            if (_fadeHold > 0)
            {
                _fadeHold--;
                DrawFade();
                if (FadeTrace) { GD.Print($"FADE FIELD: frame {_frame} setting {_fadeSetting} level {_fadeLevel} hold (clock {GameClock.Current?.Frame ?? -1})"); }
            }
            else if (_fadeSteps.Count > 0)
            {
                int step = _fadeSteps.Dequeue();
                // A zero step clears the level but keeps the last colour.
                if (step == 0) { _fadeLevel = 0; }
                else
                {
                    _fadeWhite = step > 0;
                    _fadeLevel = FadeLevel(step);
                }
                DrawFade();
                if (FadeTrace) { GD.Print($"FADE FIELD: frame {_frame} setting {_fadeSetting} level {_fadeLevel} step {step} (clock {GameClock.Current?.Frame ?? -1})"); }
            }
            else if (_fadeStepped && FadeTrace)
            {
                GD.Print($"FADE FIELD: frame {_frame} setting {_fadeSetting} level {_fadeLevel} row-ended (clock {GameClock.Current?.Frame ?? -1})");
            }
            // Ages 1 to 3 are opaque, 4 to 7 clear, 8 to 11 opaque, and so on. The first tick past
            // `_flashFrames` hides the overlay and resets the count.
            if (_flashFrames > 0 && ++_flashAge <= _flashFrames)
            {
                _flash.Color = new(1, 1, 1, _flashAge / 4 % 2 == 0 ? 1 : 0);
                _flash.Visible = true;
            }
            else if (_flash.Visible)
            {
                _flash.Visible = false;
                _flashFrames = 0;
            }
            // With the map freed, the quake, `_fadeStepped` and the storm timer stop advancing.
            if (!GodotObject.IsInstanceValid(_map)) { return; }
            FieldNode?.TickQuake();
            _fadeStepped = stepped;

            // When the storm age reaches its length, the map palette is restored and the fade
            // redrawn, since StormPaletteUp has just turned false.
            if (_stormFrames > 0 && ++_stormAge == _stormFrames)
            {
                _map.SetMapPalette(null);
                DrawFade();
            }
            // The storm timer runs a second stretch of the same length after the palette drops,
            // then disarms.
            if (_stormAge >= 2 * _stormFrames) { _stormFrames = 0; }
        }

        /// <summary>
        /// One flash per 8 units of duration plus one, so 20 gives 3 flashes of FlashFrames each.
        /// Negative durations shift to values below 1 and are raised to one flash. The shot is
        /// taken one frame after the flash ends.
        /// </summary>
        private int ScreenFlash(int duration)
        {
            int steps = (duration >> 3) + 1;
            _flashFrames = Math.Max(1, steps) * FlashFrames;
            _flashAge = 0;
            _flashes++;
            GD.Print($"FIELD GAME flash: {duration} -> {steps} flash(es), {_flashFrames} frames at frame {_frame}");
            ShotLater($"fx{_effectShots++:D2}-flash", _flashFrames + 1);
            return _flashFrames;
        }

        private int Quake(int amount)
        {
            // Bit 0x4000 forces amplitude 0; otherwise the low 14 bits are used, so 0x0003 gives 3
            // and 0x4003 gives 0. Higher bits are dropped.
            int amplitude = (amount & 0x4000) != 0 ? 0 : amount & 0x3FFF;
            FieldNode?.SetScreenShake(amplitude);
            GD.Print($"FIELD GAME quake: amplitude {amplitude} at frame {_frame}");
            Shot($"fx{_effectShots++:D2}-quake-{amplitude}");
            return 0;
        }

        /// <summary>
        /// Starts the scroll at once and hands back its frame count as the wait.
        /// </summary>
        private int AutoScroll(AreaLayerAutoScrolled autoscroll)
        {
            _map.SetLayerAutoscroll(autoscroll.Layer, autoscroll.Delta);
            GD.Print($"FIELD GAME autoscroll: layer {autoscroll.Layer} {autoscroll.Delta} unit(s) a frame for {autoscroll.Frames} frames at frame {_frame}");
            Shot($"fx{_effectShots++:D2}-autoscroll{autoscroll.Layer}");
            return autoscroll.Frames;
        }

        private BattleUiGraphics Ui => _content.Ui;
        private Palette UiPalette => _content.SpritePalette;

        /// <summary>
        /// Counts down each frame; on reaching 0 it reloads with ShiverFrames plus a random 0 to
        /// 119.
        /// </summary>
        private void TickBlink()
        {
            if (--_blink <= 0) { _blink = ShiverFrames + _blinkRandom.Next(120); }
        }

        /// <summary>
        /// The eyes are shut during the last three counts before each reload.
        /// </summary>
        private bool EyesClosed => _blink is > 0 and <= 3;

        /// <summary>
        /// Windows are requested again on every draw, and RequestsDone is called only after all of
        /// this draw's Show calls and before the slides draw. The wait arrow is drawn last so it
        /// sits on top.
        /// </summary>
        public override void _Draw()
        {
            if (_playback is { PortraitUp: true, Portrait: >= 0 } photo)
            {
                ShowPortrait(photo.Portrait, photo.MouthOpen, photo.PortraitOnRight, photo.PortraitMirrored);
            }
            if (_playback is { DialogueUp: true, Page: { } page })
            {
                ShowDialogue(page);
            }
            // The yes/no window shows only while a question is open and unanswered.
            if (_question is not null && _answer is null) { ShowYesNo(); }

            _slides.RequestsDone();
            _slides.Draw(this);

            if (_playback is { Arrow: true, DialogueUp: true } && !PadInput.HideWindows)
            {
                WaitArrowSprite.Draw(this, Ui, UiPalette);
            }
        }

        /// <summary>
        /// The page image is rebuilt only when a different page object arrives (a reference
        /// comparison) or none has been made.
        /// </summary>
        private void ShowDialogue(DialoguePage page)
        {
            if (!ReferenceEquals(_pageShown, page) || _pageTexture is null)
            {
                _pageShown = page;
                _pageTexture = DialogueImage(page);
            }
            _slides.Show("script-dialogue", _pageTexture,
                45, FieldWindowPlaces.Dialogue.Item2, FieldWindowPlaces.Dialogue.Item1, null,
                8, 1, null, false, false, false, null);
        }

        /// <summary>
        /// The cache key holds the portrait, eye state, mouth and mirroring, so each blink and
        /// mouth combination is rendered once; side only affects placement. `_entryPortraitPending`
        /// is consumed here, so only the first show after it is set passes landed as true.
        /// </summary>
        private void ShowPortrait(int portrait, bool mouthOpen, bool onRight, bool mirrored)
        {
            bool closed = EyesClosed;
            var photo = Texture($"p|{portrait}|{closed}|{mouthOpen}|{mirrored}", () =>
            {
                var image = MemberRender.Window(MemberScreen.PortraitWindow(_members), Ui, UiPalette, null,
                    _content.Portrait(portrait), closed, null, mouthOpen);
                return mirrored ? MemberRender.Mirrored(image) : image;
            });
            var (rest, from) = FieldWindowPlaces.SpeakerPortrait(onRight);
            bool landed = _entryPortraitPending;
            _entryPortraitPending = false;
            _slides.Show("script-portrait", photo,
                51, from, rest, null,
                4, _playback?.PortraitLead ?? 1, null, true, landed,
                (_playback?.PortraitLead ?? 1) > 1, null);
        }

        private void ShowYesNo()
        {
            var yesNo = _content.YesNo;
            int age = _yesAge;
            // For the first 15 ages the phase counts down from 15 to 1, then it cycles from
            // YesNoFrames down to 1. Frame 1 is used while the phase is at least YesNoRestFrames.
            int phase = age < 15
                ? 15 - age
                : YesNoFrames - (age - 15) % YesNoFrames;
            int frame = phase >= YesNoRestFrames ? 1 : 0;
            // A choice of 0 highlights yes, 1 highlights no, and any other value highlights
            // neither.
            bool yes = _yesChoice == 0, no = _yesChoice == 1;
            var image = Texture($"y|{yes}|{no}|{frame}",
                () => MemberRender.Window(
                    Services.ServiceWindows.YesNo(yesNo, yes, no, frame),
                    Ui, UiPalette, null, null, false,
                    Services.ServiceWindows.YesNoFaces(yesNo, yes, no, frame), false));
            _slides.Show("script-yesno", image, 60,
                FieldWindowPlaces.YesNo.Item2, FieldWindowPlaces.YesNo.Item1, () => FieldWindowPlaces.YesNoExit,
                4, 1, null, true, false, false, null);
        }

        /// <summary>
        /// The framed window is drawn first, then a 48-row band from x 8 up to ViewHeight is filled
        /// with palette colour 15. After that the rasterized text rows are copied in at (8,8), one
        /// palette index per byte and 216 pixels to a row.
        /// </summary>
        private ImageTexture DialogueImage(DialoguePage page)
        {
            var field = new TileWindow(DialogueWidth, 8);
            field.Frame();
            var image = ((Texture2D)field.Render(Ui, UiPalette, null)).GetImage();
            byte[] bitmaps = DialogueLayout.Rasterize(page, _content.Text.Font, 3);
            var (tr, tg, tb) = UiPalette[15].ToRgb8();
            for (int y = 8; y < 56; y++)
            for (int x = 8; x < ViewHeight; x++)
            {
                image.SetPixel(x, y, Color.Color8(tr, tg, tb));
            }
            for (int row = 0; row < MosaicFrames; row++)
            for (int x = 0; x < 27 * 8; x++)
            {
                var (r, g, b) = UiPalette[bitmaps[row * 27 * 8 + x]].ToRgb8();
                image.SetPixel(8 + x, 8 + row, Color.Color8(r, g, b));
            }
            return ImageTexture.CreateFromImage(image);
        }

        /// <summary>
        /// The builder runs only on a cache miss, and nothing here ever removes an entry.
        /// </summary>
        private ImageTexture Texture(string key, Func<ImageTexture> make) =>
            _textures.TryGetValue(key, out var cached) ? cached : _textures[key] = make();

        private void PrintHold()
        {
            if (_playback is { HoldFrames: > 0 })
            {
                GD.Print($"FIELD SCRIPT hold: {_playback.HoldFrames} frames");
            }
        }

        /// <summary>
        /// A recorded refusal replaces all the counters, and "(still running)" is appended until
        /// playback finishes.
        /// </summary>
        public string Report()
        {
            string head = _refusal switch
            {
                null => $"{_textboxes} textboxes, {_questions} questions, {_moves} moves ({_moveFrames} frames), {_transitions} transitions, {_created} created, {_hidden} hidden, {_fades} fades, {_flashes} flashes, {_quakes} quakes, {_playback?.Windows ?? 0} windows, {_nods} nods ({_nodFrames} frames), {_playback?.Holds ?? 0} holds",
                _ => $"refused: {_refusal}",
            };
            return _finished ? head : $"{head} (still running)";
        }

        /// <summary>
        /// Does nothing without a shot directory. ForceDraw renders first so the saved PNG matches
        /// the current state.
        /// </summary>
        private void Shot(string name)
        {
            if (string.IsNullOrEmpty(_shots)) { return; }
            System.IO.Directory.CreateDirectory(_shots);
            RenderingServer.ForceDraw();
            GetViewport().GetTexture().GetImage().SavePng(System.IO.Path.Combine(_shots, name + ".png"));
            GD.Print($"FIELD SCRIPT SHOT {name} text {_textboxLine} from frame {_textboxStart} at frame {_frame}");
        }

        /// <summary>Whether the pass's window is up.</summary>
        internal bool SoakWindowUp => _windowUp;
    }

}
