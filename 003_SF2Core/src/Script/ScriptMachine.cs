using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Game;

namespace SF2.Core.Script;

/// <summary>
/// Runs the story script language one command at a time against a world
/// (ctx: rom/asm/sections/Section_02_5B5E.asm SCENE_INIT @ $02/5B93..$02/5BB0).
/// </summary>
/// <remarks>
/// A segment runs its lines in order, one script command to a line; a jump command continues
/// at another line, and the end command ends the run. Only what the world is told changes
/// game state <see cref="IScriptWorld"/>. A command that waits gives the frame to the world,
/// and a yes/no prompt parks the machine until <see cref="Answer"/> is called.
/// </remarks>
public sealed class ScriptMachine
{
    /// <summary>
    /// The follower offset, the same as place 2 of FollowerPositions.
    /// </summary>
    private const int FollowerOffsetX = -24;
    private const int FollowerOffsetY = 0;
    private const int RoofLayer = 16;

    /// <summary>
    /// Counts lines passed in the whole run. A script that reaches it is taken not to end.
    /// </summary>
    public const int MaxSteps = 100000;
    private const int YesNoPromptFlag = 89;
    private const int BattleUnlockedFlagsStart = 400;
    private const int AllySlots = 30;
    private const int EnemyBit = 0x80;
    private const int AllySarah = 1, AllyChester = 2;
    private const int WaitForMusicEnd = 240;
    private const int PlayPreviousMusic = 251;
    private const int JoinSleepFrames = 10;
    private const int MusicJoin = 19;
    private const int MusicSadJoin = 20;
    private readonly ScriptSet _set;
    private readonly IScriptWorld _world;
    private int _segment, _line;
    private int _steps, _fetched;
    public IScriptWorld World => _world;
    private readonly List<ScriptEvent> _events = [];
    public IReadOnlyList<ScriptEvent> Events => _events;

    /// <summary>The question a wait has asked, or null when the script is not waiting on one.</summary>
    /// <remarks>
    /// Set when <see cref="Resume"/> reaches a command that asks, after the lines before it have
    /// run; while it is set, <see cref="Resume"/> runs nothing. <see cref="Answer"/> stores the
    /// answer and goes on from the line after the command.
    /// </remarks>
    public SF2.Core.Game.Question? Pending => _pending;

    /// <summary>
    /// The questions the script has asked, in the order the script asked them.
    /// </summary>
    public IReadOnlyList<SF2.Core.Game.Question> Asked => _asked;
    private SF2.Core.Game.Question? _pending;
    private readonly List<SF2.Core.Game.Question> _asked = [];
    /// <summary>
    /// Kept only so that AdvanceLine's error can name the answered command.
    /// </summary>
    private ScriptCommand? _pendingCommand;
    public bool Finished { get; private set; }

    /// <summary>
    /// The entry is resolved to a segment and line here, and nothing runs until Resume.
    /// </summary>
    public ScriptMachine(ScriptSet set, ScriptLabel entry, IScriptWorld world)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(world);
        (_set, _world) = (set, world);
        (_segment, _line) = set.Position(entry);
    }

    /// <summary>
    /// Runs a segment of the story script to the end of it on a battle state.
    /// </summary>
    /// <remarks>
    /// Each step executes the current line of the segment and continues on the next line; a
    /// jump continues at another line, and the end of the segment ends the run (ctx:
    /// rom/asm/sections/Section_02_5B5E.asm SCENE_INIT @ $02/5B93..$02/5BB0). A script that
    /// asks a question cannot be run this way.
    /// </remarks>
    public static IReadOnlyList<ScriptEvent> Run(ScriptSet set, ScriptLabel entry, BattleState state)
    {
        var machine = new ScriptMachine(set, entry, new BattleScriptWorld(state));
        machine.Resume();
        var waiting = machine.Pending;
        // A question throws here, and the events recorded before it are not returned.
        if (waiting is not null)
            throw new NotSupportedException(
                $"the script asks a {waiting.GetType().Name} and nothing answers it: "
                + $"run it as a {nameof(ScriptMachine)} and call {nameof(Answer)}");
        return machine.Events;
    }

    /// <summary>
    /// Runs the script until the end of the script, or until it waits for a question.
    /// </summary>
    /// <remarks>
    /// A command runs and the world is given the frame. A command that asks is the wait of the
    /// script language: the machine parks on it, and <see cref="Answer"/> completes it.
    /// </remarks>
    public void Resume()
    {
        // A finished run stays finished, and Resume after End does nothing.
        if (Finished) return;
        if (_pending is not null) throw new InvalidOperationException(
            $"{nameof(Resume)} while the script waits for a {_pending.GetType().Name}: answer it first");
        for (; ; )
        {
            // _steps is never reset, so the cap covers the whole run across every Resume and
            // Answer, not a single call.
            if (_steps >= MaxSteps) throw new NotSupportedException(
                $"script run exceeded {MaxSteps} commands: it does not end");

            var command = _set.Segments[_segment].Lines[_line].Command;
            // A jump command follows a line instead of moving to the next one.
            ScriptLabel? jump = null;
            // Counts every fetch, including one that throws or parks. _steps counts only the lines
            // passed, so the two can differ.
            int fetched = _fetched++;
            int first = _events.Count;
            // The finally block stamps the fetch number on the events this command added. It does
            // so even when the command throws, ends the run or parks on a prompt, so no event is
            // left without an ordinal.
            try
            {
                switch (command)
                {
                    case End:
                        // The RTS at $02/5BB1: back to the script interpreter, which frees
                        // the script (ctx: rom/asm/sections/Section_02_5B5E.asm SCENE_FREE_COMMAND).
                        ((_world as ITimedWaitWorld))?.Ended();
                        Finished = true;
                        return;

                    case Wait w:
                        // Holds the frame for a timed number of frames: the message shows
                        // while the frames go by (ctx:
                        // rom/asm/sections/Section_1B_7F1F_Rewrite.asm SCR_WaitCount;
                        // rom/asm/sections/Section_03_5EC8.asm @ $03/5F5D). A world that
                        // paces time by the frame waits that many steps rather than
                        // handing the whole timed frame to the game.
                        _events.Add(new ScriptPaused(w.Frames));
                        // A timed world gets the frame count. Any other world gets one frame,
                        // whatever the count.
                        if (_world is ITimedWaitWorld timed) timed.Slept(w.Frames);
                        else _world.Yielded();
                        break;

                    case NoOp: break;

                    case Jump j: jump = j.To; break;
                    case JumpIfFlagSet it:
                        if (_world.IsFlagSet(it.Flag)) jump = it.To;
                        break;
                    case JumpIfFlagClear io:
                        if (!_world.IsFlagSet(io.Flag)) jump = io.To;
                        break;

                    // A wait that a choice ends: store the question, give the frame to the
                    // game, and stop until it is answered.
                    case PromptYesNo:
                        // The line is not advanced here. Answer moves past the prompt, so the run
                        // goes on at the line after it.
                        _pendingCommand = command;
                        _pending = new YesNoQuestion();
                        _asked.Add(_pending);
                        _world.Yielded();
                        return;

                    default:
                        // Commands not handled above go to Apply. One that no switch handles
                        // throws in ApplyEntityOrMap.
                        if (!Apply(command)) return;
                        break;
                }
            }
            finally
            {
                // Only the events this one fetch produced.
                for (int k = first; k < _events.Count; k++)
                    _events[k] = _events[k] with { CommandOrdinal = fetched };
            }

            // A jump takes its target position as it stands. Only the move to the next line checks
            // the segment's end.
            if (jump is not null) (_segment, _line) = _set.Position(jump.Value);
            else if (++_line >= _set.Segments[_segment].Lines.Count)
                // A segment that falls off its end is not a script.
                throw new InvalidDataException(
                    $"script segment {_segment} falls off its end after {command}");
            _steps++;
        }
    }

    /// <summary>
    /// Completes the question the script is waiting on, and runs on to the next one.
    /// </summary>
    /// <remarks>
    /// A prompt stores the answer to <c>FLAGS[$59]</c> (ctx:
    /// rom/asm/sections/Section_1B_7F1F_Rewrite.asm SCR_PromptYesNo) and goes on from the line
    /// after the command.
    /// </remarks>
    public void Answer(SF2.Core.Game.Answer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);
        var pending = _pending ?? throw new InvalidOperationException(
            "Answer without a pending question");
        // A wrong kind of answer throws before any flag or line changes. The question stays
        // pending and a yes/no answer can still complete it.
        if (answer is not YesNoAnswer yesNo) throw new AnswerKindException(0, pending, answer);

        // 89 is the flag written $59 in hex (5 × 16 + 9). It holds true for yes and false for no,
        // and a later JumpIfFlagSet or JumpIfFlagClear can branch on it.
        _world.SetFlag(YesNoPromptFlag, yesNo.Yes);
        // Cleared before Resume, which throws while a question is pending.
        _pending = null;
        // AdvanceLine runs while _pendingCommand still holds the prompt, because its error names
        // that command. Clearing it first would leave the message without the command.
        AdvanceLine();
        _pendingCommand = null;
        Resume();
    }

    /// <summary>Moves past the answered command to the next line of the segment.</summary>
    private void AdvanceLine()
    {
        ++_line;
        if (_line >= _set.Segments[_segment].Lines.Count)
            throw new InvalidDataException(
                $"script segment {_segment} falls off its end after the answered {_pendingCommand}");
    }

    /// <summary>Runs a command that changes the world, and says what it is.</summary>
    /// <returns>True once the command has run.</returns>
    private bool Apply(ScriptCommand command)
    {
        switch (command)
        {
            case SetTextIndex ti:
                // Where the next textbox shows the text from (ctx:
                // rom/asm/sections/Section_1B_7F1F_Rewrite.asm SCR_TextCursorSet).
                _world.TextCursor = ti.Line;
                // The world gets the cursor before the event is recorded.
                _events.Add(new TextCursorSet(ti.Line));
                break;

            case SingleTextbox s:
                ShowCursorText(s.Portrait, s.Speaker, keepOpen: false);
                break;
            case Textbox m:
                ShowCursorText(m.Portrait, m.Speaker, keepOpen: true);
                break;

            case SingleTextboxWithNames s:
                SetNames(s.Name1, s.Name2);
                ShowCursorText(s.Portrait, s.Speaker, keepOpen: false);
                break;
            case TextboxWithNames m:
                SetNames(m.Name1, m.Name2);
                ShowCursorText(m.Portrait, m.Speaker, keepOpen: true);
                break;

            case HideTextAndPortrait:
                // The black block that blanks the text and the portrait (ctx:
                // rom/asm/sections/Section_1B_7F1F_Rewrite.asm SCR_HideTextAndPortrait).
                _events.Add(new TextAndPortraitHidden());
                break;

            case ShowPortrait sp:
                _events.Add(At(new PortraitShown(sp.Modifier, sp.Entity), sp.Entity));
                break;

            case HidePortrait:
                _events.Add(new PortraitHidden());
                break;

            case PlaySound s:
                _events.Add(new SoundCommandPlayed(SF2.Core.Sound.SoundCommand.FromWord(s.Sound)));
                break;


            case CallNative call: CallNative(call.Routine); break;
            case CallUnknownNative call:
                throw new NotSupportedException(
                    $"script command 0A calls native routine #{call.Routine.Id}, which is not in "
                    + $"the NativeRoutine set, so its effects are not known ({nameof(CallUnknownNative)}); "
                    + $"#N is the decoder's index within this script set, not one routine: the host "
                    + $"that loaded the script set maps N to the routine's ROM address");


            // Flag commands record no event; only the world's flags change.
            case SetFlag sf: _world.SetFlag(sf.Flag, sf.Value); break;
            // Story flags run from 400 on, one per battle; battle 3 sets flag 403.
            case SetStoryFlag ssf: _world.SetFlag(BattleUnlockedFlagsStart + ssf.Battle, true); break;

            case JoinForce jf:
                Join(jf.Ally, jf.SadJoin);
                break;

            // The battle script's own joins (ctx: SCENE_ADD_CHAR @ $02/5C55..$02/5C64).
            case JoinBattleParty jb:
                _world.AddToBattleParty(jb.Entity);
                break;

            case JoinForceAi jai:
                _world.SetAiControl(jai.Entity, jai.AiControlled);
                break;

            case ResetCharacterBattleStats:
                _world.ResetAlliesBattleStats();
                break;

            case AddDefeatedAlly ada:
                _world.AddDefeated(ada.Ally);
                break;

            case UpdateDefeatedAllies:
                _world.AddDefeatedAlliesWithNoPosition();
                break;

            case ReviveAlly ra:
                _world.ReviveDefeated(ra.Ally);
                break;

            default:
                ApplyEntityOrMap(command);
                break;
        }
        return true;
    }

    private void ApplyEntityOrMap(ScriptCommand command)
    {
        switch (command)
        {
            case SetEntityActscriptInline sei:
                // A wait through the wait flag is the same wait SetEntityActscript
                // takes (ctx: rom/asm/sections/Section_1B_7F1F_Rewrite.asm
                // SCR_SetEntityActscriptLoc).
                if (sei.WaitUntilIdle) RequirePresent(sei.Entity, command);
                // An inline-actscript world also gets the set, segment and line of this command.
                if (_world is IInlineActscriptWorld inline) inline.StartEntityInlineActscript(
                        sei.Entity, _set, _segment, _line, sei.ActscriptBytes, sei.WaitUntilIdle);
                else _world.StartEntityInlineActscript(
                        sei.Entity, sei.ActscriptBytes, sei.WaitUntilIdle);
                _events.Add(At(
                    new EntityInlineActscriptStarted(
                        sei.Entity, sei.WaitUntilIdle, sei.ActscriptBytes),
                    sei.Entity));
                // Only a wait gives the frame; without one the script goes on within the same
                // Resume.
                if (sei.WaitUntilIdle) _world.Yielded();
                break;

            case SetEntityActscript sea:
                // SET_ENTITY_ACTSCRIPT's wait flag holds the scene until the entity is
                // done.
                if (sea.WaitUntilIdle) RequirePresent(sea.Entity, command);
                _world.StartEntityActscript(sea.Entity, sea.Actscript, sea.WaitUntilIdle);
                _events.Add(At(
                    new EntityActscriptStarted(sea.Entity, sea.WaitUntilIdle, sea.Actscript),
                    sea.Entity));
                if (sea.WaitUntilIdle) _world.Yielded();
                break;

            case WaitUntilEntityIdle wui:
                // A world that cannot tell whether the actscript has finished gives the
                // machine no way past this wait, and it does not guess.
                RequirePresent(wui.Entity, command);
                _events.Add(At(new EntityIdleWaited(wui.Entity), wui.Entity));
                _world.Yielded();
                break;

            case EntityActionSequence eas:
                // Runs its script on the entity's own movement record (ctx:
                // rom/asm/sections/Section_1E_7F1F_Rewrite.asm SCR_LoadOverworldActScript).
                if (eas.WaitUntilDone) RequirePresent(eas.Entity, command);
                _world.StartEntityActions(eas.Entity, eas.Actions, eas.WaitUntilDone);
                _events.Add(At(
                    new EntityActionsRun(eas.Entity, eas.WaitUntilDone, eas.Actions),
                    eas.Entity));
                // Only a waiting sequence needs its entity present and gives the frame.
                if (eas.WaitUntilDone) _world.Yielded();
                break;

            case FlashEntityWhite fw:
                // The flash is screen work: the renderer flashes the sprite between full
                // white and its own colors (ctx: rom/asm/sections/Section_03_5EC8.asm
                // SCR_EntitySpriteWhiteStart). Recorded for now.
                _events.Add(At(new EntityFlashedWhite(fw.Entity, fw.Duration), fw.Entity));
                break;

            case SetPosition sp:
                if (SkippedForDeadAlly(sp)) break;  // ctx: SCENE_SET_POSITION $02/5CC3..$02/5CCA
                _world.SetEntityPosition(sp.Entity, sp.X, sp.Y, sp.Facing);
                _events.Add(At(new EntityPositionSet(sp.Entity, sp.X, sp.Y, sp.Facing), sp.Entity));
                break;

            case SetPositionWithFlash pf:
                if (SkippedForDeadAlly(pf)) break;  // ctx: $02/5CC3..$02/5CCA
                _world.SetEntityPosition(pf.Entity, pf.X, pf.Y, pf.Facing);
                _events.Add(At(
                    new EntityPositionSet(pf.Entity, pf.X, pf.Y, pf.Facing),
                    pf.Entity));
                break;

            case SetSprite ss:
                _world.SetEntitySprite(ss.Entity, ss.Sprite);
                _events.Add(At(new EntitySpriteSet(ss.Entity, ss.Sprite), ss.Entity));
                break;

            case StartEntityAnimation sa:
                if (SkippedForDeadAlly(sa)) break;  // ctx: SCENE_START_ANIM $02/5CA9..$02/5CB2
                _events.Add(At(new EntityAnimationStarted(sa.Entity), sa.Entity));
                break;

            case StopEntityAnimation sta:
                if (SkippedForDeadAlly(sta)) break; // ctx: SCENE_STOP_ANIM $02/5CB3..$02/5CBC
                _events.Add(At(new EntityAnimationStopped(sta.Entity), sta.Entity));
                break;

            case AnimateEntityTransition at:
                // The renderer plays the transition through while the machine waits (ctx:
                // SCENE_ANIM_TRANS → OVERWORLD_ENTITY_CTRL_ANIM_TRANS @ $1e/82ac).
                _events.Add(At(new EntityTransitioned(at.Entity, at.Transition), at.Entity));
                _world.Yielded();
                break;

            case SetFacing sf:
                if (SkippedForDeadAlly(sf)) break;  // ctx: SCENE_SET_FACING $02/5CBD..$02/5CC2
                _world.SetEntityFacing(sf.Entity, sf.Facing);
                _events.Add(At(new EntityFacingSet(sf.Entity, sf.Facing), sf.Entity));
                break;

            case NodHead nh:
                // ctx: SCENE_NOD_HEAD @ $02/5D97..$02/5D9C → CHR_NOD_HEAD_INIT @ $1e/ad73.
                _events.Add(At(new EntityNodded(nh.Entity), nh.Entity));
                _world.Yielded();
                break;

            case ShakeHead sh:
                // ctx: SCENE_SHAKE_HEAD @ $02/5D9D..$02/5DA0 → CHR_SHAKE_HEAD_INIT @ $1e/adb3.
                _events.Add(At(new EntityShookHead(sh.Entity), sh.Entity));
                _world.Yielded();
                break;

            case MoveEntityNextToPlayer mn:
                // The world places the entity beside the player and says where, if it can
                // (ctx: PTY_GetXYClosestToPlayer @ $0e/35f0).
                System.ValueTuple<int, int, int>? place = _world.MoveEntityNextToPlayer(mn.Entity, mn.Side);
                _events.Add(At(new EntityMovedNextToPlayer(
                    mn.Entity, mn.Side, place?.Item1, place?.Item2, place?.Item3), mn.Entity));
                break;

            case SetEntityDestination sd:
                bool wait = sd.Wait;
                // Presence is checked only when the walk waits.
                if (wait) RequirePresent(sd.Entity, command);
                _world.SetEntityDestination(sd.Entity, sd.X, sd.Y);
                _events.Add(At(new EntityWalkStarted(sd.Entity, sd.X, sd.Y, wait), sd.Entity));
                if (wait) _world.Yielded();
                break;

            case EntityShiver es:
                // SET_ENTITY_SHIVER @ $02/5A75..$02/5A86: the entity stands still and the
                // shiver animation plays, and its size is not changed again.
                _world.SetEntityResizable(es.Entity, false);
                _events.Add(At(new EntityShivered(es.Entity), es.Entity));
                break;

            case InitializeNewEntity ine:
                // The overworld creates an entity at the coordinate the command names (ctx:
                // OVERWORLD_MAPSPRITE_ADD @ $1E/ad2b→ae38,
                // OVERWORLD_CHAR_ADD_INITIAL_PATH @ $1E/ad9a).
                int slot = _world.CreateEntity(ine.Entity, ine.X, ine.Y, ine.Facing, ine.Mapsprite);
                _events.Add(At(
                    new EntityCreated(ine.Entity, ine.X, ine.Y, ine.Facing, slot), ine.Entity));
                break;

            case FollowEntity fe:
                // The follower links behind the leader at the offset its place names.
                if (SkippedForDeadAlly(fe)) break;
                (int fox, int foy) = FollowPlace(fe.Place);
                _world.AddFollower(fe.Entity, fe.Followed, fox, foy);
                _events.Add(At(new FollowerAdded(fe.Entity, fe.Followed, fox, foy), fe.Entity));
                break;

            case HideEntity he:
                // CMD_HIDE_ENTITY @ $02/5A41..$02/5A4C: clears the entity's char bytes
                // and leaves the slot free.
                int? heSlot = SlotOf(he.Entity);
                _world.HideEntity(he.Entity);
                _events.Add(new EntityHidden(he.Entity) { EntitySlot = heSlot });
                break;

            case Fly fl:
                // CHR_MOVE_FLY @ $1e/a2cd: the walker steps on the fly path.
                int flyLayer = fl.Roof ? RoofLayer : 0;
                _world.SetEntityLayer(fl.Entity, flyLayer);
                _events.Add(At(new EntityLayerSet(fl.Entity, flyLayer), fl.Entity));
                break;

            case FaceEntity fce:
                // Turns towards the other entity where the two stand (ctx:
                // OVERWORLD_CHAR_DIRECTION_ENTITY @ $1e/adde).
                System.Nullable<int> towards = _world.FaceEntityTowards(fce.Entity, fce.Towards);
                _events.Add(At(new EntityTurnedTowards(fce.Entity, fce.Towards, towards), fce.Entity));
                break;

            case SetPriority sp2:
                // SCENE_SET_ENTITY_SPRITE_PRIORITY_UP @ $02/5CCB sets the priority bit,
                // which is what draws the sprite above tiles that hide it.
                _events.Add(At(new EntityPrioritySet(sp2.Entity, sp2.Top), sp2.Entity));
                break;

            case AddFollower fa:
                // CMD_ADD_FOLLOWER @ $02/5D91..$02/5D96 places the named entity at (-24, 0)
                // from the last character that followed someone.
                _world.AddFollower(
                    fa.Entity, _world.LastFollower, FollowerOffsetX, FollowerOffsetY);
                _events.Add(At(
                    new FollowerAdded(
                        fa.Entity, _world.LastFollower, FollowerOffsetX, FollowerOffsetY),
                    fa.Entity));
                break;

            case MoveEntityAboveEntity above:
                // SCENE_ADD_FOLLOWER_BEHIND (-24, 0), named as the ROM's macro does.
                _world.AddFollower(
                    above.Entity, above.Other,
                    FollowerOffsetX, FollowerOffsetY);
                _events.Add(At(
                    new FollowerAdded(
                        above.Entity, above.Other,
                        FollowerOffsetX, FollowerOffsetY),
                    above.Entity));
                break;

            case SetCameraTarget sc:
                // the scroll machine holds the camera on the entity's pixel position
                // from the next frame on (ctx:
                // rom/asm/sections/Section_1B_7F1F_Rewrite.asm
                // SCR_CameraFollowSet)
                _events.Add(sc.Entity < 0 ? new CameraFollowing(sc.Entity)
                    : At(new CameraFollowing(sc.Entity), sc.Entity));
                _world.Yielded();
                break;

            case SetCameraDestination cd:
                // CMD_SET_CAMERA_DESTINATION: the camera walks to the destination at its
                // destination speed and then waits for the scroll to stop (ctx: CMD_02 @
                // 02/5B32 → SCROLL_TO_BLOCK @ 02/4AEC).
                _events.Add(new CameraScrolledTo(cd.X, cd.Y));
                _world.Yielded();
                break;

            case SetCameraSpeed cs:
                _events.Add(new CameraSpeedSet(cs.Speed));
                break;

            case SetQuake sq:
                // The shake is HBlank work on the real machine (ctx:
                // OVERWORLD_SHAKE_SCREEN_START @ $1e/8ecc).
                _events.Add(new ScreenShaken(sq.Amount));
                _world.Yielded();
                break;

            // The four black fades give the frame. Tint, flicker, white and half fades go on
            // without one.
            case FadeInFromBlack: _events.Add(new ScreenFaded(ScreenFade.InFromBlack)); _world.Yielded(); break;
            case FadeOutToBlack: _events.Add(new ScreenFaded(ScreenFade.OutToBlack)); _world.Yielded(); break;
            case SlowFadeInFromBlack: _events.Add(new ScreenFaded(ScreenFade.SlowInFromBlack)); _world.Yielded(); break;
            case SlowFadeOutToBlack: _events.Add(new ScreenFaded(ScreenFade.SlowOutToBlack)); _world.Yielded(); break;
            case TintMap: _events.Add(new ScreenFaded(ScreenFade.Tint)); break;
            case FlickerOnce: _events.Add(new ScreenFaded(ScreenFade.FlickerOnce)); break;
            case FadeMapOutToWhite: _events.Add(new ScreenFaded(ScreenFade.MapOutToWhite)); break;
            case FadeMapInFromWhite: _events.Add(new ScreenFaded(ScreenFade.MapInFromWhite)); break;
            case FlashScreenWhite fl:
                // A whole-screen white flash (ctx:
                // SCENE_FADE_WHITE_FLASH_FULL @ $02/5AA3..$02/5AA6 → OVERWORLD_
                // SCREEN_FLASH_SINGLE_FRAME_FULL_INIT @ 1E/8F0B).
                _events.Add(new ScreenFlashedWhite(fl.Duration));
                _world.Yielded();
                break;
            case FadeInFromBlackHalf: _events.Add(new ScreenFaded(ScreenFade.HalfInFromBlack)); break;
            case FadeOutToBlackHalf: _events.Add(new ScreenFaded(ScreenFade.HalfOutToBlack)); break;
            case CloneEntity ce: _events.Add(At(new EntityNumberCloned(ce.Source, ce.Copy), ce.Copy)); break;
            case RemoveEntityShadow res:
                // OVERWORLD_CHAR_SHADOW_DELETE @ $1e/8fd2.
                _events.Add(At(new EntityShadowRemoved(res.Entity), res.Entity));
                _world.Yielded();
                break;
            case SetEntitySize es:
                // The size is put on the entity's own record and the rebuild is queued
                // (ctx: rom/asm/sections/Section_1B_7F1F_Rewrite.asm CMD_ENTITY_SET_SIZE
                // → SCR_EntityResizeSpritesRequest @ $02/5CF5).
                _events.Add(At(new EntitySized(es.Entity, es.Size), es.Entity));
                _world.SetEntityResizable(es.Entity, true);
                _world.Yielded();
                break;
            case ContextMenu:
                throw new NotSupportedException(
                    "script command 12 (menu) opens the church, shop or blacksmith menu, "
                    + "which the map events run (task F-15); the script interpreter does not");

            case Warp w:
                _world.QueueWarp(w.Map, w.X, w.Y, w.Facing);
                _events.Add(new WarpQueued(
                    Provided(w.Map), Provided(w.X), Provided(w.Y), Provided(w.Facing)));
                break;

            case ResetMap or LoadMapAndFadeIn or LoadMap or ReloadMap
                or LoadMapEntities or ReloadEntities or LoadEntitiesFromMapSetup
                or SetBlocks or SetBlocksVar or RoofEvent or StepEvent:
                ApplyMapCommand(command);
                break;

            default:
                throw new NotSupportedException(
                    $"script command {command.Index:X2} ({command.GetType().Name}) is not "
                    + $"implemented by the script interpreter");
        }
    }

    /// <summary>The entity's slot in the world, or null for a world that does not number slots.</summary>
    private int? SlotOf(int entity) => (_world as IEntitySlotWorld)?.EntitySlotOf(entity);

    // The event, with the slot of the entity it names when the world numbers slots.
    private ScriptEvent At(ScriptEvent e, int entity)
        => _world is IEntitySlotWorld && e is { } stamped ? stamped with
        {
            EntitySlot = SlotOf(entity),
        } : e;

    /// <summary>A script command's operand with the ROM's undefined byte read as unset.</summary>
    private static int? Provided(int operand)
        => operand == 255 ? null : operand;

    /// <summary>The offsets a follower stands at from its leader, by the place a script command names.</summary>
    private static readonly (int X, int Y)[] FollowerPositions =
    [
        (24, 0), (0, -24), (-24, 0), (0, 24), (24, -24), (-24, -24), (-24, 24), (24, 24),
    ];

    /// <summary>
    /// Places 0 to 7 index the table. Place 2 gives (-24, 0), the same offset that AddFollower
    /// uses.
    /// </summary>
    private static (int X, int Y) FollowPlace(int place)
    {
        if (place >= FollowerPositions.Length) throw new NotSupportedException(
            $"script command 2C places a follower at place {place}: the ROM's table has only "
            + $"{FollowerPositions.Length} entries");
        return FollowerPositions[place];
    }

    /// <summary>Shows the line at the text cursor and moves the cursor on.</summary>
    private void ShowCursorText(int portrait, int speaker, bool keepOpen)
    {
        // A textbox needs a cursor already set in this world, by SetTextIndex or otherwise. An
        // unset cursor throws rather than show a guessed line.
        if (_world.TextCursor is not { } line) throw new NotSupportedException(
            $"script command {(keepOpen ? "02" : "00")} shows text before the script has set "
            + "the text cursor (04): the cursor is left over from earlier scripts and is not "
            + "modelled");
        ShowLine(line, portrait, speaker, keepOpen);
        _world.TextCursor = line + 1;
    }

    private void ShowLine(int line, int portrait, int speaker, bool keepOpen)
    {
        // Only both operands at 0xff mean no speaker, and then the event is not stamped with a
        // slot. A speaker of 0xff beside a real portrait still counts as speaker 255.
        int? speakerOrNotApplicable
            = portrait == 0xff && speaker == 0xff ? null : speaker;
        // Copied, so later name writes do not change an event already recorded. With no names, the
        // event holds null.
        IReadOnlyList<int>? names
            = _world.DialogueNames.Count > 0 ? [.. _world.DialogueNames] : null;
        ScriptEvent shown = keepOpen
            ? new DialogueShownOpen(line, speakerOrNotApplicable, portrait, names, _world.DialogueNumber)
            : new DialogueShown(line, speakerOrNotApplicable, portrait, names, _world.DialogueNumber);
        _events.Add(speakerOrNotApplicable is { } who ? At(shown, who) : shown);
        _world.Yielded();
    }

    /// <summary>Writes a textbox's two names over the first two, as SCR_TextboxSet_WithNames does.</summary>
    /// <remarks>Kept per <see cref="IScriptWorld.SetDialogueName"/>'s contract.</remarks>
    private void SetNames(int name1, int name2)
    {
        // Both slots are written every time, so names left from an earlier textbox are replaced.
        _world.SetDialogueName(0, name1);
        _world.SetDialogueName(1, name2);
    }

    /// <summary>A join: fanfare, message and the wait that follows it.</summary>
    /// <remarks>
    /// ctx: SCENE_JOIN_SARAH/_CHESTER @ $02/5F5E..$02/5F82. The enemy bit joins both fillers
    /// and shows the line for them; a single ally is named in the message together with its
    /// class. The music is then let out, the player's input is waited for, the message is
    /// hidden and the scene sleeps a few frames.
    /// </remarks>
    private void Join(int ally, bool sadJoin)
    {
        // The fanfare is recorded before the join and its message.
        _events.Add(new SoundCommandPlayed(SF2.Core.Sound.SoundCommand.FromWord(sadJoin ? MusicSadJoin : MusicJoin)));
        // The join tells the battle who is to fight: a specific ally replaces its
        // filler; the enemy bit joins both fillers, and names neither of them.
        if (ally == EnemyBit)
        {
            _world.JoinForce(AllySarah);
            _world.JoinForce(AllyChester);
            ShowLine(447, 0xff, 0xff, keepOpen: true);
        }
        else
        {
            _world.JoinForce(ally);
            // The names go in before ShowLine, which copies the dialogue names into the event when
            // the line is shown.
            _world.SetDialogueName(0, ally);
            _world.SetDialogueName(1, _world.ClassOf(ally));
            ShowLine(446, 0xff, 0xff, keepOpen: true);
        }
        // These steps are only recorded. The world gets a single frame after all of them.
        _events.Add(new SoundCommandPlayed(SF2.Core.Sound.SoundCommand.FromWord(WaitForMusicEnd)));
        _events.Add(new SoundCommandPlayed(SF2.Core.Sound.SoundCommand.FromWord(PlayPreviousMusic)));
        _events.Add(new PlayerInputWaited());
        _events.Add(new TextAndPortraitHidden());
        _events.Add(new ScriptPaused(JoinSleepFrames));
        _world.Yielded();
    }

    /// <summary>
    /// Calls a native routine, or refuses to.
    /// </summary>
    /// <remarks>
    /// A host's world may run them; one that cannot does the same as one that never heard
    /// of the command (ctx: SCENE_CALL_NATIVE_CODE @ $02/5ec6).
    /// </remarks>
    private void CallNative(NativeRoutine routine)
    {
        // A native world may add its own events to the log. A false return falls through to the
        // throw, as for a world with no native support.
        if (_world is IScriptNativeWorld native && native.TryCallNative(routine, _events)) return;
        throw new NotSupportedException(
            $"script command 0A calls native routine {routine}, which is not ported in this world");
    }

    /// <summary>
    /// A dead ally's command is skipped whole: the world is not told and no event is recorded.
    /// </summary>
    private bool SkippedForDeadAlly(ISkippedForDeadAlly command)
        => _world.IsDeadAlly(command.DeadCheckedEntity);

    /// <summary>A wait naming an entity that is not on the map.</summary>
    /// <remarks>
    /// Where the entity is not on the overworld, the ROM's wait never ends (ctx
    /// @ $02/5D4C..$02/5D58; OVERWORLD_ENTITY_IDLE_CHECK @ $1e/afe0), so the machine refuses
    /// rather than guess.
    /// </remarks>
    private void RequirePresent(int entity, ScriptCommand command)
    {
        // Checked before the world is told anything. A refused wait starts nothing and records no
        // event.
        if (_world.IsEntityPresent(entity)) return;
        throw new NotSupportedException(
            $"script command {command.Index:X2} waits on entity {entity} (combatant {entity}), "
            + "which is not on the map: the ROM waits for it forever (decision D5)");
    }

    private void ApplyMapCommand(ScriptCommand command)
    {
        switch (command)
        {
            case SetBlocks sb:
                _world.CopyBlocks(sb.SourceX, sb.SourceY, sb.Width, sb.Height,
                    sb.DestinationX, sb.DestinationY);
                _events.Add(new MapBlocksCopied(sb.SourceX, sb.SourceY, sb.Width, sb.Height,
                    sb.DestinationX, sb.DestinationY));
                break;

            case SetBlocksVar sv:
                _world.CopyBlocks(sv.SourceX, sv.SourceY, sv.Width, sv.Height,
                    sv.DestinationX, sv.DestinationY);
                _events.Add(new MapBlocksCopied(sv.SourceX, sv.SourceY, sv.Width, sv.Height,
                    sv.DestinationX, sv.DestinationY));
                break;

            case ResetMap:
                // The reload is the renderer's; whether the area the scene was entered
                // from changes with it is the host's to say.
                _world.ResetMap();
                // Area is read after the reset, so the event holds the area as the reset leaves
                // it.
                _events.Add(new MapReset(_world is IMapLoadWorld rr ? rr.Area : null));
                break;

            case LoadMapAndFadeIn m:
                // The fade first, then the map (ctx: SCENE_LOAD_MAP_AND_FADE_IN @ 02/5BF5).
                _events.Add(new ScreenFaded(ScreenFade.OutToBlack));
                LoadScriptMap(m.Map, m.CameraX, m.CameraY);
                break;

            case LoadMap m:
                LoadScriptMap(m.Map, m.CameraX, m.CameraY);
                break;

            case ReloadMap rm:
                // A plain world reloads without the camera, but the event still records the camera
                // operands.
                if (_world is IMapLoadWorld reload) reload.ReloadMap(rm.CameraX, rm.CameraY);
                else _world.ReloadMap();
                _events.Add(new MapReloaded(
                    rm.CameraX, rm.CameraY, _world is IMapLoadWorld rla ? rla.Area : null));
                break;

            case LoadMapEntities le:
                LoadEntityList(le.List, false);
                break;

            case ReloadEntities re:
                LoadEntityList(re.List, true);
                break;

            case LoadEntitiesFromMapSetup ls:
                // A host's world rebuilds its own map's setup cast and records the load.
                if (_world is IEntityListWorld setup) _events.Add(
                    setup.LoadMapSetupEntities(ls.X, ls.Y, ls.Facing));
                else _world.LoadMapSetupEntities(ls.X, ls.Y, ls.Facing);
                break;

            case RoofEvent re:
                _world.CopyRoofBlocks(re.X, re.Y);
                break;

            case StepEvent se:
                // The door sound plays only when the world opens a door there.
                if (_world.OpenDoor(se.X, se.Y))
                    _events.Add(new SoundCommandPlayed(SF2.Core.Sound.SoundCommand.FromWord(92)));
                break;

            default:
                throw new NotSupportedException(
                    $"script command {command.Index:X2} ({command.GetType().Name}) is not a map "
                    + "command");
        }
    }

    /// <summary>Loads a script command's map, through a host that records the load.</summary>
    private void LoadScriptMap(int map, int cameraX, int cameraY)
    {
        // A plain world gets the map only, while the event still records the camera operands.
        if (_world is IMapLoadWorld load) load.LoadMap(map, cameraX, cameraY);
        else _world.LoadMap(map);
        _events.Add(new MapLoaded(map, cameraX, cameraY, _world is IMapLoadWorld loaded ? loaded.Area : null));
    }

    private void LoadEntityList(EntityListLabel label, bool reload)
    {
        if (_world is IEntityListWorld world)
        {
            // Only a listing world gets the resolved list and records the event it returns. Others
            // get the label, and no event is recorded.
            EntityList list = _set.EntityList(label);
            _events.Add(reload ? world.ReloadEntities(list) : world.LoadMapEntities(list));
            return;
        }
        if (reload) _world.ReloadEntities(label); else _world.LoadMapEntities(label);
    }
}
