using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Core.Sound;
using SF2.Core.Text;
using SF2.Host.Battle;
using Side = SF2.Core.Battle.Side;

namespace SF2.Host.Field;

public sealed partial class FieldScriptPlayer : Node2D, ICutsceneStage, IGameFrameTick
{
    /// <summary>
    /// Log each drawn entity's anchoring counter next to its position.
    /// </summary>
    private void TraceScene()
    {
        // && binds tighter than ||, so this returns when both trace switches are off or when there
        // is no actor table to read.
        if (!SceneTrace && !SF2.Host.Field.SceneTrace.On || _actors == null)
        {
            return;
        }
        long frame = TraceFrameNow();
        for (int slot = 0; slot < 49; slot++)
        {
            ActorView actor = _actors[slot];
            if (!actor.Present || !IsPresent(slot))
            {
                continue;
            }
            SF2.Host.Field.SceneTrace.Entity(frame, slot, true, actor.X, actor.Y, actor.Facing,
                SceneCounter(slot), EntityRow(slot).Sprite, actor.FlagsB, actor.Layer,
                _map.OnScreen(actor.X, actor.Y));
            if (SceneTrace)
            {
                GD.Print($"SCENE f{frame} slot{slot} pos={actor.X},{actor.Y} facing={actor.Facing} counter={SceneCounter(slot)} " +
                    $"onscreen={(_map.OnScreen(actor.X, actor.Y) ? 1 : 0)} flags={actor.FlagsB:X2} loaded={actor.LoadedFlagsB:X2}");
            }
        }
    }

    /// <summary>
    /// The scene-trace capture of this frame: every slot the scene presents, where it is drawn
    /// (the table's own rows come from <see cref="TraceScene"/> and replace these), and the fade's
    /// setting with the steps it still has to run.
    /// </summary>
    private void TraceSceneV1()
    {
        if (!SF2.Host.Field.SceneTrace.On)
        {
            return;
        }
        long frame = TraceFrameNow();
        for (int slot = 0; slot < 49 && slot < _field.Entities.Length; slot++)
        {
            if (!IsPresent(slot))
            {
                continue;
            }
            (int x, int y, int facing) = Drawn(slot);
            FieldEntity row = EntityRow(slot);
            SF2.Host.Field.SceneTrace.Entity(frame, slot, false, x, y, facing, SceneCounter(slot), row.Sprite, null,
                row.Layer, _map.OnScreen(x, y));
        }
        SF2.Host.Field.SceneTrace.Fade(frame, _fadeSetting, _fadeHold + _fadeSteps.Count);
    }

    private void TickEffectShots()
    {
        // The loop walks backwards so RemoveAt doesn't skip the next entry. Each entry is removed
        // before Shot runs, so entries Shot appends are not visited this pass.
        for (int i = _effectShotsPending.Count - 1; i >= 0; i--)
        {
            if (_frame >= _effectShotsPending[i].Frame)
            {
                string name = _effectShotsPending[i].Name;
                _effectShotsPending.RemoveAt(i);
                Shot(name);
            }
        }
    }

    // Scene trace helpers.
    private string ActorCells()
    {
        if (_named.Count == 0) return "";
        var named = _named.Where(pair => IsPresent(pair.Key)).OrderBy(pair => pair.Value)
            .Select(pair =>
            {
                (int x, int y, _) = Drawn(pair.Key);
                // Integer division truncates toward zero, so a negative pixel position lands in
                // cell 0 rather than -1.
                return $"{pair.Value}=({x / Cell},{y / Cell})";
            });
        (int px, int py, _) = Drawn(0);
        return $" actors: player=({px / Cell},{py / Cell}) {string.Join(' ', named)}";
    }

    private void ShotLater(string name, int frames) =>
        _effectShotsPending.Add((name, _frame + frames));

    /// <summary>
    /// This falls back to the camera frame when no trace frame source is set.
    /// </summary>
    private long TraceFrameNow() =>
        _map.TraceFrame?.Invoke() ?? _map.CameraFrame;

    /// <summary>
    /// The entity slot(s) an event acts on, for the scene trace.
    /// </summary>
    private string TracedSlot(ScriptEvent e)
    {
        List<int> slots = new();
        if (e is EntitiesDeclared declared)
        {
            slots.AddRange(declared.Entities.Select(entity => entity.Slot));
        }
        if (e is FieldScreen.MapEntryTable table)
        {
            slots.AddRange(table.Entry.Rows.Where(entity => entity.Row.Present).Select(entity => entity.Slot));
        }
        int slot = SlotOf(e);
        if (slot >= 0)
        {
            slots.Add(slot);
        }
        foreach (int operand in SecondOperands(e))
        {
            int joined = RoleSlot(operand);
            if (joined >= 0) slots.Add(joined);
        }
        return slots.Count > 0 ? " slots " + string.Join(',', slots) : "";
    }

    // The script's second actor operands, so a command's trace names every
    // slot it touches.
    private static int[] SecondOperands(ScriptEvent e) => e switch
    {
        FollowerAdded follower => [follower.Leader],
        EntityNumberCloned clone => [clone.Source],
        _ => Array.Empty<int>(),
    };

    private void TickPlayback(CutscenePlayback playback)
    {
        // _counted persists across ticks, so each shown event is counted once, and never past the
        // end of _all.
        while (_counted < playback.EventsShown && _counted < _all.Count)
        {
            ScriptEvent counted = _all[_counted++];
            if (counted is DialogueShown or DialogueShownOpen or MapEventLine)
            {
                _textboxes++;
                // This is the zero-based index of the newest text window, consumed by the
                // typed-text shot.
                _shotTextbox = _textboxes - 1;
                _textboxStart = _frame;
                _textboxLine = counted switch
                {
                    DialogueShown show => show.Line,
                    DialogueShownOpen open => open.Line,
                    _ => ((MapEventLine)counted).Line,
                };
                GD.Print($"FIELD SCRIPT text {_textboxLine} at frame {_textboxStart} (field {FrameOrigin + _textboxStart}) " +
                    $"camera frame {_map.CameraFrame}{ActorCells()}");
                // Newlines are escaped so each composed line stays on one log line.
                GD.Print($"FIELD SCRIPT typed {_textboxLine} \"" + DialogueLayout.Compose(_content.Text.String(_textboxLine),
                    Arguments(counted switch {
                        DialogueShown show => show.Names,
                        DialogueShownOpen open => open.Names,
                        _ => ((MapEventLine)counted).Names,
                    }, counted switch {
                        DialogueShown show => show.Number,
                        DialogueShownOpen open => open.Number,
                        _ => ((MapEventLine)counted).Number,
                    }), _content.Text.SymbolMap).Replace("\n", "\\n") + "\"");
            }
        }

        // This is a synthetic hold on the single frame that is AutoTextWait ticks after the button
        // wait began, e.g. a wait begun at 100 with 30 holds at 130 only. _pressWaitBegan is from
        // earlier ticks because it is updated after Tick.
        bool held = _autoText && AutoTextWait is int auto && _pressWaiting && _frame == _pressWaitBegan + auto;
        playback.Tick(_map.Settled, PadInput.AnyHeld || held, PadInput.CurrentWait || held,
            PadInput.AnyCurrent || held, _slides.Busy);
        if (SF2.Host.Field.SceneTrace.On)
        {
            long traceFrame = TraceFrameNow();
            // Anchor events: one per new command ordinal, one per text begun.
            for (; _v1Traced < playback.EventsShown && _v1Traced < _all.Count; _v1Traced++)
            {
                SF2.Host.Field.SceneTrace.Start(this, traceFrame);
                if (_all[_v1Traced].CommandOrdinal is { } ordinal && ordinal != _v1Ordinal)
                {
                    _v1Ordinal = ordinal;
                    SF2.Host.Field.SceneTrace.Anchor(this, traceFrame, $"cmd - {ordinal}");
                }
            }
            for (; _v1Texts < playback.TextsBegun; _v1Texts++)
            {
                SF2.Host.Field.SceneTrace.Anchor(this, traceFrame, $"text {_textboxLine} portrait={playback.Portrait}");
            }
        }
        if (SceneTrace)
        {
            while (_sceneTraced < playback.EventsShown && _sceneTraced < _all.Count)
            {
                ScriptEvent entered = _all[_sceneTraced];
                string line = entered switch
                {
                    DialogueShown show => $" line {show.Line}",
                    DialogueShownOpen open => $" line {open.Line}",
                    MapEventLine text => $" line {text.Line}",
                    _ => "",
                };
                GD.Print($"FIELD SCENE event {_sceneTraced} {entered.GetType().Name} f{TraceFrameNow()}{line}{TracedSlot(entered)}");
                _sceneTraced++;
            }
        }
        if (TextTrace)
        {
            if (playback.Glyphs != _tracedGlyphs)
            {
                GD.Print($"TEXTTRACE-E {_frame} GLYPH {playback.Glyphs}");
            }
            _tracedGlyphs = playback.Glyphs;
            bool scrolled = playback.DialogueUp && playback.Page is { } page && (page.ScrollY != 0 || page.ClearRows != 0);
            // Shots continue while the page scrolls or clears, plus one tick after it stops,
            // because _traceScrolled holds the previous tick's state.
            if (scrolled || _traceScrolled)
            {
                ShotLater($"text{_frame:D4}", frames: 1);
            }
            _traceScrolled = scrolled;
            // A shot is taken only on the tick the arrow appears.
            if (playback.Arrow && !_traceArrow)
            {
                ShotLater($"arrow{_frame:D4}", frames: 1);
            }
            _traceArrow = playback.Arrow;
            // -1 means no dialogue window is up.
            int shown = playback.DialogueUp
                ? playback.Page?.Lines.Sum(line => line.Length) ?? -1
                : -1;
            // A window's place in tiles, or "-" while it is not placed.
            static string pi((int X, int Y)? position) => CellText(position);
            GD.Print($"TEXTTRACE {_frame} dlg={pi(_slides.PositionOf("script-dialogue"))} por={pi(_slides.PositionOf("script-portrait"))} " +
                $"arrow={(playback.Arrow && playback.DialogueUp ? 1 : 0)} glyphs={shown} scrolly={playback.Page?.ScrollY ?? 0} clear={playback.Page?.ClearRows ?? 0} " +
                $"waiting={(playback.Waiting ? 1 : 0)} held={(PadInput.AnyHeld ? 1 : 0)}");
        }
        if (TypeLog)
        {
            int typed = playback.Page?.Lines.Sum(line => line.Length) ?? -1;
            GD.Print($"TYPELOG frame={_frame} glyphs={typed} up={(playback.DialogueUp ? 1 : 0)} waiting={(playback.Waiting ? 1 : 0)} " +
                $"held={PadInput.Held} current={PadInput.Current}");
        }
        // This logs only when the window first comes up.
        if (playback.DialogueUp && !_windowUp)
        {
            _windowUp = true;
            GD.Print($"FIELD SCRIPT window {_textboxes} (text {_textboxLine}) up at frame {_frame} camera frame {_map.CameraFrame} portrait {playback.Portrait}");
        }
        else if (!playback.DialogueUp)
        {
            _windowUp = false;
        }
        // The drain reports the commands reached this tick in order; a
        // scroll moves the camera to its block.
        foreach (SF2.Host.Battle.CutsceneAction action in playback.Drain())
        {
            if (action is ScrollAction scroll)
            {
                _map.Camera.ScrollToBlock(scroll.BlockX, scroll.BlockY);
            }
        }

        // A pending actor wait is counted from the tick the playback
        // reached it.
        if (_waitSlot >= 0 && !_waitCounting && playback.EventsShown > _waitIndex)
        {
            _waitStarted = _frame;
            _waitCounting = true;
            if (_gate is { } gate)
            {
                _actors?.BeginWait(gate);
            }
        }
        // Clearing _shotTextbox limits this to one shot per text window, taken once it is fully
        // typed.
        if (playback.Typed && _shots is { Length: > 0 } && _shotTextbox is int textbox)
        {
            _shotTextbox = null;
            Shot($"line{textbox:D2}");
        }
        // The instant the playback starts waiting at the press-button point.
        if (playback.AtButtonWait && !_pressWaiting)
        {
            _pressWaitBegan = _frame;
        }
        _pressWaiting = playback.AtButtonWait;
        // With auto text and no wait length, every waiting tick is pressed at once.
        if (playback.Waiting && _autoText && AutoTextWait is null)
        {
            playback.Press();
        }
        // _playbackDone is set first because PlaybackFinished may return early on a queue or actor
        // wait, and TickGate retries it later from this flag.
        if (playback.Finished)
        {
            _playbackDone = true;
            PlaybackFinished();
        }
    }

    /// <summary>
    /// The yes/no prompt: while the window is up the gate polls the pad and
    /// auto-answering may choose Yes; a given answer waits for the slides to
    /// quiet and a few rest frames before it is passed on.
    /// </summary>
    private void TickQuestion()
    {
        if (_answer is not null && _answerRest > 0)
        {
            if (_slides.Busy || _slides.PositionOf("script-yesno") is not null)
            {
                return;
            }

            // _answerRest starts at 1 and is compared before it is incremented, so the answer
            // passes only after YesNoRestFrames quiet ticks. With 3, the ticks that see 1, 2 and 3
            // return, and the fourth answers.
            if (_answerRest++ <= YesNoRestFrames)
            {
                return;
            }

            Answer(_answer);
            if (_playback is { } playback && !_playbackDone)
            {
                TickPlayback(playback);
            }
            return;
        }
        if (!_slides.IsUp("script-yesno"))
        {
            return;
        }

        // The gate polls the held pad while no answer is given; the
        // default-entry age counts from when the prompt comes up.
        if (_answer is null && !_slides.Busy)
        {
            _yesGate.Poll(PadInput.AnyHeld);
        }

        _yesAge++;
        if (_shots is { Length: > 0 } && !_shotYesNo && _yesAge >= 120)
        {
            _shotYesNo = true;
            Shot("yesno");
        }
        if (_autoText && AutoAnswer && _answer is null)
        {
            if (AutoTextWait is { } held)
            {
                if (PromptReady)
                {
                    _promptReadyAt ??= _frame;
                }
                // When _promptReadyAt is still null the lifted subtraction gives null, which never
                // equals held. Equality fires the answer on exactly one frame, e.g. ready at 200
                // with held 30 answers at 230.
                if (_frame - _promptReadyAt == held)
                {
                    _answer = new YesNoAnswer(true);
                }
            }
            else if (!_slides.Busy && _yesAge > 140)
            {
                _answer = new YesNoAnswer(true);
            }
        }
        // An answer given through Press also waits here for the slides to stop.
        if (_answer is null || _slides.Busy)
        {
            return;
        }

        // A beep between the answer and the question window's down-slide.
        _answerRest = 1;
        if (_playback is { DialogueUp: true })
        {
            PlayHostSound(SoundCommand.FromWord(65));
        }
        // Re-entering takes the rest branch, because _answerRest is now above zero, so this
        // recursion goes only one level deep.
        TickQuestion();
    }

    /// <summary>
    /// The playback's tail, taken when its events are exhausted: a gated
    /// question, the session's next question, the machine's pending one,
    /// the finish, or a resume.
    /// </summary>
    private void PlaybackFinished()
    {
        // Nothing resolves while a release is queued or an actor wait is pending. TickGate calls
        // back here once both clear.
        if (_queued.Count > 0 || _waitSlot >= 0)
        {
            return;
        }
        // The order is a priority: a gated question, then the session, then the machine's
        // question, finish, and otherwise resume.
        if (_pendingAfterGate is { } gated)
        {
            _pendingAfterGate = null;
            Ask(gated);
        }
        else if (_sessionMode)
        {
            if (_sessionPending is { } next)
            {
                Ask(next);
            }
            else
            {
                FinishSession();
            }
        }
        else if (_machine.Pending is { } question)
        {
            Ask(question);
        }
        else if (_machine.Finished)
        {
            Finish();
        }
        else
        {
            Resume();
        }
    }

    /// <summary>
    /// The held-tick tail: a queued release, or a playback that already
    /// ended.
    /// </summary>
    private void TickGate()
    {
        if (_waitSlot >= 0)
        {
            return;
        }
        if (_queued.Count > 0)
        {
            // The flag is cleared so the released playback must finish again before its tail runs.
            _playbackDone = false;
            Release();
        }
        else if (_playbackDone)
        {
            PlaybackFinished();
        }
    }

    /// <summary>
    /// The prompt the player waits at: a question is asked and unanswered,
    /// the slides are quiet, the gate is open and nothing is queued.
    /// </summary>
    public bool PromptReady => _running && _question is not null
        && _answer is null && !_slides.Busy && _yesGate.Open && _queued.Count == 0;

    /// <summary>Whether a press is awaited: the prompt, or a playback wait.</summary>
    public bool PressReady => _running && (PromptReady || _playback is { Waiting: true });

    /// <summary>
    /// The yes/no prompt's gate: an answer choice while the prompt waits, an
    /// advance or completed scroll once the text is done.
    /// </summary>
    public bool Press(Command command)
    {
        // This returns false only when not running. Every press while running is reported as
        // handled.
        if (!_running)
        {
            return false;
        }

        // Answer choices count only once the text playback is done and nothing is queued. Until
        // then presses fall through to the playback.
        if (_question is not null && _answer is null && _playbackDone && _queued.Count == 0)
        {
            // While the slides move or the gate is shut, the press is consumed with no effect.
            if (_slides.Busy)
            {
                return true;
            }

            if (!_yesGate.Open)
            {
                return true;
            }

            // Left/right move the cursor with a beep; cancel answers no,
            // confirm and info take the cursor's choice.
            switch (command)
            {
                // Choice 0 is Yes on the left and 1 is No on the right. Cancel always answers No,
                // and other directions are consumed silently.
                case Command.Left: _yesChoice = 0; PlayHostSound(SoundCommand.FromWord(66)); break;
                case Command.Right: _yesChoice = 1; PlayHostSound(SoundCommand.FromWord(66)); break;
                case Command.Cancel: _answer = new YesNoAnswer(false); break;
                case Command.Confirm:
                case Command.Info: _answer = new YesNoAnswer(_yesChoice == 0); break;
            }
            return true;
        }
        if (_playback is { } playback)
        {
            // Only these three buttons advance text. Every other command counts as a direction
            // press.
            if (command is Command.Confirm or Command.Cancel or Command.Info)
            {
                playback.Press();
            }
            else
            {
                playback.PressDirection();
            }
            return true;
        }
        // Any other press is swallowed.
        return true;
    }

    /// <summary>The content's text data.</summary>
    public TextData Text => _content.Text;

    /// <summary>
    /// The portrait frame of the speaking slot. A speaker the current line
    /// doesn't name is looked up in the call's roles, then the field's,
    /// then the start roles.
    /// </summary>
    public int PortraitOf(int speaker)
    {
        int slot;
        if (SpeakerSlot(speaker) is { } spoken)
        {
            slot = spoken;
        }
        else if (_callRoles is { } callRoles && SlotOrNone(callRoles, speaker) is var called && called >= 0)
        {
            slot = called;
        }
        else
        {
            slot = SlotOrNone(speaker);
        }
        // Start roles are tried only when the current line, the call roles and the field roles all
        // failed. Unresolved speakers give -1.
        if (slot < 0 && _startRoles is { } startRoles)
        {
            slot = SlotOrNone(startRoles, speaker);
        }

        if (slot < 0)
        {
            return -1;
        }

        int portrait = _content.DialoguePortraits.PortraitOf(EntityRow(slot).Sprite);
        // ShiverFrames itself is inclusive. Negative frames and frames above it are returned
        // unchanged.
        if (portrait is < 0 or > ShiverFrames)
        {
            return portrait;
        }

        // A portrait within the shiver frames belongs to a party member;
        // some classes show their own portrait instead.
        int speakerClass = _state.Saved.Combatants
            .FirstOrDefault(c => c.Index == portrait && c.Side == Side.Ally)?.Class ?? -1;
        return speakerClass switch
        {
            12 => 47,
            26 => MosaicFrames,
            24 => 49,
            27 => 50,
            28 => 51,
            _ => portrait,
        };
    }

    public int SpeechSfxOf(int speaker)
    {
        // Unlike PortraitOf this skips the call roles. An unresolved speaker gives sound 0.
        int slot = SpeakerSlot(speaker) ?? SlotOrNone(speaker);
        if (slot < 0 && _startRoles is { } startRoles)
        {
            slot = SlotOrNone(startRoles, speaker);
        }
        return slot >= 0 ? _content.DialoguePortraits.SpeechSfxOf(EntityRow(slot).Sprite) : 0;
    }

    /// <summary>The slot whose own DialogueShown names this speaker, or null.</summary>
    private int? SpeakerSlot(int speaker)
    {
        if (_world is null)
        {
            return null;
        }
        ScriptEvent? current = _playback?.Current;
        return current switch
        {
            DialogueShown { EntitySlot: { } a } show when show.Speaker == speaker => a,
            DialogueShownOpen { EntitySlot: { } a } open when open.Speaker == speaker => a,
            _ => null,
        };
    }

    /// <summary>
    /// The running script's presence flip for the slot; a slot it never
    /// flipped inherits the presence the previous script left on it.
    /// </summary>
    private bool IsPresent(int slot)
    {
        // A null entry means the running script never flipped the slot. Slots past the previous
        // script's table fall back to the baked field row.
        if (_presence is { Length: > 0 } flips && slot < flips.Length && flips[slot] is { } flipped)
        {
            return flipped;
        }
        FieldEntity[]? previous = _previousEntities;
        return previous is null || slot >= previous.Length ? _field.Entities[slot].Present : previous[slot].Present;
    }

    /// <summary>
    /// The slot's drawn row: its state row with the look the actor table
    /// stores, the loaded flags supplying immersion and ghosting.
    /// </summary>
    private FieldEntity EntityRow(int slot)
    {
        FieldEntity row = StateRow(slot);
        // Slots 49 and above, and actors not present, keep the state row unchanged.
        if (_actors is null || slot >= 49 || !_actors[slot].Present)
        {
            return row;
        }

        ActorView actor = _actors[slot];
        EntityLook live = LookOf(actor.FlagsB);
        EntityLook storage = LookOf(actor.LoadedFlagsB);
        // A live orientation of 2 always wins. Otherwise a stored 2 becomes 0 and any other stored
        // value is kept, so live 1 with stored 2 gives 0, and live 0 with stored 3 gives 3.
        int orientation = live.Orientation == 2 ? 2
            : storage.Orientation == 2 ? 0
            : storage.Orientation;
        return row with {
            Look = live with {
                Orientation = orientation, Immersed = storage.Immersed, Ghost = storage.Ghost,
            },
        };
    }

    /// <summary>
    /// Bits 0-1 give an orientation of 0 to 3, and each other bit is a separate flag.
    /// </summary>
    private static EntityLook LookOf(int flags) => new(
        flags & 3, (flags & 4) != 0,
        (flags & 8) != 0, (flags & Pixel) != 0,
        (flags & 32) != 0, (flags & 64) != 0,
        (flags & 128) != 0);

    /// <summary>
    /// The slot's row: a declared row for a slot the bake doesn't show, the
    /// previous script's row for a present slot the bake lacks, with any
    /// sprite override applied.
    /// </summary>
    private FieldEntity StateRow(int slot)
    {
        FieldEntity baked = _field.Entities[slot];
        // The sprite override applies on all three paths: declared, carried and baked.
        if (!baked.Present
            && _declaredRows.TryGetValue(slot, out FieldEntity baseless))
        {
            return _spriteOverrides.TryGetValue(slot, out int base_) ? baseless with { Sprite = base_ } : baseless;
        }

        if (!baked.Present && IsPresent(slot) && _previousEntities is { } previous && slot < previous.Length)
        {
            FieldEntity carried = previous[slot];
            // A previous row with no presence, sprite 0 and position 0,0 is treated as empty, and
            // the baked row is kept.
            if (carried.Present || carried.Sprite != 0 || carried.X != 0 || carried.Y != 0)
            {
                baked = carried;
            }
        }
        return _spriteOverrides.TryGetValue(slot, out int sprite) ? baked with { Sprite = sprite } : baked;
    }

    /// <summary>
    /// A pose-changing command switches the slot to its own sprite.
    /// </summary>
    private void SetSprite(ScriptEvent e, int sprite)
    {
        int slot = SlotOf(e);
        // The override is bounded by the presence table's length.
        if (slot >= 0 && slot < _presence.Length)
        {
            _spriteOverrides[slot] = sprite;
        }
    }

    /// <summary>
    /// An entry table's present rows name their slots by role: allies by
    /// index, NPCs from 128 on; slots already named keep their name.
    /// </summary>
    private void NameEntryTable(MapEntitiesDeclared entry)
    {
        // Only slots 0-48 whose row is present are named. TryAdd keeps any name already given.
        bool Named(int slot) => slot is >= 0 and < 49 && entry.Rows[slot].Row.Present;
        for (int ally = 0; ally < entry.Roles.Allies.Length; ally++)
        {
            if (Named(entry.Roles.Allies[ally]))
            {
                _named.TryAdd(entry.Roles.Allies[ally], ally);
            }
        }
        for (int npc = 0; npc < entry.Roles.Npcs.Length; npc++)
        {
            if (Named(entry.Roles.Npcs[npc]))
            {
                // NPC names are offset by 128, e.g. the second NPC becomes 129.
                _named.TryAdd(entry.Roles.Npcs[npc], 128 + npc);
            }
        }
    }

    /// <summary>
    /// HideEntity/ShowEntity/ChangeEntity flip a slot's presence and name
    /// the slot after the entity's low byte.
    /// </summary>
    private void SetPresent(ScriptEvent e, int entity, bool present)
    {
        int slot = SlotOf(e);
        if (slot < 0 || slot >= _presence.Length)
        {
            return;
        }
        _presence[slot] = present;
        // This overwrites any earlier name, unlike NameEntryTable. Only the low byte is kept, e.g.
        // 0x1A3 gives 0xA3 (163).
        _named[slot] = entity & 0xFF;
    }

    /// <summary>Tests: what the actor reader would resolve for a named entity.</summary>
    internal int SlotOrNone(int entity) => SlotOrNone(_field.Roles, entity);
}
