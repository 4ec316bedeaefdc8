namespace SF2.Core.Field.Events;

using System;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Services;
using SF2.Core.Field.Rules;
using SF2.Core.Field.Services;
using SF2.Core.Game;
using SF2.Core.Game.Caravan;
using SF2.Core.Game.Rules;
using SF2.Core.Random;
using SF2.Core.Sound;
using SF2.Core.Script;

/// <summary>
/// The map-setups dialect's action dispatcher: runs a map setup's init function and its zone, item, entity and area-description
/// handlers, and shows the result of a search.
/// </summary>
public static class MapEventRunner
{
    // messages.asm:3799-3800 — MSG_INVESTIGATED_THE_AREA, then MSG_NOTHING_WAS_THERE
    private const int InvestigatedTheArea = 423;
    private const int NothingWasThere = 412;

    // syssound.asm:76 — SFX_MUSIC_ITEM, the found-item track
    private const int MusicItem = 27;

    // syssound.asm:88 — SFX_WAIT_FOR_MUSIC_END and SFX_RETURN_PREVIOUS_MUSIC, the pair the screen is held on
    private const int WaitForMusicEnd = 240;

    private const int PlayPreviousMusic = 251;

    /// <summary>Drops the item's high bit before it is matched against the item-event table.</summary>
    private const int ItemEntryMask = 0x7F;

    // gameflags.asm:12,15 — BATTLE_COMPLETED_FLAGS_START and BATTLE_UNLOCKED_FLAGS_START
    private const int BattleCompletedFlagsStart = 500;

    private const int BattleUnlockedFlagsStart = 400;

    /// <summary>
    /// INIT_FUNCTION, read once when the map is made (mapsetupsfunctions_1.asm:11-12). A map without a setup runs nothing.
    /// </summary>
    public static void RunInitFunction(ServiceContext context, MapEventEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(environment);
        // "Without init function" (mapsetupsfunctions_1.asm:16-17)
        if (environment.Setup is not { } setup)
        {
            return;
        }

        Run(context, environment, environment.Programs.Program(setup.InitFunction));
    }

    /// <summary>The zone-event table's dispatcher (mapsetupsfunctions_1.asm:34-42): the first entry whose cell the event is on,
    /// else the default. The entities land once the handler has run.</summary>
    public static void RunZoneEvent(ServiceContext context, MapEventEnvironment environment, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(environment);
        var world = World(context, environment);

        // the map's init actscript goes into its slot before the zone handler runs
        world.ApplyInitActscript();
        // A map without a setup still gets its init actscript and lands its entities.
        if (environment.Setup is not { } setup)
        {
            world.LandEntities();
            return;
        }

        var table = setup.ZoneEvents
            ?? throw new NotSupportedException(
                $"map {context.State.Saved.Map}'s setup puts a bare rts where its zone-event table is, so no dispatcher can read one (mapsetupsfunctions_1.asm:39-41); the ROM would read the following data as a table");
        // The default runs when no entry matches, including when the table has no entries.
        var handler = table.Default;
        foreach (var entry in table.Entries)
        {
            // A null X or Y matches any cell. The first matching entry wins, so a wildcard entry
            // placed early hides the entries after it.
            if (entry.X is { } xCell && xCell != x)
            {
                continue;
            }

            if (entry.Y is { } yCell && yCell != y)
            {
                continue;
            }

            handler = entry.Handler;
            break;
        }

        // the handler runs with the evented cell, which a reload warp reads
        var program = environment.Programs.Program(handler);
        Run(context, environment, program, (x, y));
        // The message window is closed even when the handler showed nothing.
        context.Emit(new MessageWindowClosed());

        // the entities stand at their landed cells once the handler is done
        world.LandEntities();
    }

    /// <summary>The item-event table's dispatcher: the first entry matching the cell, the facing and the item, else the default.
    /// Answers whether the handler consumed the item.</summary>
    public static bool RunItemEvent(ServiceContext context, MapEventEnvironment environment, int x, int y, int facing, int item)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(environment);
        // Only the low byte of y is kept. It is stored before the setup check, so a map without a
        // setup still records it.
        Field(context).EventRelativePosition = y & 0xFF;
        // Item 0x85 is matched as 5.
        var wanted = item & ItemEntryMask;

        if (environment.Setup is not { } setup)
        {
            return false;
        }

        var table = setup.ItemEvents
            ?? throw new NotSupportedException(
                $"map {context.State.Saved.Map}'s setup puts a bare rts where its item-event table is, so no dispatcher can read one (mapsetupsfunctions_1.asm:105-107)");
        var handler = table.Default;
        foreach (var entry in table.Entries)
        {
            if (entry.X is { } xCell && xCell != x)
            {
                continue;
            }

            if (entry.Y is { } yCell && yCell != y)
            {
                continue;
            }

            // A null facing matches any facing.
            if (entry.Facing is { } needed && needed != facing)
            {
                continue;
            }

            // the item is compared without its high bit, so an item held with it answers an entry written without it
            if (entry.Item != wanted)
            {
                continue;
            }

            handler = entry.Handler;
            break;
        }

        var result = Run(context, environment, environment.Programs.Program(handler));
        context.Emit(new MessageWindowClosed());
        // This is false unless the handler ran SetItemConsumed with true.
        return result.ItemConsumed;
    }

    /// <summary>
    /// The entity-event table's dispatcher (followfunctions_1.asm:756): the first entry for the entity, else the default.
    /// The speaker is set from the entity, the entity turns to face the player when the entry asks for it, and its facing is
    /// restored afterwards when the entry asks for that.
    /// </summary>
    public static void RunEntityEvent(ServiceContext context, MapEventEnvironment environment, int entity, int facing, int playerFacing)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(environment);
        var field = Field(context);
        // The low byte is stored before the setup check, so a map without a setup still records
        // it.
        field.EventRelativePosition = playerFacing & 0xFF;
        if (environment.Setup is not { } setup)
        {
            return;
        }

        var table = setup.EntityEvents
            ?? throw new NotSupportedException(
                $"map {context.State.Saved.Map}'s setup puts a bare rts where its entity-event table is, so no dispatcher can read one (mapsetupsfunctions_1.asm:175-177)");
        var handler = table.Default.Handler;
        var options = table.Default.Options;
        foreach (var entry in table.Entries)
        {
            // Only the entity's low byte is compared. Entity 0x105 matches an entry for 5.
            if (entry.Entity != (entity & 0xFF))
            {
                continue;
            }

            handler = entry.Handler;
            options = entry.Options;
            break;
        }

        var world = World(context, environment);

        // the speaker is the entity itself
        var speaker = new Speaker();
        SetSpeakerOf(context, environment, world, speaker, entity);
        // The portrait window opens only when the entity's sprite gave a portrait.
        if (speaker.Portrait is not null)
        {
            context.Emit(new SpeakerPortraitOpened());
        }

        // the emitted key is the slot that holds the entity at the time of the turn
        if (options.TurnToFacePlayer)
        {
            // This is the opposite of the player's facing, taken modulo 4. Facing 0 gives 2, and
            // facing 3 gives 1 (5 & 3).
            var turned = (playerFacing + 2) & 3;
            var slot = world.SlotOf(entity);
            world.SetEntityFacing(entity, turned);
            context.Emit(new EntityFacingTurned(entity, turned) { EntitySlot = slot });
        }

        // The same Speaker object is passed down, so speaker changes the handler makes outlast
        // each instruction.
        Run(context, environment, environment.Programs.Program(handler), speaker: speaker);
        if (options.RestoreFacing)
        {
            // The slot is read again here, because the handler may have moved the entity to a
            // different slot.
            var slot = world.SlotOf(entity);
            // The facing passed in is restored, masked to two bits, so 6 becomes 2. It is not the
            // facing the entity had before the turn.
            world.SetEntityFacing(entity, facing & 3);
            context.Emit(new EntityFacingTurned(entity, facing & 3) { EntitySlot = slot });
        }

        context.Emit(new MessageWindowClosed());
    }

    /// <summary>The area description at a cell (followfunctions_1.asm:1100). Answers whether one was shown.</summary>
    public static bool RunAreaDescription(ServiceContext context, MapEventEnvironment environment, int x, int y, bool fromFieldMenu)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(environment);
        if (environment.Setup?.AreaDescriptions is not { } section)
        {
            return false;
        }

        foreach (var entry in section.Entries)
        {
            if (entry.X != x || entry.Y != y)
            {
                continue;
            }

            // An entry in mode 0 (InspectOnly) matches from any source. Every other entry matches
            // only when the search comes from the field menu.
            if (entry.Mode != AreaDescriptionMode.InspectOnly && !fromFieldMenu)
            {
                continue;
            }

            switch (entry.Action)
            {
                case InvestigatedArea investigated:
                    Say(context, InvestigatedTheArea + investigated.InvestigationKind);
                    Say(context, section.BaseText + investigated.DescriptionIndex);
                    break;
                case RunsAreaDescriptionHandler runs:
                    Run(context, environment, environment.Programs.Program(runs.Handler));
                    break;
                default:
                    throw new NotSupportedException($"the area description at ({x},{y}) has an action the engine does not know: {entry.Action.GetType().Name}");
            }

            // Only the first matching entry at the cell is shown. Later entries at the same cell
            // are never reached.
            return true;
        }

        return false;
    }

    /// <summary>
    /// The result of a search, shown with the shipped lines: the container's line, then the found item or the empty line;
    /// an area description runs the map setup's own, and an empty search from the field menu says nothing was there.
    /// </summary>
    public static void ShowSearch(ServiceContext context, MapEventEnvironment environment, AreaSearch result, SearchSource source)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(result);
        switch (result.Found)
        {
            case SearchFinding.Chest:
                Say(context, 403, new[] { 0 });
                ShowFound(context, result, emptyLine: 408);
                break;
            case SearchFinding.Vase:
                Say(context, 404, new[] { 0 });
                ShowFound(context, result, emptyLine: 409);
                break;
            case SearchFinding.Barrel:
                Say(context, 405, new[] { 0 });
                ShowFound(context, result, emptyLine: 410);
                break;
            case SearchFinding.Bookshelf:
                Say(context, 427, new[] { 0 });
                ShowFound(context, result, emptyLine: NothingWasThere);
                break;
            case SearchFinding.Searchable:
                Say(context, InvestigatedTheArea, new[] { 0 });
                ShowFound(context, result, emptyLine: NothingWasThere);
                break;
            case SearchFinding.AreaDescription:
                // The search report and the map setup must agree on this cell, or this throws.
                if (!RunAreaDescription(context, environment, result.X, result.Y, source == SearchSource.FieldMenu))
                {
                    throw new InvalidOperationException("the search reported an area description and the map setup has none at the cell");
                }

                break;
            default:
                // An empty search from any other source shows nothing, but the window is still
                // closed below.
                if (source == SearchSource.FieldMenu)
                {
                    Say(context, InvestigatedTheArea, new[] { 0 });
                    Say(context, NothingWasThere);
                }

                break;
        }

        context.Emit(new MessageWindowClosed());
    }

    /// <summary>The found item and who received it, with the item jingle and the hold on the music's end; a negative receiver
    /// is the line for an item that will be received later, and no item is the empty line.</summary>
    private static void ShowFound(ServiceContext context, AreaSearch result, int emptyLine)
    {
        // Any negative item means nothing was found.
        if (result.Item < 0)
        {
            Say(context, emptyLine);
            return;
        }

        var item = result.Item;
        Say(context, 413, new[] { 0, item });
        switch (result.Receiver)
        {
            case 0:
                PlayItemJingle(context);
                Say(context, 415, new[] { 0, item });
                Hold(context);
                return;
            case > 0:
                PlayItemJingle(context);
                Say(context, 416, new[] { 0, item, result.Receiver });
                Hold(context);
                return;
            default:
                Say(context, 417, new[] { 0 });
                return;
        }
    }

    private static void PlayItemJingle(ServiceContext context) =>
        context.Emit(new SoundPlayed(SoundCommand.FromWord(MusicItem)));

    private static void Hold(ServiceContext context)
    {
        // These are emitted in a fixed order: wait for the jingle to end, then go back to the
        // previous music, then hold the message.
        context.Emit(new SoundPlayed(SoundCommand.FromWord(WaitForMusicEnd)));
        context.Emit(new SoundPlayed(SoundCommand.FromWord(PlayPreviousMusic)));
        context.Emit(new MessageHeld());
    }

    /// <summary>
    /// Shows one line of text; the names default to the field's dialogue names.
    /// </summary>
    private static void Say(ServiceContext context, int line, IReadOnlyList<int>? names = null) =>
        FieldText.Say(context, line, names ?? Field(context).DialogueNames.ToArray());

    /// <summary>
    /// Walk one decoded handler until it returns.
    /// </summary>
    private static RunResult Run(ServiceContext context, MapEventEnvironment environment, MapEventProgram program, (int X, int Y)? zoneCell = null, Speaker? speaker = null)
    {
        speaker ??= new Speaker();
        var world = World(context, environment);
        var state = context.State.Saved;
        var itemConsumed = false;
        // Every MapEventCall and MapEventCallWithArgument overwrites this flag, and any routine
        // other than a yes/no prompt writes false. JumpIfAnsweredNo therefore reads only the most
        // recent routine call, and it falls through when no routine has been called yet.
        var wasAsked = false;
        // There is only one saved speed. A second remember overwrites the first, and a restore
        // leaves the saved value in place, so a later restore sets the same speed again.
        var savedSpeed = (int?)null;

        var line = 0;
        while (true)
        {
            // a handler that falls off its own end would run whatever the ROM placed after it
            if ((uint)line >= (uint)program.Lines.Count)
            {
                throw new NotSupportedException(
                    $"map event handler {program.Id} falls off the end of its decoded instructions: the ROM would run whatever code follows it");
            }

            switch (program.Lines[line].Instruction)
            {
                case MapEventReturn:
                    return new RunResult(itemConsumed);
                case MapEventJump jump:
                    // Jump targets are labels, which program.Line turns into instruction indices.
                    line = program.Line(jump.To);
                    continue;
                case MapEventJumpIfFlagClear jump:
                    if (!GameFlags.Check(state, jump.Flag))
                    {
                        line = program.Line(jump.To);
                        continue;
                    }

                    break;
                case MapEventJumpIfFlagSet jump:
                    if (GameFlags.Check(state, jump.Flag))
                    {
                        line = program.Line(jump.To);
                        continue;
                    }

                    break;
                case MapEventJumpIfAnsweredNo jump:
                    // A true value means the last routine call was a yes/no prompt answered no.
                    if (wasAsked)
                    {
                        line = program.Line(jump.To);
                        continue;
                    }

                    break;
                case MapEventJumpIfPlayerNotAt jump:
                    if (!PlayerIsAt(context, jump.X, jump.Y))
                    {
                        line = program.Line(jump.To);
                        continue;
                    }

                    break;
                // The answer is already held in wasAsked, so this step changes nothing.
                case MapEventTestAnswer:
                    break;
                case MapEventSetFlag flag:
                    GameFlags.Set(state, flag.Flag);
                    break;
                case MapEventClearFlag flag:
                    GameFlags.Clear(state, flag.Flag);
                    break;
                case MapEventSetEgressMap egress:
                    context.State.EgressMap = egress.Map;
                    break;
                case MapEventSetMessageSpeed set:
                    SetMessageSpeed(context, set.Speed);
                    break;
                case MapEventRememberMessageSpeed:
                    savedSpeed = context.State.MessageSpeed;
                    break;
                case MapEventRestoreMessageSpeed:
                    if (savedSpeed is null)
                    {
                        throw new NotSupportedException(
                            $"map event handler {program.Id} puts the message speed back with setSavedByte and nothing on its stack: " +
                            "no MapEventRememberMessageSpeed (getSavedByte MESSAGE_SPEED + movem.l d0,-(sp)) precedes it in this program, and the ROM would pop the caller's stack");
                    }

                    SetMessageSpeed(context, (int)savedSpeed);
                    break;
                case MapEventClearFollowers:
                    // This empties the follower list without touching the entities.
                    Field(context).Roles.Followers = Array.Empty<int>();
                    break;
                case MapEventSetDialogueName name:
                    Field(context).DialogueNames[0] = name.Name;
                    break;
                case MapEventClearDialogueName:
                    // Name 0 replaces the first dialogue name. Say copies the names array, so
                    // lines already shown keep the old name.
                    Field(context).DialogueNames[0] = 0;
                    break;
                case MapEventSetItemConsumed set:
                    itemConsumed = set.Consumed;
                    break;
                case MapEventQueueMapReload:
                    // RELOADMAP onto the evented cell, which only a zone event provides
                    Field(context).PendingEvent = ReloadWarp(context, zoneCell);
                    break;
                case MapEventShowText text:
                    Say(context, text.Text);
                    // a walking entity's step lands between the lines of a caption
                    world.LandEntities();
                    break;
                case MapEventCloseText:
                    context.Emit(new MessageDialogueClosed());
                    break;
                case MapEventPlaySound:
                    // a sound write — MapEventRunner maps no music or sfx writes yet
                    break;
                case MapEventRunScript run:
                    RunScript(context, environment, world, run.Script, speaker);
                    break;
                case MapEventSpeaker set:
                    SetSpeakerOf(context, environment, world, speaker, set.Entity);
                    break;
                case MapEventSaveSpeech:
                    speaker.SavedSpeechSfx = speaker.SpeechSfx;
                    break;
                case MapEventClearSpeech:
                    speaker.SpeechSfx = 0;
                    ReportSpeaker(context, speaker);
                    break;
                case MapEventRestoreSpeech:
                    speaker.SpeechSfx = speaker.SavedSpeechSfx;
                    ReportSpeaker(context, speaker);
                    break;
                // These two portrait calls are matched before the general MapEventCall case below,
                // which would otherwise take them and emit nothing. Because they never write
                // wasAsked, a portrait call placed between a yes/no prompt and its
                // JumpIfAnsweredNo keeps that answer. With TailCall set, the handler ends at the
                // call.
                case MapEventCall { Routine: MapEventRoutine.DisplayCurrentPortrait } display:
                    if (speaker.Portrait is not null)
                    {
                        context.Emit(new SpeakerPortraitOpened());
                    }

                    if (display.TailCall)
                    {
                        return new RunResult(itemConsumed);
                    }

                    break;
                case MapEventCall { Routine: MapEventRoutine.ClosePortraitWindow } close:
                    context.Emit(new SpeakerPortraitClosed());
                    if (close.TailCall)
                    {
                        return new RunResult(itemConsumed);
                    }

                    break;
                case MapEventMakeEntityWalk make:
                    world.StartWalkingActscript(make.Entity);
                    break;
                case MapEventRestoreAllyToMax restore:
                    RestoreAlly(state, restore.Ally);
                    break;
                case MapEventOpenShop shop:
                    Shop(context, environment, shop.Shop);
                    break;
                case MapEventCall call:
                    // the routine's answer is what a following JumpIfAnsweredNo reads
                    wasAsked = Call(context, environment, world, call.Routine, null, zoneCell);
                    break;
                case MapEventCallWithArgument call:
                    wasAsked = Call(context, environment, world, call.Routine, call.Argument, zoneCell);
                    break;
                case MapEventNativeBody native:
                    throw new NotSupportedException(
                        $"map event handler {native.Handler.Id} is a native body: the decoder could not express its code (task F-05, decision D3), so its effects are not ported");
                default:
                    throw new NotSupportedException(
                        "map event instruction " + program.Lines[line].Instruction.GetType().Name + " is not implemented");
            }

            line++;
        }
    }

    /// <summary>
    /// Sets the speaker's portrait and speech sound from the entity's sprite; an entity that holds no slot leaves the speaker as it is.
    /// </summary>
    private static void SetSpeakerOf(ServiceContext context, MapEventEnvironment environment, FieldScriptWorld world, Speaker speaker, int entity)
    {
        // A missing service table or an entity with no slot returns without emitting SpeakerSet,
        // so the previous speaker stays in force.
        if (environment.Services is not { } services)
        {
            return;
        }

        var slot = world.SlotOrNone(entity);
        if (slot < 0)
        {
            return;
        }

        var (portrait, sfx) = services.DialogueOf(Field(context).Entities[slot].Sprite);
        speaker.Portrait = portrait;
        speaker.SpeechSfx = sfx;
        ReportSpeaker(context, speaker);
    }

    /// <summary>Sets the message speed and reports the change.</summary>
    private static void SetMessageSpeed(ServiceContext context, int speed)
    {
        context.State.MessageSpeed = speed;
        context.Emit(new MessageSpeedChanged(speed));
    }

    /// <summary>
    /// Reports the speaker's portrait, the portrait as drawn for the current combatants, and the speech sound.
    /// </summary>
    private static void ReportSpeaker(ServiceContext context, Speaker speaker)
    {
        // DrawnPortrait is null exactly when the speaker has no portrait.
        context.Emit(new SpeakerSet(
            speaker.Portrait,
            speaker.SpeechSfx)
        {
            DrawnPortrait = speaker.Portrait is { } letter ? PromotedPortraits.Drawn(letter, context.State.Saved.Combatants) : null,
        });
    }

    private static void RunScript(ServiceContext context, MapEventEnvironment environment, FieldScriptWorld world, ScriptLabel script, Speaker speaker)
    {
        // This snapshot is taken before the script runs, because the script may change sprites.
        // ReportScriptSpeech replays those changes starting from this snapshot.
        var sprites = Field(context).Entities.Select(e => e.Sprite).ToArray();
        var machine = new ScriptMachine(environment.Scripts, environment.ScriptEntry(script), world);
        var emitted = 0;

        void Drain()
        {
            // Only the events added since the previous drain are emitted. A drain that finds none
            // still emits an empty MapScriptPlayed.
            var fresh = machine.Events.Skip(emitted).ToArray();
            emitted = machine.Events.Count;
            context.Emit(new MapScriptPlayed(fresh));
        }

        machine.Resume();
        Drain();
        // Each pending question is answered from the yes/no prompt and the machine resumes. The
        // loop ends once the machine stops asking.
        while (machine.Pending is not null)
        {
            machine.Answer(context.Ask<YesNoAnswer>(new YesNoQuestion()));
            Drain();
        }

        // a portrait of 255 is none
        foreach (var entry in machine.Events)
        {
            // This runs after the script is done and emits every textbox the script showed,
            // including those already sent inside a MapScriptPlayed.
            if (entry is DialogueShown shown)
            {
                context.Emit(new MessageShown(
                    shown.Line,
                    shown.Names ?? Array.Empty<int>(),
                    shown.Number is { } number ? number : null,
                    shown.Portrait != 255 ? shown.Portrait : null));
            }
            else if (entry is DialogueShownOpen opened)
            {
                context.Emit(new MessageShown(
                    opened.Line,
                    opened.Names ?? Array.Empty<int>(),
                    opened.Number is { } number ? number : null,
                    opened.Portrait != 255 ? opened.Portrait : null));
            }
        }

        ReportScriptSpeech(context, environment, speaker, machine.Events, sprites);
    }

    /// <summary>The speech sound of the script's last textbox's speaker: the sprite its slot held before the script, as the script
    /// changed it up to that textbox. A script that hides the speaker or loads a list without its slot fails loudly.</summary>
    private static void ReportScriptSpeech(ServiceContext context, MapEventEnvironment environment, Speaker speaker, IReadOnlyList<ScriptEvent> events, int[] spritesBefore)
    {
        var last = -1;
        for (var i = 0; i < events.Count; i++)
        {
            if (events[i] is DialogueShown or DialogueShownOpen)
            {
                last = i;
            }
        }

        // A script that showed no textbox leaves the speaker as it was and reports nothing.
        if (last < 0)
        {
            return;
        }

        var textbox = events[last];
        var portrait = textbox is DialogueShown shown ? shown.Speaker : ((DialogueShownOpen)textbox).Speaker;
        // A textbox with no speaker entity reports a speech sound of 0.
        var sfx = 0;
        if (portrait is not null)
        {
            // Without service tables the speech sound cannot be looked up, so the speaker is
            // neither changed nor reported.
            if (environment.Services is not { } services)
            {
                return;
            }

            int sprite;
            if (textbox.EntitySlot is not { } pick)
            {
                throw new NotSupportedException(
                    $"the handler's script's last textbox names entity {portrait}, which holds no slot: its speech sound is not decided");
            }

            // what the speaker's slot was loaded with, in script order, starting from the sprite it held before the script
            sprite = spritesBefore[pick];
            // Only events before the last textbox are replayed, so a sprite change after it does
            // not affect the speech sound.
            for (var i = 0; i < last; i++)
            {
                switch (events[i])
                {
                    case EntitySpriteSet set when set.EntitySlot == pick:
                        sprite = set.Sprite;
                        break;
                    case EntityCreated give when give.EntitySlot == pick:
                        sprite = give.Sprite;
                        break;
                    case EntitiesDeclared declared when declared.Entities.Any(d => d.Slot == pick):
                        sprite = declared.Entities.First(d => d.Slot == pick).Row.Sprite;
                        break;
                    // This unguarded case must stay below the guarded EntitiesDeclared case above
                    // it. It is reached only by a list that leaves out the speaker's slot.
                    case EntitiesDeclared:
                        throw new NotSupportedException(
                            $"the handler's script loads an entity list that does not declare the slot of its speaker (entity {portrait}) before the last textbox: its speech sound is not decided");
                    case EntityHidden hid when hid.EntitySlot == pick:
                        throw new NotSupportedException(
                            $"the handler's script hides its speaker (entity {portrait}) before its last textbox: the sprite row the sound is read from is not decided");
                }
            }

            (_, sfx) = services.DialogueOf(sprite);
        }

        // This runs only once a textbox was found and the sound could be decided.
        speaker.SpeechSfx = sfx;
        ReportSpeaker(context, speaker);
    }

    /// <summary>Refills a combatant's HP and MP to their maxima.</summary>
    private static void RestoreAlly(BattleState state, int ally)
    {
        // The unsigned compare also rejects a negative ally.
        if ((uint)ally >= (uint)state.Combatants.Length)
        {
            throw new NotSupportedException($"the map event refills combatant {ally}, which the combatant table does not hold");
        }

        var combatant = state.Combatants[ally];
        combatant.Hp = combatant.HpMax;
        combatant.Mp = combatant.MpMax;
    }

    /// <summary>
    /// Whether the player, the field's first entity, is present and stands at the cell.
    /// </summary>
    private static bool PlayerIsAt(ServiceContext context, int x, int y)
    {
        // Entity 0 is the player. The cell matches only while that entity is present.
        var player = Field(context).Entities[0];
        return player.Present && player.X == x && player.Y == y;
    }

    /// <summary>
    /// Opens the shop with the given inventory.
    /// </summary>
    private static void Shop(ServiceContext context, MapEventEnvironment environment, int shop)
    {
        var services = environment.Services
            ?? throw new NotSupportedException($"map event handler opens shop {shop} and the engine has no shop inventories (ServiceTables)");
        // The unsigned compare also rejects a negative shop index.
        if ((uint)shop >= (uint)services.Shops.Length)
        {
            throw new NotSupportedException($"map event handler opens shop {shop}, and the ROM has {services.Shops.Length} inventories");
        }

        var battle = environment.Battle
            ?? throw new NotSupportedException($"map event handler opens shop {shop} and the engine has no item table");
        global::SF2.Core.Field.Services.Shop.Menu(battle, services.Shops[shop]).Invoke(context);
    }

    private static FieldState Field(ServiceContext context) => context.State.Field
        ?? throw new InvalidOperationException("a map event runs between battles, where GameState.Field is the map (F-34); it is null in marathon mode and in battle");

    private static FieldScriptWorld World(ServiceContext context, MapEventEnvironment environment) =>
        new FieldScriptWorld(context.State, environment.Actscripts, null, environment.AllyMapSprite, environment.Battle, environment.Maps, environment.ActscriptAt, environment.FollowerScripts);

    /// <summary>
    /// Runs one map-event routine. Returns true only for a yes/no prompt answered no.
    /// </summary>
    private static bool Call(ServiceContext context, MapEventEnvironment environment, FieldScriptWorld world, MapEventRoutine routine, int? argument, (int X, int Y)? zoneCell)
    {
        switch (routine)
        {
            case MapEventRoutine.MoveEntityOutOfMap:
                // This holds a slot, not an entity. An entity without a slot is left alone.
                var entity = world.SlotOrNone(Require(argument, routine));
                if (entity >= 0)
                {
                    world.Field.Entities[entity] = FieldEntity.Empty;
                }

                return false;
            case MapEventRoutine.CheckRandomBattle:
                CheckRandomBattle(context, Require(argument, routine), zoneCell);
                return false;
            case MapEventRoutine.ReceiveMandatoryItem:
                Inventory.ReceiveMandatoryItem(context, Require(argument, routine), discardAllowed: 0);
                return false;
            case MapEventRoutine.YesNoPrompt or MapEventRoutine.AltYesNoPrompt:
                // A yes answer returns false, so only a no makes JumpIfAnsweredNo jump.
                return !context.Ask<YesNoAnswer>(new YesNoQuestion()).Yes;
            case MapEventRoutine.ChurchMenu:
                Church.Menu(BattleOf(environment, routine)).Invoke(context);
                return false;
            case MapEventRoutine.CaravanMenu:
                CaravanItems.Menu(context, BattleOf(environment, routine).Items, ServiceTablesOf(environment, routine), BattleOf(environment, routine));
                return false;
            case MapEventRoutine.DisplayCurrentPortrait or MapEventRoutine.WaitForViewScrollEnd or MapEventRoutine.GetEntityPortaitAndSpeechSfx or MapEventRoutine.Sleep
                or MapEventRoutine.FadeInFromBlack or MapEventRoutine.FadeOutWaitForPlayerInput or MapEventRoutine.ClosePortraitWindow or MapEventRoutine.ClosePortraitEyes
                or MapEventRoutine.WaitForEntityToStopMoving:
                return false;
            case MapEventRoutine.DisplayText:
                Say(context, Require(argument, routine));
                return false;
            case MapEventRoutine.NameAlly:
                var ally = Require(argument, routine);
                var name = context.Ask<NameAllyAnswer>(new NameAllyQuestion(ally));
                context.State.Saved.Combatants[ally].Name = name.Name;
                return false;
            case MapEventRoutine.DisplayTacticalBaseQuote or MapEventRoutine.InitializeNazcaShipForceMembers or MapEventRoutine.InitializeTacticalBaseForceMembers:
                throw new NotSupportedException($"map event handler calls {routine}: the headquarters and the Nazca ship are not on the opening's maps (M1), and the rule is the headquarters wave's (headquartersfunctions.asm)");
            case MapEventRoutine.PlayEndingCredits or MapEventRoutine.PlayIntroOrEndCutscene or MapEventRoutine.WitchEnd:
                throw new NotSupportedException($"map event handler calls {routine}: the ending and the intro cutscene are not on the opening's maps (M1) and are task F-26's");
            case MapEventRoutine.BlacksmithMenu:
                throw new NotSupportedException("map event handler calls BlacksmithMenu: the blacksmith opens only from its story point (docs/tasks/wave2b-field.md §0, F9), which is past M1");
            case MapEventRoutine.ShopMenu:
                throw new NotSupportedException("map event handler calls ShopMenu directly: the routine reads CURRENT_SHOP_INDEX, which the field state does not keep; the handlers that open a shop write the index and call it in one idiom (MapEventOpenShop)");
            case MapEventRoutine.MakeEntityWalk:
                throw new NotSupportedException("map event handler calls MakeEntityWalk with one argument: the routine also takes the random walk's centre and range in d1-d3 (entityfunctions_2.asm:270-288), which the four-argument idiom carries (MapEventMakeEntityWalk)");
            case MapEventRoutine.ChangeEntityFacing or MapEventRoutine.GetRhodeFacing:
                throw new NotSupportedException($"map event handler calls {routine}: its facing is the caller's d1 (mapsetupsfunctions_1.asm:474-492), which no decoded handler on the opening's maps passes");
            case MapEventRoutine.GetMaxHp or MapEventRoutine.GetMaxMp or
                 MapEventRoutine.GetCurrentHp or MapEventRoutine.SetCurrentHp or MapEventRoutine.SetCurrentMp:
                throw new NotSupportedException($"map event handler calls {routine}: the routines pass their results between each other in registers, which the model does not carry; the one idiom that uses them (map 20's revive) is MapEventRestoreAllyToMax");
            case MapEventRoutine.RemoveItemFromInventory or MapEventRoutine.RemoveItemBySlot or MapEventRoutine.GetItemInventoryLocation:
                throw new NotSupportedException($"map event handler calls {routine}: the item routines take and return values in registers (d0/d1) that the model does not carry, and no handler on the opening's maps calls them");
            case MapEventRoutine.ExecuteMapScript:
                throw new NotSupportedException("map event handler calls ExecuteMapScript with an address argument: Core carries scripts by label, and the script idiom (lea + trap #6) is what the handlers use");
            case MapEventRoutine.GenerateRandomNumber:
                throw new NotSupportedException("map event handler calls GenerateRandomNumber: its range is the caller's d6 and its result d7, which the model does not carry; the only vanilla caller is map 37's default entity event, whose text index comes from d7");
            default:
                throw new NotSupportedException($"map event handler calls {routine}, which the engine does not implement");
        }
    }

    /// <summary>
    /// A battle not yet completed always triggers. A completed one triggers only once the step counter has run out, one time in
    /// eight; otherwise the counter restarts at two to five steps. A triggered battle is unlocked, queues the reload warp onto the
    /// evented cell and sets the step counter to 30000.
    /// </summary>
    private static void CheckRandomBattle(ServiceContext context, int battle, (int X, int Y)? zoneCell)
    {
        var game = context.State;
        // Battle n is tested on flag 500 + n and unlocked on flag 400 + n. For battle 3 that is
        // flag 503, then flag 403.
        var hostYet = GameFlags.Check(game.Saved, BattleCompletedFlagsStart + battle);
        bool roll;
        if (!hostYet)
        {
            roll = true;
        }
        else if (game.StepCounter != 0)
        {
            // While steps remain, nothing is rolled and the counter is left for the caller to run
            // down.
            roll = false;
        }
        else
        {
            // A draw of zero out of eight triggers the battle.
            roll = Sf2Random.Draw(game.Saved, 8) == 0;
            if (!roll)
            {
                // A draw of 0 to 3 gives a counter of 2 to 5 steps.
                game.StepCounter = Sf2Random.Draw(game.Saved, 4) + 2;
            }
        }

        if (!roll)
        {
            return;
        }

        // The unlock flag is set before the reload warp is queued.
        GameFlags.Set(game.Saved, BattleUnlockedFlagsStart + battle);
        Field(context).PendingEvent = ReloadWarp(context, zoneCell);
        // The counter is set to 30000 so that it is not zero after a triggered battle.
        game.StepCounter = 30_000;
    }

    /// <summary>
    /// RELOADMAP: a warp onto the current map at the cell the zone event holds.
    /// </summary>
    private static MapEvent ReloadWarp(ServiceContext context, (int X, int Y)? zoneCell)
    {
        // Only RunZoneEvent passes a cell. A reload queued from an item, entity or area handler,
        // or from a random-battle check run by one, ends up here and throws.
        if (zoneCell is not { } cell)
        {
            throw new NotSupportedException(
                "a map-setup handler queues MAP_EVENT_RELOADMAP outside a zone event: the reload warp's cell comes from the zone " +
                "event's own Y word in MAP_EVENT_PARAM_3/4 (docs/ram/field.md §1.6), and no other kind of event writes those bytes");
        }

        // the Y word's high byte is the x, its low byte the y
        return new MapEvent(MapEventKind.Warp, -1, cell.Y >> 8 & 0xFF, cell.Y & 0xFF, -1, false, true);
    }

    private static int Require(int? argument, MapEventRoutine routine) => argument
        ?? throw new NotSupportedException($"map event handler calls {routine} without the argument the routine takes");

    private static BattleData BattleOf(MapEventEnvironment environment, MapEventRoutine routine) => environment.Battle
        ?? throw new NotSupportedException($"map event handler calls {routine} and the engine has no item and spell tables");

    private static ServiceTables ServiceTablesOf(MapEventEnvironment environment, MapEventRoutine routine) => environment.Services
        ?? throw new NotSupportedException($"map event handler calls {routine} and the engine has no service tables");

    /// <summary>
    /// Only the item-consumed flag leaves a run. The yes/no answer and the saved speed stay local
    /// to one handler.
    /// </summary>
    private readonly record struct RunResult(bool ItemConsumed);

    /// <summary>The speaker's portrait and speech sound, and the speech sound a save holds for a restore.</summary>
    private sealed class Speaker
    {
        /// <summary>
        /// A null portrait means there is none. SavedSpeechSfx holds a single value, so each save
        /// overwrites the last one.
        /// </summary>
        public int? Portrait;

        public int SpeechSfx;

        public int SavedSpeechSfx;
    }
}
