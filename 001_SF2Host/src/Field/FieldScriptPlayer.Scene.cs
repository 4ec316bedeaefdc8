using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Game;
using SF2.Core.Field;
using SF2.Core.Script;
using SF2.Core.Sound;
using SF2.Core.Text;
using SF2.Import;
using SF2.Host.Battle;

namespace SF2.Host.Field;

/// <summary>
/// Plays the field a script leaves on the screen.
/// </summary>
public sealed partial class FieldScriptPlayer : Node2D, ICutsceneStage, IGameFrameTick
{
    /// <summary>
    /// The event's entity as a roster slot - an ally, an NPC or the raft -
    /// when the roster seats it, else -1.
    /// </summary>
    internal static int SlotOrNone(EntityRoles roles, int entity)
    {
        int index = entity & 0xFF;
        // An index with bit 0x80 set drops by 96, so 0x80 reads as 32 and 0x9F as 63; indices 0-31
        // seat allies, 32-62 seat NPCs and 63 seats the raft, while anything else reaching 64 or
        // more returns -1.
        int bare = (index & 0x80) != 0 ? index - 96 : index;
        if (bare is not (>= 0 and < 64))
            return -1;
        int slot = bare < 32 ? roles.Allies[bare] : bare is >= 32 and < 63 ? roles.Npcs[bare - 32] : roles.Raft;
        // A 0xFF seat or a slot past 48 counts as unseated, which keeps the result inside the
        // 49-slot actor table.
        return slot != 0xFF && slot < 49 ? slot : -1;
    }

    /// <summary>
    /// The message pane's arguments: the name and number words the script
    /// passed, with fighter, spell, item and class names looked up in the
    /// content, and the leader's name.
    /// </summary>
    public DialogueArguments Arguments(System.Collections.Generic.IReadOnlyList<int>? names, uint? number)
    {
        BattleState state = _state.Saved;
        // A missing first or second name word reads as 0.
        int firstName = names is { Count: > 0 } ? names[0] : 0;
        int secondName = names is { Count: > 1 } ? names[1] : 0;
        // A number above int.MaxValue becomes 0 rather than wrapping to a negative value.
        int amount = number is { } counted && counted <= int.MaxValue ? (int)counted : 0;
        string Fighter(int index)
        {
            Combatant? fighter = state.Combatants.FirstOrDefault(c => c.Index == index);
            return fighter is null ? "" : _members.NameOf(fighter);
        }
        string Magic(int index) => _content.BattleData.Spells.NameOf(index);
        // An out-of-range item gives an empty name, and line breaks in a name become spaces.
        string Item(int index) => index is >= 0 && index < _content.BattleData.Items.Length
            ? _content.BattleData.Items[index].Name.Replace('\r', ' ').Replace('\n', ' ')
            : "";
        string ClassName(int index) =>
            index is >= 0 && index < _content.ClassNames.Count ? _content.ClassNames[index] : "";
        // The leader's name is taken from the combatant with index 0, and is empty when there is
        // none.
        Combatant? caller = state.Combatants.FirstOrDefault(c => c.Index == 0);
        // The full name list passes only when it holds more than two words.
        return new DialogueArguments(
            firstName, secondName, amount,
            Fighter, Magic, Item, ClassName,
            caller is null ? "" : _members.NameOf(caller),
            names is { Count: > 2 } ? names : null);
    }

    public int WindowOpenFrames => 1;
    // The ROM's portrait window draws its next bytes at once
    // (eas_ComputeAndDisplayPositionalText and eas_ComputeAndDisplayTextUntilWait
    // only set 749-74D's second frame); the field's text engine waits five
    // more (target-rom/field-text-frames-rom).
    public int TypingLeadFrames => 6;
    /// 0: typing begins with the window (target-rom/script-text-begin-rom).
    public int ScriptTextLeadFrames => 0;
    /// Where a glyph and a FORM's wait call come to the VSYNC
    /// interrupt's test of 359 (target-rom/field-text-wait / -glyph-wait).
    public bool RomTextWaits => true;
    public int GlyphOverheadFrames => 1;

    /// <summary>
    /// Returns the count the event holds the script for, with 0 for events that take no hold. Any
    /// event type not matched below returns null.
    /// </summary>
    public int? Present(ScriptEvent e)
    {
        if (e is EntityActionsRun acting)
        {
            SetPresent(acting, acting.Entity, true);
            return Walk(acting);
        }
        if (e is EntityActscriptStarted handlers)
        {
            SetPresent(handlers, handlers.Entity, true);
            Act(handlers);
            return 0;
        }
        if (e is EntityInlineActscriptStarted inline)
        {
            // Another actscript, its own loop, running alongside the
            // handlers the roster's NPC loop has brought on.
            SetPresent(inline, inline.Entity, true);
            Act(inline);
            return 0;
        }
        if (e is EntityIdleWaited idle)
        {
            Act(idle);
            return 0;
        }
        if (e is EntityWalkStarted walks)
        {
            SetPresent(walks, walks.Entity, true);
            _moves++;
            Act(walks);
            return 0;
        }
        if (e is EntityMovedNextToPlayer nextTo)
        {
            SetPresent(nextTo, nextTo.Entity, true);
            _moves++;
            Act(nextTo);
            return 0;
        }
        if (e is EntityPositionSet placed)
        {
            Act(placed);
            int placedSlot = SlotOf(placed);
            // The new position replaces any motion offset still on the slot; without the reset,
            // Drawn would add the old offset to the new record cell.
            if (placedSlot >= 0 && _motions.TryGetValue(placedSlot, out SlotMotion stale))
                stale.OffsetX = stale.OffsetY = 0;
            SetPresent(placed, placed.Entity, true);
            return 0;
        }
        if (e is EntitiesDeclared declared)
        {
            // A reload's roster: the entities the next room keeps leave the
            // screen, the ROM's clean-up (FIELD 7-7-2).
            Declare(declared);
            return 0;
        }
        if (e is FieldScreen.MapEntryTable entry)
        {
            // A load's entry table (FIELD 7-9-2): the ROW's entities
            // return to the screen - the rest were cleaned up before
            // the transition fade (FIELD S-17-12).
            _named.Clear();
            FieldNode?.PresentMapEntry(entry.Entry);
            Declare(entry.Declaration);
            NameEntryTable(entry.Entry);
            // Row 0 is logged as the player, so the entry table must carry at least one row.
            DeclaredEntity player = entry.Entry.Rows[0];
            GD.Print(
                $"FIELD SCRIPT map entry: the playback draws the table the entry declared: player ({player.Row.X},{player.Row.Y}) facing {player.Row.Facing}, {entry.Entry.Rows.Count(r => r.Row.Present)} entities, {entry.Entry.Rows.Count(r => r.RunsInit)} on a pending eas_Init");
            return 0;
        }
        if (e is EntityCreated created)
        {
            // A table dresses every slot, so an entity the fill gave a
            // name earlier keeps it over eas_CreateEntity's NPC default
            // (FIELD S-17-10).
            _created++;
            // Presence comes before the sprite and the actor call, so the entity is on the screen
            // when its sprite is set.
            SetPresent(created, created.Entity, true);
            SetSprite(created, created.Sprite);
            Act(created);
            return 0;
        }
        if (e is EntityHidden hidden)
        {
            _hidden++;
            SetPresent(hidden, hidden.Entity, false);
            Act(hidden);
            return 0;
        }
        if (e is EntityTransitioned changes)
            return Transition(changes, changes.Transition);
        if (e is EntityNodded nods)
        {
            _nods++;
            // Every nod adds NodFrames to the running nod total.
            _nodFrames += NodFrames;
            return Jiggle(nods, NodFrames, JiggleMode.Nod);
        }
        if (e is EntityShookHead shook)
            return Jiggle(shook, ShakeFrames, JiggleMode.Shake);
        if (e is EntityShivered shivered)
        {
            Act(shivered);
            return Jiggle(shivered, ShiverFrames, JiggleMode.Shiver);
        }
        if (e is EntityFlashedWhite flashed)
            return Flash(flashed, flashed.Duration);
        if (e is MapReset)
        {
            // The ROM reruns eas_MapInit and eas_MapTick in eas_GameStart's
            // dead frame loop (FIELD S-2-11): its palette upload is the buffer
            // the realm replacement rewrote, and its first 7-7 call repaints
            // the clean-up job's clear (FIELD S-16-12).
            FieldNode?.PresentMapReset();
            return 0;
        }
        if (e is MapReloaded reloaded)
        {
            // The ROM's 7-7-1 on the current map: the visit's blocks, the check
            // region and the slots the dead copy reset with new coordinates, the
            // clean-up's cap, then its clear of every background layer (FIELD
            // S-17-12...S-17-15).
            FieldNode?.PresentMapReload(reloaded.CameraX, reloaded.CameraY);
            return 0;
        }
        if (e is MapLoaded loaded)
        {
            FieldNode?.PresentMapLoad(loaded.Map, loaded.CameraX, loaded.CameraY, loaded.Area);
            return 0;
        }
        if (e is WarpQueued)
        {
            // The ROM's clean-up job waits for the fade-out to finish (7-8-4
            // tests 5F7 and >320), so the field keeps drawing under the fall
            // until the load event lands - the shot evidence of S-17-14.
            return 0;
        }
        if (e is EntitySpriteSet replaced)
        {
            GD.Print($"FIELD GAME setSprite: entity {replaced.Entity} sprite {replaced.Sprite} at frame {_frame}");
            SetSprite(replaced, replaced.Sprite);
            // The slot's actor record keeps PassiveFlags across the
            // replacement (mon-keyword-disasm): a walker on the wrong world
            // keeps running its leftover speeds until field_eas_Move's flag
            // test ends its run (FIELD S-20-4).
            Act(replaced);
            // A sprite replacement holds the script for 1 rather than 0.
            return 1;
        }
        if (e is EntityFacingSet facing)
        {
            // The ROM runs the script handler's facing write first and
            // eas_UpdateEntityAnimation reads it afterwards; the entity rewrites
            // its animation's frame and mirror inside its eas_Process, so a
            // write after the moves ran would never reach the body on the next
            // frame tick - the eas_Move-mon-hide cast runs this handler before
            // a move (FIELD S-18-0x00E3-k2-multi).
            Act(facing);
            return 0;
        }
        // A turn with no facing matches nothing below and falls through to null.
        if (e is EntityTurnedTowards turns && turns.Facing is { } turnFacing)
        {
            // An L_Face on a signed entity: eas_EntityTurnTo writes the
            // same record byte for the party slot (FIELD S-20-9).
            Act(turns);
            return 0;
        }
        if (e is EntityLayerSet layered)
        {
            Act(layered);
            return 0;
        }
        // These are accepted as handled with no drawing and no hold, which is why they return 0
        // and not null.
        if (e is FollowerAdded or EntityPrioritySet or EntityNumberCloned)
            return 0;
        if (e is EntityAnimationStarted or EntityAnimationStopped)
        {
            // The entity's timer runs a frame EARLIER than the wait's
            // retest's - eas_EntityProcess (ROM sub_0006BC92) runs the
            // animation advance before eas_ScriptProcess's dispatch, and they
            // sit in different Do_EAS_Loop phases (S-9-3-g; target-rom
            // faqyakhb-cycle) - so its timer lands between this frame's test
            // and the next one's.
            Act(e);
            return 0;
        }
        if (e is ScreenFaded fading)
            return Fade(fading.Fade);
        if (e is ScreenFlashedWhite flash)
            return ScreenFlash(flash.Duration);
        if (e is StormPaletteFlashed storm)
        {
            // eas_ToggleStormBackdropPaletteFlash (FIELD 7-8-1-3-4): each
            // phase holds Frames, ticked off the 1/15 cadence in Process,
            // ending after Frames + Frames * 2 with the realm running at
            // index 2. The ROM's keep-screen and fade-enabled both hold,
            // so the fade stays where the flip step left it (FIELD
            // S-12-34).
            _stormFrames = storm.Frames;
            _stormAge = 0;
            _map.SetMapPalette(_content.StormPalette);
            DrawFade();
            Shot($"storm{_storms:D2}");
            _storms++;
            // The event holds twice Frames, so Frames 8 holds 16, and the phase count restarts
            // from age 0.
            return 2 * storm.Frames;
        }
        if (e is ScreenShaken shaken)
            return Quake(shaken.Amount);
        if (e is AreaLayerAutoScrolled scrolled)
        {
            // The handler's :06E9 self-write: the layer rides the field
            // wrap from now on (FIELD 7-1-2-sub_6E9).
            return AutoScroll(scrolled);
        }
        if (e is AreaLayerAutoscrollSet autoscroll)
        {
            // The handler's :0662 write: a speed for the funnel to follow, with
            // nothing underneath it - the ROM has no funnel, so this host's is
            // the one divergence a cast ships (FIELD S-7-2-l).
            _map.SetLayerAutoscrollSpeed(autoscroll.Layer, autoscroll.Axis == ScrollAxis.X, autoscroll.Speed);
            GD.Print($"FIELD GAME layer {autoscroll.Layer} autoscroll {autoscroll.Axis} speed {autoscroll.Speed} at frame {_frame}");
            return 0;
        }
        if (e is AreaLayerAutoscrollRamped ramped)
        {
            // The handler's :0ff8: a read-modify-write and a countdown, so one
            // event is <Times> speed sets <FramesApart> frames apart - the ROM's
            // loop wait between iterations (FIELD S-10-12 D4).
            _map.RampLayerAutoscrollSpeed(ramped.Layer, ramped.Axis == ScrollAxis.X, ramped.Step, ramped.Times, ramped.FramesApart);
            GD.Print($"FIELD GAME layer {ramped.Layer} autoscroll {ramped.Axis} speed {ramped.Step:+0;-0} x{ramped.Times} every {ramped.FramesApart} frame(s) at frame {_frame}");
            // One event holds for every ramp step: Times 4, FramesApart 3 holds 12.
            return ramped.Times * ramped.FramesApart;
        }
        if (e is SpecialSpriteLayerLowered lowered)
        {
            GD.Print($"FIELD GAME not drawn: {e}");
            // The layer is not drawn, but the event still holds for Steps * FramesPerStep so the
            // script keeps the same timing.
            return lowered.Steps * lowered.FramesPerStep;
        }
        if (e is SpecialSpriteAnimated or ViewPlanePositioned or MapPaletteReplaced)
        {
            GD.Print($"FIELD GAME not drawn: {e}");
            return 0;
        }
        if (e is EntityShadowRemoved or EntitySized)
        {
            // Sized draws too: the handler narrowed the slot's MOVE hitbox
            // (FIELD S-21-19), and the frame draws its record's hitbox so
            // the next door's crossing is the narrow one.
            Act(e);
            return 0;
        }
        if (e is PortraitWindowOpened opened)
        {
            GD.Print($"FIELD GAME not drawn: the portrait window {opened.Portrait} at frame {_frame}");
            return 0;
        }
        if (e is PortraitEyesClosed)
        {
            return 0;
        }
        if (e is MapBlocksCopied blocks)
        {
            // The ROM's entity hook scrolls them too when the copy reaches an
            // entity's area (FIELD 7-0-4), so the field's entities slide with
            // the 8x8 move the caller already queued.
            FieldNode?.PresentBlocksCopied(
                blocks.SourceX, blocks.SourceY, blocks.Width, blocks.Height,
                blocks.DestinationX, blocks.DestinationY);
            // The copied blocks need a repaint to show. The shot name takes the counter's value
            // before the increment, and the shot is taken 3 later.
            _map.Repaint();
            GD.Print($"FIELD GAME setBlocks: {blocks.Width}x{blocks.Height} from ({blocks.SourceX},{blocks.SourceY}) to ({blocks.DestinationX},{blocks.DestinationY}) at frame {_frame}");
            ShotLater($"fx{_effectShots++:D2}-blocks", 3);
            return 0;
        }
        if (e is CameraFollowing following)
        {
            CameraFollow(following);
            return 0;
        }
        if (e is CameraSpeedSet tempo)
        {
            // The speed the next follow MOVEs run at, and every probe-discipline
            // glide since - a binding one's 0x08 setSpeed, the next field, the
            // reset on entry (FIELD S-21-14/16).
            _map.Camera.SpeedOverride = tempo.Speed;
            return 0;
        }
        return null;
    }

    private void CameraFollow(CameraFollowing f)
    {
        // A word with bit 15 set reads as negative through the short cast and stops the follow
        // with -1; for example, 0xFFFF gives -1. Other words go through SlotOf, which also gives
        // -1 when out of range.
        _map.Camera.Follow((short)f.Entity < 0 ? -1 : SlotOf(f));
    }

    /// <summary>
    /// The slot's position and facing - the scene's own actor when it is
    /// present, else where the slot was last drawn.
    /// </summary>
    private (int X, int Y, int Facing) EntityPosition(int slot)
    {
        // The actor's raw record position is used without the motion offset that Drawn adds. It
        // applies only to a present slot below 49 that also lies inside the field's entity array.
        if (slot < _field.Entities.Length && _actors is { } actors && slot < 49 &&
            actors[slot] is { Present: true })
            return (actors[slot].X, actors[slot].Y, actors[slot].Facing);
        return Drawn(slot);
    }

    /// <summary>
    /// The slot's record cell and facing: a present actor record, drawn
    /// with its own facing since an L_Z applies only on a field change
    /// (eas_EntityFace, S-20-4), else the drawn cell, else the loaded one.
    /// </summary>
    private (int X, int Y, int Facing) Drawn(int slot)
    {
        // A slot past the field's entities reads as the origin facing 0.
        if (slot >= _field.Entities.Length)
            return (0, 0, 0);
        if (_actors is { } actors && slot < 49 &&
            actors[slot] is { Present: true } record)
        {
            /// <summary>
            /// Motion offsets apply only on top of a present actor record.
            /// </summary>
            int offsetX = 0, offsetY = 0;
            if (_motions.TryGetValue(slot, out SlotMotion motion))
                (offsetX, offsetY) = (motion.OffsetX, motion.OffsetY);
            return (record.X + offsetX, record.Y + offsetY, record.Facing);
        }
        (int X, int Y, int Facing)? seeded = Seed(slot);
        if (seeded is { } drawn)
            return drawn;
        FieldEntity entity = _field.Entities[slot];
        // Loaded entities are stored in cells, so they are scaled by Cell into the same units as
        // the drawn positions.
        return (entity.X * Cell, entity.Y * Cell, entity.Facing);
    }

    /// <summary>
    /// The SCENE button's dump of what the actor system holds: each slot's
    /// position and per-axis speeds and accelerations, its first flags byte,
    /// whether its physics is known, and the script line the slot's run is
    /// reading.
    /// </summary>
    private void TraceActors()
    {
        // The dump runs only with SceneTrace on and an actor table present.
        if (!SceneTrace || _actors is null)
            return;
        for (int slot = 0; slot < 49; slot++)
        {
            ActorView actor = _actors[slot];
            if (!actor.Present)
                continue;
            GD.Print(
                $"FIELD ACTORS slot{slot} pos={actor.X},{actor.Y} " +
                $"speed={actor.SpeedX},{actor.SpeedY} accel={actor.AccelX},{actor.AccelY} " +
                $"flagsA={actor.FlagsA:X2} physics={(actor.PhysicsKnown ? "known" : "unknown")} " +
                $"script={(actor.Script is { } pointer ? $"{pointer.Line} {pointer.Program.Lines[pointer.Line].Command}" : "-")}");
        }
    }

    /// <summary>
    /// Whether the stored visit plays on arrival rather than this playback:
    /// the visit is the map being entered, and none of the events is the map
    /// load or the reload - when the script carries one, its own tables drive
    /// the scene (FIELD S-18-0x00E3-q).
    /// </summary>
    private bool PlaysOnVisit(FieldActors visit, ActscriptLibrary library, IReadOnlyList<ScriptEvent> events) =>
        ReferenceEquals(visit.Library, library) && ReferenceEquals(FieldNode?.Visit, visit)
        && !events.Any(e => e is MapLoaded or MapReset or MapReloaded or WarpQueued or FieldScreen.MapEntryTable);

    /// <summary>
    /// The next draw and all the ticking is the scene's own - the arrival
    /// visit's tables, handed over.
    /// </summary>
    private void UseVisit(FieldActors visit)
    {
        _sceneDrawn = null;
        // Starting outside the game frame marks the scene as already ticked, so TickScene skips
        // its first pass.
        _sceneTicked = !_inGameFrame;
        _actorsMap = _state.Saved.Map;
        _actors = visit;
        _usesVisit = true;
        // A visit without an eas_Init-rebuilt table still has slots the ROM's
        // body runs: walkers standing idle where the ROM's blank record does not
        // stand them (S-23-0c).
        if (_seedEntry is null || _seedEntry.Rows.All(r => r.Start is null))
            visit.MakeIdle(0);
        // The held count feeds only the log line below.
        int held = 0;
        for (int slot = 0; slot < 49; slot++)
            if (visit.IsHeld(slot))
                held++;
        GD.Print(
            $"FIELD ACTORS scene on the visit's table: map {_actorsMap}, " +
            $"{Enumerable.Range(0, 49).Count(s => visit[s].Present)} " +
            $"slots, {Enumerable.Range(0, 49).Count(s => visit.RunsLoop(s))} running a loop of their own, {held} held");
        TraceActors();
    }

    /// <summary>
    /// The scene, row by row, from a field-load event's entry table
    /// (FIELD S-18-0x00E3-q): the ROM's eas_MapInit fills eas_Init's
    /// scratch the way the arrival visit filled it, and its Do_EAS_Loop
    /// then runs those rows' declared actscripts and signals.
    /// </summary>
    private void StartSceneAt(MapEntitiesDeclared entry, ActscriptLibrary library)
    {
        _sceneDrawn = null;
        // Same skip rule as UseVisit.
        _sceneTicked = !_inGameFrame;
        _actorsMap = _state.Saved.Map;
        _actors = FieldActors.FromMapLoad(new FieldActorsSetup(
            library,
            flag => _state.Saved.SetFlags.Contains(flag),
            index => _field.Layout[index],
            _state.Saved.Map,
            () => _field.Area?.RaisedLayerStart() ?? (0, 0),
            null,
            _otherLibraries ?? new[] { _content.FieldEntityActscripts },
            _inlineActscript,
            word => PlayScriptSound(SoundCommand.FromWord(word)),
            FieldNode?.Visit?.Random,
            _sessionMode,
            _content.FieldEntityActscripts,
            null),
            entry);
        GD.Print(
            $"FIELD ACTORS scene from the map entry's declaration: map {_actorsMap}, {entry.Rows.Count(r => r.Row.Present)} slots");
        TraceActors();
    }

    /// <summary>
    /// The scene's own table, from the field as the script finds it: every slot the scene
    /// presents stands where it was last drawn (else on its row's cell), a recorded entry actor
    /// takes its recorded motion, a step the walk had in flight runs on to its cell, and the
    /// declared loops start for the slots the script's events do not name.
    /// </summary>
    private void StartScene(ActscriptLibrary library, (int X, int Y, int Facing)?[]? drawn,
        IReadOnlyDictionary<int, ActorStart>? starts, HashSet<int> slots, (int X, int Y, int Facing)?[]? movingTo)
    {
        _sceneDrawn = drawn!;
        // Same skip rule as UseVisit.
        _sceneTicked = !_inGameFrame;
        _actorsMap = _state.Saved.Map;
        FieldActors actors = new(new FieldActorsSetup(
            library,
            flag => _state.Saved.SetFlags.Contains(flag),
            index => _field.Layout[index],
            _state.Saved.Map,
            () => _field.Area?.RaisedLayerStart() ?? (0, 0),
            starts ?? _entryStarts,
            _otherLibraries ?? new[] { _content.FieldEntityActscripts },
            _inlineActscript,
            word => PlayScriptSound(SoundCommand.FromWord(word)),
            FieldNode?.Visit?.Random,
            _sessionMode,
            _content.FieldEntityActscripts,
            null));
        FieldEntity[] loops = new FieldEntity[49];
        for (int slot = 0; slot < 49; slot++)
        {
            loops[slot] = FieldEntity.Empty;
            if (slot >= _field.Entities.Length || !IsPresent(slot))
                continue;
            FieldEntity row = StateRow(slot);
            (int x, int y, int facing) = drawn is not null && slot < drawn.Length && drawn[slot] is { } at
                ? at : (row.X * Cell, row.Y * Cell, row.Facing);
            if (EntryActors is { } recorded && recorded.TryGetValue(slot, out ActorSnapshot? snapshot))
                actors.Restore(slot, row, snapshot);
            else
                actors.Place(slot, row, x, y, facing, row.Look);
            // A step in flight runs on where the table knows the slot's physics; otherwise only its
            // destination is kept.
            if (movingTo is not null && slot < movingTo.Length && movingTo[slot] is { } to)
            {
                if (actors[slot].PhysicsKnown)
                    actors.ContinueMove(slot, to.X, to.Y);
                else
                    actors.SetDestination(slot, to.X, to.Y);
            }
            if (!slots.Contains(slot))
                loops[slot] = row;
        }
        IReadOnlyList<int> started = actors.RunDeclaredLoops(loops);
        _actors = actors;
        GD.Print(
            $"FIELD ACTORS scene from the field: map {_actorsMap}, {Enumerable.Range(0, 49).Count(s => actors[s].Present)} slots, " +
            $"{slots.Count} named by the script, {started.Count} declared loop(s) started");
        TraceActors();
    }

    /// <summary>
    /// An entity actscript's declared sound (FIELD S-19-5) - the ROM's
    /// eas_PlaySoundCommand reaches SOUND_DRIVER_LOAD_COMMAND on the shared
    /// bus, so the sink plays it through the field's driver like the
    /// script text's own sounds.
    /// </summary>
    public void ActorSound(int word) => PlayScriptSound(SoundCommand.FromWord(word));

    /// <summary>
    /// A room building's roster (FIELD 7-7-2 + 7-3): the rows feed the
    /// visit's drawing - present at the row's cell and facing, absent
    /// otherwise - while the roles keep the event's to answer the rest of
    /// the script's symbolic names.
    /// </summary>
    private void Declare(EntitiesDeclared declared)
    {
        _callRoles = declared.Roles;
        // Rows are stored for every declared slot, so a duplicate slot keeps its last row.
        // Presence below is written only for slots inside the presence array.
        foreach (DeclaredEntity entity in declared.Entities)
            _declaredRows[entity.Slot] = entity.Row;
        foreach (DeclaredEntity entity in declared.Entities)
            if (entity.Slot >= 0 && entity.Slot < _presence.Length)
                _presence[entity.Slot] = entity.Row.Present;
        // The actor tables take the declaration after presence is updated.
        _actors?.Apply(declared);
    }

    /// <summary>
    /// The slots the script's entity events name.
    /// </summary>
    private static HashSet<int> ActorSlots(IReadOnlyList<ScriptEvent> events)
    {
        HashSet<int> slots = [];
        foreach (ScriptEvent e in events)
            if (e is EntityActionsRun or EntityActscriptStarted or EntityInlineActscriptStarted or EntityWalkStarted
                or EntityMovedNextToPlayer or EntityPositionSet or EntityCreated)
            {
                int? slot = e.EntitySlot;
                // The pattern excludes both null and negative slots, and the set keeps one entry
                // per slot.
                if (slot is >= 0)
                    slots.Add(slot.Value);
            }

        return slots;
    }

    /// <summary>
    /// The ROM's main-loop actor phase (FIELD 7-9-2-1): player and raft
    /// first, the actor list in slot order, then the effect trees.
    /// </summary>
    private void TickScene()
    {
        if (_actors is null)
            return;
        // The held visit's tables are the visit's to tick.
        if (_usesVisit && !EntityInterrupt)
            return;
        // The arrival visit cues the frame that drew it back after
        // the entry clears; the clear uploads the palettes, the scan
        // renders, then the actor phase runs (FIELD S-8-5).
        if (_sceneTicked)
        {
            _sceneTicked = false;
            return;
        }
        long perfStart = Perf.Start();
        // A refused tick stops here, so the gate test below is skipped for this frame, and the
        // finally still records the timing under the visit or own label.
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
            Perf.End(_usesVisit ? "field.actors.scene-visit" : "field.actors.scene-own", perfStart);
        }

        // The gate closes only while the wait is counting and the actor reports the gated move
        // done; otherwise it stays up for a later tick.
        if (_gate is { } gateForText
            && _waitCounting
            && _actors!.IsDone(gateForText))
        {
            // The ROM advances from ANY interrupt's retest, not only the one
            // that brought the count down (S-9-3-f): a move that stops through a
            // hold-up (eas_Field_MoverBlock_Stop...eas_Move_StopNow) - or that a
            // wait-on-the-player adjustment retires at the threshold (S-20-4) -
            // ends the wait on whatever interrupt sees it done.
            (int Slot, int By)? standOff = _actors!.StandOff;
            if (standOff is { } deferred && deferred.Slot == gateForText.Slot)
                GD.Print(
                    $"FIELD SCRIPT stand-off: {gateForText.What} let go: slot {deferred.Slot}'s move is held by slot {deferred.By}, whose own loop the table " +
                    $"does not show as the ROM's (S-9-3); {_actors.StandOffs} in this scene");
            // The ROM's retest passes through a walker's wait only once its
            // destination hold releases - a walker on another route's clear-hold
            // frame (eas_Field_Walk_Start sets both holds) keeps the call waiting
            // past these interrupts, the same stand-off applied to another slot
            // (S-9-3-h).
            (int Slot, int By)? walkerHold = _actors!.MoverHold;
            if (walkerHold is { } held)
                GD.Print(
                    $"FIELD SCRIPT walker hold: {gateForText.What} on map {_actorsMap} waited {held.By} interrupt(s) for slot {held.Slot}, which moves on its " +
                    "own (a walker, patrol or pacer), to clear its destination");
            // The waited frames, not counting the frame the wait began and never below zero, go
            // into the move total: started at frame 10 and closed at 14 adds 3.
            _moveFrames += Math.Max(0, _frame - _waitStarted - 1);
            CloseGate();
            // The flag is set after CloseGate, which does not set it itself.
            _gateClosed = true;
        }
    }

    /// <summary>
    /// Clears the wait gate, telling the slot's actor its wait ends
    /// (FIELD S-9-3-f): the actor retires a timed move's facing lock only
    /// once the wait no longer holds it.
    /// </summary>
    private void CloseGate()
    {
        // The actor hears that the wait has ended before the gate state is cleared.
        _actors?.EndWait();
        _gate = null;
        _gateEvent = null;
        _waitSlot = -1;
    }

    /// <summary>
    /// Where a slot's earlier drawing stands: the same run's last drawn tick
    /// first, then the pre-script field.
    /// </summary>
    private (int X, int Y, int Facing)? Seed(int slot)
    {
        // The same run's last drawn tick is tried first, then a present entity of the pre-script
        // field scaled by Cell; null when neither holds the slot.
        if (_drawn is not null && slot < _drawn.Length && _drawn[slot] is { } drawn)
            return (drawn.X, drawn.Y, drawn.Facing);
        FieldEntity[]? previous = _previousEntities;
        if (previous is not null && slot < previous.Length && previous[slot].Present)
            return (previous[slot].X * Cell, previous[slot].Y * Cell, previous[slot].Facing);
        return null;
    }

    /// <summary>
    /// The palette override on the slot's sprite (Sprite Palette Override,
    /// S-9-3): white where no override is up.
    /// </summary>
    private Color TintOf(int slot) => _tints.TryGetValue(slot, out Color tint) ? tint : Colors.White;

    /// <summary>
    /// Gives -1 for an event with no slot, a negative slot, or one past the field's entity array.
    /// </summary>
    private int SlotOf(ScriptEvent e) =>
        e.EntitySlot is { } slot && slot >= 0 && slot < _field.Entities.Length ? slot : -1;

}
