/*
 * Runs a map script's entity commands against the field's entity rows. Commands that only place,
 * face or restyle an entity edit the rows directly. Commands that start an actscript first rebuild
 * the `_vm` machine from the rows (`SyncFromField`, cells times 384 units), start it, and let
 * `Settle` choose one of three paths. The script is run to idle now, deferred to the next
 * `Yielded` through `_pendingStarts`, or kept as a free run stepped on `_loops` during timed
 * waits. Results are written back as cells, and speeds, acceleration and switch bits are kept per
 * slot in `_physics` so later starts inherit them. `Yielded`, `Slept` and `Ended` must be called
 * by the script runner at its waits and at its end, so deferred work and undetermined slots are
 * settled or reported.
 */
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Data.MapSetups;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Script;
using System.Collections.Immutable;
using SF2.Core.Sound;

namespace SF2.Core.Field;

/// <summary>
/// A map's field script running on the entity list it is exploring.
///
/// The commands the field rules cannot run on positions alone run on the actscript machine this world owns, over
/// an entity list copied out of <see cref="FieldState.Entities"/>. What the script changed is written back to the
/// field's rows in game coordinates when it settles, and the speeds the script set are kept, so that the next
/// script started on an entity moves it the way the previous one set it up.
/// </summary>
public sealed class FieldScriptWorld
    : ScriptWorldBase, IInlineActscriptWorld, IMapLoadWorld, IEntityListWorld, IScriptNativeWorld, IEntitySlotWorld, ITimedWaitWorld
{
    /// <summary>
    /// An entity id with bit 0x80 set names ENTITY_INDEX_LIST entry id - 96. For example 0x80 (128)
    /// is entry 32, the first NPC, 0x9E is entry 62, the last NPC, and 0x9F is entry 63, the raft.
    /// </summary>
    private const int NpcIndexDifference = 96;
    /// <summary>
    /// A role entry holding this value names no slot, and `HideEntity` writes it into every role
    /// that pointed at the hidden slot.
    /// </summary>
    private const int NoEntity = 0xFF;
    /// <summary>
    /// Rows keep cells and the machines keep units. Cell 3 becomes 1152 units going in, and 1152 to
    /// 1535 units all come back as cell 3 through integer division.
    /// </summary>
    private const int UnitsPerCell = 384;
    /// <summary>
    /// Slots 0 to 48 are used. Slot 0 is read directly as the player row by `ApplyInitActscript`,
    /// `ResetMap`, `LoadArea` and the entity-list reloads.
    /// </summary>
    private const int EntitySlots = 49;
    /// <summary>
    /// Speed both axes get in `SyncFromField` when `_physics` holds nothing for the slot, with zero
    /// acceleration and no switches.
    /// </summary>
    private const int DefaultSpeed = 32;
    private readonly GameState _game;
    private readonly ActscriptWorld _vm;
    private readonly Func<int, int>? _allyMapSprite;
    // A command 34 can load another map, and what the new map's setup names — its entities and its areas — can
    // only be reached from here. Null where no map is ever loaded.
    private readonly FieldMapData? _maps;
    // The program position an encoded actscript address was decoded to, or null where none was decoded.
    private readonly Func<uint, ActPointer?>? _actscriptAt;
    // pt_eas_Followers: the follower records a follower's actscript is looked up from. Null where the field was
    // loaded without the table, so a field with followers in it fails where settling them reads it.
    private readonly FollowerScripts? _followerScripts;
    // The machine free-running starts are run on through a timed wait, over the same entity list.
    private readonly ActscriptWorld _loops;
    // One machine rebuilt onto the field's rows every time the physics a start's leading setup leaves is needed
    // (RunSetup below) — kept here so the rebuild allocates nothing.
    private readonly ActscriptWorld _scratch;
    // The four acceleration-switch bits of an entity's motion flags, kept with its speeds.
    private const int AccelerationSwitches = 15;
    private const int MusicNothing = 0;
    private const int PaintingPortraitBowie = 52;
    /// <summary>
    /// The special-sprite routines in `TryCallNative` edit this slot's layer directly. It starts at
    /// layer 24 and is lowered by 24, masked to a byte, so layer 24 goes to 0 and layer 10 wraps to
    /// 242.
    /// </summary>
    private const int SpecialSpriteSlot = 47;
    private const int SpecialSpriteLayerStart = 24;
    private const int SpecialSpriteLowerSteps = 24;
    private const int ByteMask = 255;
    private const int ViewPlaneUnitsPerPixel = 16;
    private const int WaitForMusicEnd = 240;
    private const int PlayPreviousMusic = 251;
    private const int MagicTunnelLayerStep = 4;
    /// <summary>
    /// `ParkAbsentForceMembers` walks allies 1 up to this number and uses the ally number itself as
    /// the slot.
    /// </summary>
    private const int AbsentForceLastAlly = 29;
    private const int ParkedCell = 63;
    private const int MapYeel = 5;
    private const int StormFrames = 10;
    private const int MainLayerAutoscrollFrames = 64;
    private const int SecondLayerAutoscrollFrames = 96;
    /// <summary>
    /// Starts that reach idle but were not waited on, plus patrol starts, are run by
    /// `RunPendingStarts` at the next `Yielded`, keyed by slot. A later start on the same slot
    /// replaces or removes the entry.
    /// </summary>
    private readonly Dictionary<int, ActPointer> _pendingStarts = new();
    /// <summary>
    /// Slots whose looping actscript keeps running on `_loops` while the script waits. Each entry
    /// keeps the row last written for it, so `SyncLoops` can tell script edits from its own.
    /// </summary>
    private readonly Dictionary<int, FreeRun> _freeRuns = new();
    /// <summary>
    /// Slot mapped to the reason its free run could not be stepped. `RequireDetermined` refuses
    /// commands that read such a slot, and `Ended` refuses to end while one is still present.
    /// Hiding the slot or starting a new run on it clears the mark.
    /// </summary>
    private readonly Dictionary<int, string> _undetermined = new();
    /// <summary>
    /// Null means the slot's physics are unknown, and `SyncFromField` then falls back to
    /// `DefaultSpeed`. Entries are cleared per slot when a start leaves them unknown, and all of
    /// them when an entity list is loaded.
    /// </summary>
    private readonly Physics?[] _physics = new Physics?[EntitySlots];
    /// <summary>
    /// One record is appended for each free run at each positive timed wait. Nothing shown here
    /// clears the list, so it grows over the whole script.
    /// </summary>
    private readonly List<TimedRun> _timedRuns = new();

    /// <summary>
    /// Three machines share one library. `_vm` draws from the given random source, or from
    /// `NoRandom`, which always returns 0. `_loops` and `_scratch` use `NoTimedDraws`, which throws
    /// on any draw. The optional tables are only needed by the commands that read them, and each of
    /// those throws when its table is absent.
    /// </summary>
    public FieldScriptWorld(
        GameState game,
        ActscriptLibrary library,
        IActscriptRandom? random = null,
        Func<int, int>? allyMapSprite = null,
        BattleData? items = null,
        FieldMapData? maps = null,
        Func<uint, ActPointer?>? actscriptAt = null,
        FollowerScripts? followerScripts = null)
        : base(game.Saved, items)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(library);
        // Every member reaches the field through `Field`, which uses the null-forgiving operator,
        // so a game with no field is refused here rather than on first use.
        if (game.Field is null)
            throw new ArgumentException("the game state has no field: a map script runs on the map being explored (docs/design/game.md §9)", nameof(game));
        _game = game;
        _allyMapSprite = allyMapSprite;
        _maps = maps;
        _actscriptAt = actscriptAt;
        _followerScripts = followerScripts;
        _vm = new ActscriptWorld(library, Environment(random ?? new NoRandom()));
        _loops = new ActscriptWorld(library, Environment(new NoTimedDraws()));
        _scratch = new ActscriptWorld(library, Environment(new NoTimedDraws()));
    }

    /// <summary>
    /// The layout lookup reads `Field.Layout` at call time, so the machines see the new layout once
    /// `LoadMap` replaces it without needing to be rebuilt.
    /// </summary>
    private ActscriptEnvironment Environment(IActscriptRandom random) =>
        new(flag => IsFlagSet(flag), random, index => Field.Layout[index], false, null, false, null, RaisedLayerStart);

    public FieldState Field => _game.Field!;

    public ActscriptLibrary SceneActscripts => _vm.Library;

    /// <summary>
    /// Called only when an entity on a raised layer needs the area's start. `Field.Area` is set by
    /// `LoadMap`, `ReloadMap` and `ResetMap`, so calling this before any of those throws.
    /// </summary>
    private (int, int) RaisedLayerStart()
    {
        FieldArea? area = Field.Area;
        if (area is null)
            throw new NotSupportedException("an entity on a raised layer reads the map and the map's area (MAP_AREA_*) was never loaded (FieldState.Area is null)");
        return area.RaisedLayerStart();
    }

    public override int? TextCursor
    {
        get => Field.TextCursor;
        set => Field.TextCursor = value;
    }

    public override IReadOnlyList<int> DialogueNames => Field.DialogueNames;

    public override uint? DialogueNumber => Field.DialogueNumber;

    public override void SetDialogueName(int slot, int value)
    {
        // The cast to uint folds negative slots into the range check: -1 becomes 4294967295 and is
        // rejected along with slots past the end.
        if ((uint)slot >= Field.DialogueNames.Length)
            throw new ArgumentOutOfRangeException(nameof(slot), slot, $"DIALOGUE_NAME_INDEX has {Field.DialogueNames.Length} words");
        Field.DialogueNames[slot] = value;
    }

    /// <summary>
    /// Maps an entity id to its slot through the role tables. Entries 0-31 read `Allies`, entries
    /// 32-62 read `Npcs` at index - 32, and entry 63 reads `Raft`. For example, entity 0x85 (133)
    /// is entry 37 and reads `Npcs[5]`. This throws both for ids outside the table and for roles
    /// holding `NoEntity` or a slot past 48.
    /// </summary>
    public int SlotOf(int entity)
    {
        var (id, index) = IndexOf(entity);
        if (index is < 0 or >= 64)
            throw new NotSupportedException($"entity {id} resolves to ENTITY_INDEX_LIST entry {index}, outside the 64 entries the ROM's table has (mapscriptengine_1.asm:1882-1884)");
        int slot = index < 32 ? Field.Roles.Allies[index] : index < 63 ? Field.Roles.Npcs[index - 32] : Field.Roles.Raft;
        if (slot == NoEntity || slot >= EntitySlots)
            throw new NotSupportedException($"entity {id} resolves to entity slot {slot} (ENTITY_INDEX_LIST entry {index}), which is not one of the {EntitySlots} slots");
        return slot;
    }

    /// <summary>
    /// Same lookup as `SlotOf`, but an empty or out-of-range role gives -1 instead of throwing. An
    /// id outside the 64 entries still throws.
    /// </summary>
    public int SlotOrNone(int entity)
    {
        var (id, index) = IndexOf(entity);
        if (index is < 0 or >= 64)
            throw new NotSupportedException($"entity {id} resolves to ENTITY_INDEX_LIST entry {index}, outside the 64 entries the ROM's table has (mapscriptengine_1.asm:1882-1884)");
        int slot = index < 32 ? Field.Roles.Allies[index] : index < 63 ? Field.Roles.Npcs[index - 32] : Field.Roles.Raft;
        return slot != NoEntity && slot < EntitySlots ? slot : -1;
    }

    /// <summary>
    /// Never throws: both an id outside the table and an empty role give null.
    /// </summary>
    public int? EntitySlotOf(int entity)
    {
        int index = IndexOf(entity).Index;
        if (index is < 0 or >= 64)
            return null;
        int slot = SlotOrNone(entity);
        return slot >= 0 ? slot : null;
    }

    /// <summary>
    /// Only the low byte of the id counts, so 0x105 resolves like 5.
    /// </summary>
    private static (int Entity, int Index) IndexOf(int entity)
    {
        int id = entity & 0xFF;
        return (id, (id & 0x80) != 0 ? id - NpcIndexDifference : id);
    }

    /// <summary>
    /// A row that is present but has no actscript counts as absent. The lookup throws, through
    /// `SlotOf`, for an entity with no slot.
    /// </summary>
    public override bool IsEntityPresent(int entity)
    {
        FieldEntity row = EntityOf(entity);
        return row.Present && row.Script.Kind != EntityActscriptKind.None;
    }

    private FieldEntity EntityOf(int entity) => Field.Entities[SlotOf(entity)];

    /// <summary>
    /// Snaps every row still in travel onto its destination, leaving walkers and patrols mid-move.
    /// `Yielded` calls this first, so pending starts begin from where the earlier moves end.
    /// </summary>
    private void Arrive()
    {
        for (int slot = 0; slot < Field.Entities.Length; slot++)
        {
            FieldEntity? row = Field.Entities[slot];
            if (row?.Travel is not null && row.Script.Kind is not (EntityActscriptKind.Walker or EntityActscriptKind.Patrol))
                Field.Entities[slot] = row with { Travel = EntityTravel.Of(row.Travel.DestX, row.Travel.DestY, row.Travel.DestX, row.Travel.DestY) };
        }
    }

    public void LandEntities() => Arrive();

    public override void SetEntityPosition(int entity, int x, int y, int facing)
    {
        int slot = SlotOf(entity);
        // Does not check `_undetermined`, so placing an entity gives it a known position again.
        // Travel is dropped so `Arrive` will not move it afterwards.
        Field.Entities[slot] = EntityOf(entity) with { Present = true, X = x, Y = y, Facing = facing, Travel = null };
    }

    public override void SetEntityFacing(int entity, int facing) =>
        Field.Entities[SlotOf(entity)] = EntityOf(entity) with { Facing = facing };

    public override void SetEntitySprite(int entity, int sprite)
    {
        int slot = SlotOf(entity);
        // Values below 30 are ally numbers and go through `AllyMapsprite`, which throws without
        // the ally table. Larger values are stored as given.
        Field.Entities[slot] = EntityOf(entity) with { Sprite = sprite < 30 ? AllyMapsprite(sprite) : sprite };
    }

    public override void SetEntityLayer(int entity, int layer) =>
        Field.Entities[SlotOf(entity)] = EntityOf(entity) with { Layer = layer };

    /// <summary>
    /// The entity jumps to the destination at once, with travel cleared. Only an undetermined slot
    /// is refused.
    /// </summary>
    public override void SetEntityDestination(int entity, int x, int y)
    {
        int slot = SlotOf(entity);
        RequireDetermined(slot, "command 29 (setDest)");
        Field.Entities[slot] = EntityOf(entity) with { X = x, Y = y, Travel = null };
    }

    /// <summary>
    /// Side 0 puts the entity one cell right of the player, 1 above, 2 left and 3 below, and (side
    /// + 2) &amp; 3 turns it back toward the player. For example, with the player at (10, 5), side
    /// 1 places it at (10, 4) facing 3. The player is found through `Allies[0]`, not through slot
    /// 0.
    /// </summary>
    public override (int, int, int)? MoveEntityNextToPlayer(int entity, int side)
    {
        FieldEntity player = Field.Entities[PlayerSlot()];
        var (x, y) = side switch
        {
            0 => (player.X + 1, player.Y),
            1 => (player.X, player.Y - 1),
            2 => (player.X - 1, player.Y),
            3 => (player.X, player.Y + 1),
            _ => throw new NotSupportedException($"command 28 with side {side}: the ROM's four sides are 0-3"),
        };
        int slot = SlotOf(entity);
        RequireDetermined(slot, "command 28 (moveNextToPlayer)");
        int facing = (side + 2) & 3;
        Field.Entities[slot] = EntityOf(entity) with { Present = true, X = x, Y = y, Facing = facing, Travel = null };
        return (x, y, facing);
    }

    /// <summary>
    /// The vertical axis wins ties. With dx = 2 and dy = -2 the facing is 1; with dx = -3 and dy =
    /// 1 it is 2. When both entities are on the same cell, dy = 0 is not negative, so the facing is
    /// 3.
    /// </summary>
    public override int? FaceEntityTowards(int entity, int towards)
    {
        FieldEntity target = EntityOf(towards);
        int slot = SlotOf(entity);
        RequireDetermined(slot, "command 52 (faceEntity)");
        RequireDetermined(SlotOf(towards), "command 52 (faceEntity)");
        FieldEntity row = Field.Entities[slot];
        int dx = target.X - row.X;
        int dy = target.Y - row.Y;
        int facing = Math.Abs(dy) >= Math.Abs(dx) ? (dy < 0 ? 1 : 3) : (dx < 0 ? 2 : 0);
        Field.Entities[slot] = row with { Facing = facing };
        return facing;
    }

    public override void SetEntityResizable(int entity, bool resizable)
    {
        int slot = SlotOf(entity);
        FieldEntity row = Field.Entities[slot];
        Field.Entities[slot] = row with { Look = row.Look with { Resize = resizable } };
    }

    /// <summary>
    /// Clears the row and removes the slot from every role, the follower list included, so later
    /// `SlotOf` calls for this entity throw. Hiding also drops any free run or undetermined mark on
    /// the slot, while `_physics` is left until the slot is reused. An entity with no slot is
    /// ignored.
    /// </summary>
    public override void HideEntity(int entity)
    {
        int slot = SlotOrNone(entity);
        if (slot < 0)
            return;
        ForgetFreeRun(slot);
        Field.Entities[slot] = FieldEntity.Empty;
        for (int i = 0; i < Field.Roles.Allies.Length; i++)
            if (Field.Roles.Allies[i] == slot)
                Field.Roles.Allies[i] = NoEntity;
        for (int i = 0; i < Field.Roles.Npcs.Length; i++)
            if (Field.Roles.Npcs[i] == slot)
                Field.Roles.Npcs[i] = NoEntity;
        if (Field.Roles.Raft == slot)
            Field.Roles.Raft = NoEntity;
        Field.Roles.Followers = Field.Roles.Followers.Where(f => f != slot).ToArray();
    }

    /// <summary>
    /// Takes the slot after the highest one named in the allies and NPC tables; the raft and
    /// followers are not counted. The row starts as `Init`, so `SettlePendingInit` runs eas_Init on
    /// it at the next `Yielded`. Ids below 30 take the ally's map sprite instead of the `sprite`
    /// argument, and the sprite actually used is returned.
    /// </summary>
    public override int CreateEntity(int entity, int x, int y, int facing, int sprite)
    {
        int slot = NextFreeSlot();
        SetRole(entity, slot);
        ForgetFreeRun(slot);
        _physics[slot] = null;
        int mapSprite = entity < 30 ? AllyMapsprite(entity) : sprite;
        Field.Entities[slot] = new FieldEntity(true, x, y, facing, mapSprite, 0, DeclaredCollision, DeclaredLook, new EntityActscript(EntityActscriptKind.Init, null), null, null);
        return mapSprite;
    }

    /// <summary>
    /// Ends any free run on the follower and refuses an undetermined leader. The slot is added to
    /// the follower list only once, so repeating the command updates the leader and offsets without
    /// a duplicate entry.
    /// </summary>
    public override void AddFollower(int follower, int leader, int offsetX, int offsetY)
    {
        int slot = SlotOf(follower);
        EndFreeRun(slot, "a follower command (2C, 31, 56)");
        RequireDetermined(SlotOf(leader), "a follower command (2C, 31, 56)");
        FieldEntity row = Field.Entities[slot];
        Field.Entities[slot] = row with
        {
            Script = new EntityActscript(EntityActscriptKind.Follower, null),
            Follower = new FieldFollower(SlotOf(leader), offsetX, offsetY),
        };
        if (!Field.Roles.Followers.Contains(slot))
            Field.Roles.Followers = [.. Field.Roles.Followers, slot];
    }

    /// <summary>
    /// The most recently added follower, or 0 when there are none. 0 is also slot 0's number.
    /// </summary>
    public override int LastFollower
    {
        get
        {
            int[]? followers = Field.Roles.Followers;
            return followers is { Length: > 0 } ? followers[^1] : 0;
        }
    }

    /// <summary>
    /// Works on slot 0 directly rather than through the roles and refuses an empty slot. The row
    /// gets eas_Init's collision and look, and the `Other` kind. Physics come from running Init's
    /// leading setup on `_scratch`, so the next start on the player moves with them; without an
    /// Init label they are forgotten.
    /// </summary>
    public void ApplyInitActscript()
    {
        FieldEntity player = Field.Entities[0];
        if (!player.Present)
            throw new NotSupportedException("the zone event gives entity 0 eas_Init, and that slot holds no entity: the ROM would write the flags of an empty slot (entityfunctions_2.asm:152-162)");
        Field.Entities[0] = player with
        {
            Collision = new EntityCollision(false, false, true),
            Look = player.Look with { Orientation = 0, Immersed = false, AutoFacing = true },
            Script = new EntityActscript(EntityActscriptKind.Other, null),
        };
        EndFreeRun(0, "the zone event's eas_Init");
        _physics[0] = _vm.Library.Init is ActLabel init
            ? SetUpPhysics(0, new ActPointer(_vm.Library.Program, _vm.Library.Program.Position(init)))
            : null;
    }

    /// <summary>
    /// Walkers are skipped by `Arrive` and never run here, so the physics are dropped and only the
    /// kind changes.
    /// </summary>
    public void StartWalkingActscript(int entity)
    {
        int slot = SlotOf(entity);
        EndFreeRun(slot, "MakeEntityWalk");
        _physics[slot] = null;
        Field.Entities[slot] = EntityOf(entity) with { Script = new EntityActscript(EntityActscriptKind.Walker, null) };
    }

    /// <summary>
    /// `EndFreeRun` runs before the sync, so an undetermined slot throws before the machine is
    /// rebuilt. `command` is true, so a looping start may become a free run.
    /// </summary>
    public override void StartEntityActscript(int entity, ActscriptRef actscript, bool wait)
    {
        int slot = SlotOf(entity);
        EndFreeRun(slot, "command 15");
        SyncFromField();
        _vm.Start(slot, actscript);
        Settle(slot, wait, "command 15", true);
    }

    /// <summary>
    /// The inline actscript is identified by segment and line in the library, not by its bytes.
    /// </summary>
    public void StartEntityInlineActscript(int entity, ScriptSet scripts, int segment, int line, IReadOnlyList<byte> actscript, bool wait)
    {
        int slot = SlotOf(entity);
        EndFreeRun(slot, "command 14");
        SyncFromField();
        _vm.Start(slot, _vm.Library.InlineStart(segment, line));
        Settle(slot, wait, "command 14", true);
    }

    public override void StartEntityInlineActscript(int entity, IReadOnlyList<byte> actscript, bool wait) =>
        throw new NotSupportedException("command 14 starts an actscript the script carries inline: its identity is the script command's position, so run it through IInlineActscriptWorld (the field world does)");

    public override void StartEntityActions(int entity, IReadOnlyList<EntityAction> actions, bool wait)
    {
        int slot = SlotOf(entity);
        EndFreeRun(slot, "command 2D");
        SyncFromField();
        _vm.StartActions(slot, actions);
        Settle(slot, wait, "command 2D", true);
    }

    /// <summary>
    /// Decides when the start's effects land. A start that reaches idle runs now when waited on;
    /// otherwise it is deferred to the next `Yielded` and only its kind is shown. A looping start
    /// on a follower, not waited on and not a patrol, hands the slot back to the follower script.
    /// Any other looping start throws when waited on. Otherwise a patrol is deferred, and a
    /// command's start becomes a free run.
    /// </summary>
    private void Settle(int slot, bool wait, string what, bool command = false)
    {
        if (_vm[slot].Script is not ActPointer start)
            throw new InvalidOperationException($"{what} started no actscript on entity slot {slot}");
        if (_vm.ReachesIdle(start))
        {
            if (!wait)
            {
                _pendingStarts[slot] = start;
                // The row keeps its old position until `RunPendingStarts`, but already shows the
                // kind of program it will run.
                Field.Entities[slot] = Field.Entities[slot] with { Script = new EntityActscript(KindOfProgram(start), null) };
            }
            else
            {
                Resolve(slot, EntityActscriptKind.Other, start);
            }
        }
        else if (!wait && Field.Roles.Followers.Contains(slot) && !_vm.Library.IsPatrol(start))
        {
            _pendingStarts.Remove(slot);
            // The started program is dropped: `SettleFollowers` will restart the slot from the
            // follower table at the next `Yielded`.
            Field.Entities[slot] = Field.Entities[slot] with { Script = new EntityActscript(EntityActscriptKind.Follower, null) };
        }
        else
        {
            if (wait)
                throw new NotSupportedException($"{what} waits for entity {slot} to be idle, and the actscript it starts loops without ever reaching eas_Idle " +
                    "(mapscriptengine_1.asm:791-796, :819-821): the ROM would wait forever");
            if (_vm.Library.IsPatrol(start))
                _pendingStarts[slot] = start;
            else
                _pendingStarts.Remove(slot);
            Field.Entities[slot] = Field.Entities[slot] with { Script = new EntityActscript(KindOfProgram(start), null) };
            // Entity-list declarations pass `command` = false, so their looping non-patrol starts
            // get neither a pending entry nor a free run and keep only their kind.
            if (command && !_vm.Library.IsPatrol(start))
                BeginFreeRun(slot, start);
            else
                _physics[slot] = null;
        }
    }

    /// <summary>
    /// A program other than the library's can only have come from an inline start. The patrol check
    /// is made only for library programs.
    /// </summary>
    private EntityActscriptKind KindOfProgram(ActPointer start) =>
        !ReferenceEquals(start.Program, _vm.Library.Program) ? EntityActscriptKind.Inline
        : _vm.Library.IsPatrol(start) ? EntityActscriptKind.Patrol
        : EntityActscriptKind.Library;

    public override bool IsEntityIdle(int entity)
    {
        int slot = SlotOf(entity);
        RequireDetermined(slot, "a wait for the entity to be idle");
        FieldEntity row = EntityOf(entity);
        if (!row.Present || row.Script.Kind is EntityActscriptKind.None or EntityActscriptKind.Init)
            return false;
        // `SyncFromField` clears every slot's script, so once any later start has rebuilt `_vm`,
        // this slot reads as idle until it is started again.
        return _vm[slot].Script is null || _vm.IsIdle(slot);
    }

    /// <summary>
    /// Only the four acceleration-switch bits are kept. The collision bits in the same flags are
    /// rebuilt from the row.
    /// </summary>
    private static Physics PhysicsOf(ActEntity entity) =>
        new(entity.SpeedX, entity.SpeedY, entity.Motion.AccelX, entity.Motion.AccelY, entity.Motion.Flags & AccelerationSwitches);

    /// <summary>
    /// A free run is marked as not runnable when any reachable command draws a random number, or
    /// when it moves the entity with physics that are neither kept nor fixed by its own setup. Such
    /// a run becomes undetermined at the next positive timed wait. The started state is copied into
    /// `_loops`, and the row is recorded so `SyncLoops` can spot later script edits.
    /// </summary>
    private void BeginFreeRun(int slot, ActPointer start)
    {
        bool physicsKnown = PhysicsFollow(slot, start);
        string? cannotRun =
            Reachable(start).Any(c => c is ActWalkRandomly or ActRandomBranch)
                ? "its actscript draws random numbers, which the ROM takes from the rules' seed on frames the rules do not count (decision F7)"
            : !physicsKnown && Reachable(start).Any(c => c is ActMoveRelative or ActMoveAbsolute or ActMoveFacingRelative or ActMoveEntityFacingRelative or ActFollow)
                ? "its actscript moves it, and this call set none of the speeds and acceleration it moves with (the field keeps no physics, docs/design/game.md §9.1)"
            : null;
        Copy(_vm[slot], _loops[slot]);
        _freeRuns[slot] = new FreeRun(Field.Entities[slot], physicsKnown, cannotRun);
        _undetermined.Remove(slot);
        if (!physicsKnown)
            _physics[slot] = null;
    }

    /// <summary>
    /// A new start or a follower command on an undetermined slot throws here, before anything is
    /// changed.
    /// </summary>
    private void EndFreeRun(int slot, string what)
    {
        RequireDetermined(slot, what);
        _freeRuns.Remove(slot);
    }

    private void ForgetFreeRun(int slot)
    {
        _freeRuns.Remove(slot);
        _undetermined.Remove(slot);
    }

    /// <summary>
    /// Used when a whole entity list is loaded. Every slot's physics are dropped too, so the
    /// declared starts begin from the defaults.
    /// </summary>
    private void ForgetFreeRuns()
    {
        _freeRuns.Clear();
        _undetermined.Clear();
        Array.Clear(_physics);
    }

    private void RequireDetermined(int slot, string what)
    {
        // A negative slot, such as the -1 from `SlotOrNone`, never throws.
        if (slot < 0 || !_undetermined.TryGetValue(slot, out string? reason))
            return;
        throw new NotSupportedException($"{what} reads entity slot {slot}, whose free-running actscript {reason}: the rules cannot say where the ROM's interrupts left it " +
            "(decision D4 as amended by task S-9-4)");
    }

    /// <summary>
    /// `Yielded` comes first so starts deferred before the wait have landed before the free runs
    /// are stepped through it.
    /// </summary>
    public void Slept(int frames)
    {
        Yielded();
        RunFreeRuns(frames);
    }

    public IReadOnlyList<TimedRun> TimedRuns => _timedRuns;

    /// <summary>
    /// Slots that are undetermined but hidden pass, since their position no longer matters.
    /// </summary>
    public void Ended()
    {
        foreach (var (slot, reason) in _undetermined)
        {
            if (Field.Entities[slot].Present)
                throw new NotSupportedException($"the script ends with entity slot {slot} on the map, and its free-running actscript {reason}: the rules cannot say where the ROM's " +
                    "interrupts left it (decision D4 as amended by task S-9-4)");
        }
    }

    /// <summary>
    /// A zero or negative wait steps nothing and leaves runs that cannot be stepped unmarked. Each
    /// stepped run writes its destination, not its current point, back as cells; for example DestX
    /// 1152 gives cell 3. Layer and immersion come from the arrival when the entity is still
    /// moving. The written row becomes the run's reference for the next `SyncLoops`.
    /// </summary>
    private void RunFreeRuns(int frames)
    {
        if (frames <= 0 || _freeRuns.Count == 0)
            return;
        foreach (var (slot, run) in _freeRuns.Where(r => r.Value.CannotRun is not null).ToList())
        {
            _freeRuns.Remove(slot);
            _undetermined[slot] = $"ran through a csWait {frames} the rules cannot run it through: {run.CannotRun}";
        }
        if (_freeRuns.Count == 0)
            return;
        // Brings every non-free-running slot in `_loops` up to date with the rows before any
        // ticks, so running entities meet the rest of the map where the script left it.
        SyncLoops();
        for (int frame = 0; frame < frames; frame++)
            _loops.Tick();
        foreach (var (slot, run) in _freeRuns)
        {
            ActEntity moved = _loops[slot];
            int layer;
            bool immersed;
            if (!moved.Motion.IsMoving)
            {
                layer = moved.Layer;
                immersed = (moved.FlagsB & 0x20) != 0;
            }
            else
            {
                (layer, immersed) = _loops.ArrivalOf(slot);
            }
            FieldEntity row = Field.Entities[slot] with
            {
                X = moved.Motion.DestX / UnitsPerCell,
                Y = moved.Motion.DestY / UnitsPerCell,
                Facing = moved.Facing,
                Sprite = moved.MapSprite,
                Layer = layer,
                Collision = Collision(moved.Motion.Flags),
                Look = Look(moved.FlagsB) with { Immersed = immersed },
            };
            Field.Entities[slot] = row;
            run.Row = row;
            _physics[slot] = run.PhysicsKnown ? PhysicsOf(moved) : null;
            _timedRuns.Add(new TimedRun(frames, slot, moved.Motion.X, moved.Motion.Y, moved.Motion.DestX, moved.Motion.DestY, moved.Facing));
        }
    }

    /// <summary>
    /// For a free-running slot whose row is still the one last written, the machine keeps its
    /// mid-motion state. If the script moved, placed or hid it, the entity is stood at the row's
    /// cell. Appearance and collision bits always follow the row, and the motion flags keep their
    /// bits outside 0xE0. Every other slot is rebuilt as standing with no script, so only free runs
    /// tick.
    /// </summary>
    private void SyncLoops()
    {
        for (int slot = 0; slot < EntitySlots; slot++)
        {
            FieldEntity row = Field.Entities[slot];
            ActEntity entity = _loops[slot];
            if (_freeRuns.TryGetValue(slot, out FreeRun? run))
            {
                if (row == run.Row)
                    continue;
                if (row.X != run.Row.X || row.Y != run.Row.Y || row.Present != run.Row.Present)
                    Stand(entity, row);
                entity.Facing = row.Facing;
                entity.Layer = row.Layer;
                entity.MapSprite = row.Sprite;
                entity.FlagsB = FlagsB(row.Look);
                entity.Motion.Flags = CollisionFlags(row.Collision) | (entity.Motion.Flags & ~0xE0);
            }
            else
            {
                Stand(entity, row);
                entity.Motion.Flags = CollisionFlags(row.Collision);
                entity.Facing = row.Facing;
                entity.Layer = row.Layer;
                entity.MapSprite = row.Sprite;
                entity.FlagsB = FlagsB(row.Look);
                entity.Script = null;
            }
        }
    }

    /// <summary>
    /// Puts the entity at rest on the row's cell, with absent rows at the same fixed coordinate
    /// `SyncFromField` uses. Acceleration, speeds and flags are left as they were.
    /// </summary>
    private static void Stand(ActEntity entity, FieldEntity row)
    {
        int x = row.Present ? row.X * UnitsPerCell : 0x7000;
        int y = row.Present ? row.Y * UnitsPerCell : 0x7000;
        EntityMotion motion = entity.Motion;
        motion.X = x;
        motion.Y = y;
        motion.DestX = x;
        motion.DestY = y;
        motion.TravelX = 0;
        motion.TravelY = 0;
        motion.VelocityX = 0;
        motion.VelocityY = 0;
    }

    /// <summary>
    /// Hands the complete started state from `_vm` to `_loops`, script pointer included, so the
    /// timed run continues exactly where `Settle` left the start.
    /// </summary>
    private static void Copy(ActEntity from, ActEntity to)
    {
        EntityMotion source = from.Motion;
        EntityMotion target = to.Motion;
        target.X = source.X;
        target.Y = source.Y;
        target.DestX = source.DestX;
        target.DestY = source.DestY;
        target.TravelX = source.TravelX;
        target.TravelY = source.TravelY;
        target.VelocityX = source.VelocityX;
        target.VelocityY = source.VelocityY;
        target.AccelX = source.AccelX;
        target.AccelY = source.AccelY;
        target.Flags = source.Flags;
        to.SpeedX = from.SpeedX;
        to.SpeedY = from.SpeedY;
        to.FlagsB = from.FlagsB;
        to.LoadedFlagsB = from.LoadedFlagsB;
        to.Facing = from.Facing;
        to.Layer = from.Layer;
        to.EntityNumber = from.EntityNumber;
        to.MapSprite = from.MapSprite;
        to.AnimationCounter = from.AnimationCounter;
        to.WaitTimer = from.WaitTimer;
        to.Script = from.Script;
    }

    /// <summary>
    /// Known physics stay known, even when the new start's setup does not set them.
    /// </summary>
    private bool PhysicsFollow(int slot, ActPointer start) => _physics[slot].HasValue || Determines(slot, start);

    private void KeepPhysics(int slot, bool known) => _physics[slot] = known ? PhysicsOf(_vm[slot]) : null;

    private Physics SetUpPhysics(int slot, ActPointer start) => RunSetup(slot, start, 0, 0);

    /// <summary>
    /// Runs the setup twice: once from all-zero speeds, accelerations and switches, and once from
    /// 0xFF with all four switches set. Equal results mean the setup sets every value itself. A
    /// setup that sets speed but not acceleration ends with acceleration 0 in one run and 0xFF in
    /// the other, so its physics stay unknown.
    /// </summary>
    private bool Determines(int slot, ActPointer start) =>
        RunSetup(slot, start, 0, 0) == RunSetup(slot, start, 0xFF, AccelerationSwitches);

    // Runs a start's leading setup against a copy of the field's row at the origin, from the given speeds,
    // accelerations and switches, and reads the physics it leaves.
    private Physics RunSetup(int slot, ActPointer start, int bytes, int switches)
    {
        ActEntity entity = _scratch[slot];
        Stand(entity, Field.Entities[slot] with { Present = true, X = 0, Y = 0 });
        entity.SpeedX = bytes;
        entity.SpeedY = bytes;
        entity.Motion.AccelX = bytes;
        entity.Motion.AccelY = bytes;
        entity.Motion.Flags = switches;
        entity.Facing = 0;
        entity.WaitTimer = slot;
        entity.Script = start;
        _scratch.RunLeadingSetup(slot);
        Physics physics = PhysicsOf(entity);
        // The scratch slot is left empty and scriptless, so the next `RunSetup` starts clean.
        Stand(entity, FieldEntity.Empty);
        entity.Script = null;
        return physics;
    }

    /// <summary>
    /// Lazily walks every line reachable from the start, each at most once. It follows jump
    /// targets, except jumps into the library, and falls through unless the command ends the flow.
    /// Lines outside the program are skipped, so a target past the end adds nothing.
    /// </summary>
    private static IEnumerable<ActCommand> Reachable(ActPointer start)
    {
        ActscriptProgram program = start.Program;
        HashSet<int> seen = new();
        Stack<int> pending = new([start.Line]);
        while (pending.Count > 0)
        {
            int line = pending.Pop();
            if (line < 0 || line >= program.Lines.Count || !seen.Add(line))
                continue;
            ActCommand command = program.Lines[line].Command;
            yield return command;
            if (command is not ActJumpToLibrary && command.Target is ActLabel target)
                pending.Push(program.Position(target));
            if (!command.EndsFlow)
                pending.Push(line + 1);
        }
    }

    public override void QueueWarp(int map, int x, int y, int facing) =>
        Field.PendingEvent = new MapEvent(MapEventKind.Warp, Provided(map), Provided(x), Provided(y), Provided(facing), false, false);

    /// <summary>
    /// 0xFF means the script gave no value: a warp with map 0xFF queues -1 for the map.
    /// </summary>
    private static int Provided(int operand) => operand == 0xFF ? -1 : operand;

    public override void CopyBlocks(int sourceX, int sourceY, int width, int height, int destinationX, int destinationY) =>
        MapLayoutRules.CopyMapBlocks(Field, sourceX, sourceY, width, height, destinationX, destinationY);

    public override void CopyRoofBlocks(int x, int y) =>
        MapLayoutRules.PerformMapBlockCopyScript(Field, Sections(_game.Saved.Map).RoofEvents, x, y);

    public override bool OpenDoor(int x, int y) =>
        MapLayoutRules.OpenDoor(Field, Sections(_game.Saved.Map).StepEvents, x, y);

    /// <summary>
    /// The area is taken at cell (0, 0), while the reset itself uses the player's cell.
    /// </summary>
    public override void ResetMap()
    {
        MapSections sections = Sections(_game.Saved.Map);
        MapAreaDefinition area = MapLayoutRules.AreaAt(sections.Areas, 0, 0);
        Field.Area = FieldAreaOf(area);
        FieldEntity player = Field.Entities[0];
        MapLayoutRules.ResetCurrentMap(Field, sections, player.X, player.Y);
    }

    public override void LoadMap(int map) =>
        throw new NotSupportedException("a map load needs the camera cell its words carry (LoadMap picks the map's area from it, mapload.asm:1379-1449): run it through IMapLoadWorld");

    public override void ReloadMap() =>
        throw new NotSupportedException("a map reload needs the camera cell its words carry (LoadMap picks the map's area from it, mapload.asm:1379-1449): run it through IMapLoadWorld");

    /// <summary>
    /// The order matters. The map number is set before the layout is built from it. The roof is
    /// cleared before the area's roof is toggled. When a battle is saved, its area's blocks are
    /// copied to the layout's origin, which `FieldAreaOf` then matches by using (0, 0) as the
    /// area's start.
    /// </summary>
    public void LoadMap(int map, int cameraX, int cameraY)
    {
        FieldMapData maps = Maps;
        _game.Saved.Map = map;
        Field.Roof = RoofState.None;
        Field.Layout = maps.Layout(map, IsFlagSet);
        if (Saved.Battle.HasValue)
            MapLayoutRules.CopyMapBlocks(Field, Saved.Area.X, Saved.Area.Y, Saved.Area.Width, Saved.Area.Height, 0, 0);
        LoadArea(map, cameraX, cameraY);
    }

    /// <summary>
    /// Keeps the current layout and blocks, and only reselects the area and re-toggles the roof.
    /// </summary>
    public void ReloadMap(int cameraX, int cameraY) => LoadArea(_game.Saved.Map, cameraX, cameraY);

    public FieldArea? Area => Field.Area;

    private void LoadArea(int map, int cameraX, int cameraY)
    {
        MapSections sections = Sections(map);
        MapAreaDefinition area = MapLayoutRules.AreaAt(sections.Areas, cameraX, cameraY);
        Field.Area = FieldAreaOf(area);
        FieldEntity player = Field.Entities[0];
        MapLayoutRules.ToggleRoofOnMapLoad(Field, sections.RoofEvents, area, player.X, player.Y);
    }

    /// <summary>
    /// In a battle, the bounds are the saved battle area's size at the origin, so width 20 gives
    /// columns 0 to 19. The second-layer starts and the layer type still come from the map's area.
    /// </summary>
    private FieldArea FieldAreaOf(MapAreaDefinition area) =>
        Saved.Battle.HasValue
            ? new FieldArea(0, 0, Saved.Area.Width - 1, Saved.Area.Height - 1,
                area.SecondLayerForegroundStartX, area.SecondLayerForegroundStartY,
                area.SecondLayerBackgroundStartX, area.SecondLayerBackgroundStartY,
                area.LayerType != 0)
            : FieldArea.From(area);

    public override void LoadMapEntities(EntityListLabel list) =>
        throw new NotSupportedException("command 42 loads an entity list, whose records only the script set has: run it through IEntityListWorld");

    public override void ReloadEntities(EntityListLabel list) =>
        throw new NotSupportedException("command 44 loads an entity list, whose records only the script set has: run it through IEntityListWorld");

    EntitiesDeclared IEntityListWorld.LoadMapEntities(EntityList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        if (list.Main is not MainEntityStart main)
            throw new NotSupportedException("command 42 loads an entity list that has no main-entity header (the decoder reads one for every list 42 names)");
        // The main entity is placed from the list's header, whereas `ReloadEntities` keeps the
        // player's current cell.
        return InitializeEntities(list, main.X, main.Y, main.Facing);
    }

    EntitiesDeclared IEntityListWorld.ReloadEntities(EntityList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        FieldEntity player = Field.Entities[0];
        return InitializeEntities(list, player.X, player.Y, player.Facing);
    }

    public override void LoadMapSetupEntities(int x, int y, int facing) =>
        ((IEntityListWorld)this).LoadMapSetupEntities(x, y, facing);

    /// <summary>
    /// The setup is chosen from the game state. `fromSetup` makes each declared actscript resolve
    /// through its shared address in `StartByAddress`.
    /// </summary>
    EntitiesDeclared IEntityListWorld.LoadMapSetupEntities(int x, int y, int facing)
    {
        MapSetup setup = MapEntities.CurrentMapSetup(Maps.Setups, _game);
        return LoadEntities(declared => MapEntities.InitializeMapEntities(_game, setup, Maps.Globals, Maps.Sprites, x, y, facing, declared, null), true);
    }

    private EntitiesDeclared InitializeEntities(EntityList list, int x, int y, int facing) =>
        LoadEntities(declared =>
        {
            // Only the entities come from the list; the setup's other parts are left empty.
            MapSetup setup = new([.. list.Entities], null, null, null, null, default);
            MapEntities.InitializeMapEntities(_game, setup, Maps.Globals, Maps.Sprites, x, y, facing, declared, null);
        }, false);

    /// <summary>
    /// Snapshots the rows, then forgets every free run and all physics before running the
    /// initializer, which reports each declared slot through the callback. Changed slots are the
    /// declared ones plus any whose row differs. Their rows are captured before any start runs.
    /// Each declared actscript then starts on a fresh sync: eas_Init is marked for
    /// `SettlePendingInit`, and anything else is settled without waiting and without a free run.
    /// </summary>
    private EntitiesDeclared LoadEntities(Action<Action<int, MapEntity>> initialize, bool fromSetup)
    {
        List<(int Slot, MapEntity Entity)> started = new();
        Dictionary<int, ActPointer> starts = new();
        FieldEntity[] before = [.. Field.Entities];
        ForgetFreeRuns();
        initialize((slot, entity) => started.Add((slot, entity)));
        List<(int Slot, FieldEntity Row)> changed = Enumerable.Range(0, EntitySlots)
            .Where(slot => started.Any(s => s.Slot == slot) || Field.Entities[slot] != before[slot])
            .Select(slot => (slot, Field.Entities[slot]))
            .ToList();
        foreach (var (slot, entity) in started)
        {
            if (entity.Behavior is not RunsActscript runs)
                continue;
            SyncFromField();
            if (fromSetup)
                StartByAddress(slot, runs.Actscript);
            else
                _vm.Start(slot, runs.Actscript);
            if (_vm[slot].Script is ActPointer start)
                starts[slot] = start;
            if (_vm[slot].Script is ActPointer current && _vm.Library.IsInit(current))
                Field.Entities[slot] = Field.Entities[slot] with { Script = new EntityActscript(EntityActscriptKind.Init, null) };
            else
                Settle(slot, false, "the entity list's declaration");
        }
        return new EntitiesDeclared(
            [.. changed.Select(r => new DeclaredEntity(
                r.Slot,
                r.Row,
                Field.Entities[r.Slot].Script.Kind == EntityActscriptKind.Init,
                starts.TryGetValue(r.Slot, out ActPointer declaredStart) ? declaredStart : (ActPointer?)null))],
            EntityRoles.Copy(Field.Roles));
    }

    /// <summary>
    /// Every present row marked `Init` is started on eas_Init and run to idle at once, leaving it
    /// as `Other`. Each start rebuilds `_vm` from the rows, so earlier results are seen.
    /// </summary>
    public void SettlePendingInit()
    {
        for (int slot = 0; slot < EntitySlots; slot++)
        {
            if (!Field.Entities[slot].Present || Field.Entities[slot].Script.Kind != EntityActscriptKind.Init)
                continue;
            if (_vm.Library.Init is not ActLabel init)
                throw new NotSupportedException($"entity {slot} runs eas_Init, and the decoded actscript library does not hold it");
            SyncFromField();
            _vm.Start(slot, init);
            Resolve(slot, EntityActscriptKind.Other, new ActPointer(_vm.Library.Program, _vm.Library.Program.Position(init)));
        }
    }

    public IReadOnlyCollection<int> PendingStarts => _pendingStarts.Keys;

    /// <summary>
    /// Order: travel lands, deferred starts run, then pending inits, then followers, so followers
    /// see where their leaders ended up. Followers are skipped when the table is missing; a direct
    /// `SettleFollowers` call throws instead.
    /// </summary>
    public override void Yielded()
    {
        Arrive();
        RunPendingStarts();
        SettlePendingInit();
        if (_followerScripts is not null && Field.Roles.Followers.Length != 0)
            SettleFollowers();
    }

    public void SettleFollowers()
    {
        if (Field.Roles.Followers.Length == 0)
            return;
        if (_followerScripts is null)
            throw new NotSupportedException("the field declares followers and their esc03 scripts (pt_eas_Followers) were not imported, so a step cannot leave them where the ROM would");
        // All followers use one variant of the table, chosen from flag 65 and whether the current
        // map is an overworld map.
        bool overworld = IsFlagSet(65) && Maps.Globals.IsOverworldMap(_game.Saved.Map);
        List<(int Slot, FieldFollower? Follower, bool PhysicsKnown)> started = new();
        SyncFromField();
        for (int index = 0; index < Field.Roles.Followers.Length; index++)
        {
            int slot = Field.Roles.Followers[index];
            // Slot 0 and out-of-range slots are skipped, as are followers whose row is absent or
            // has been given another actscript.
            if (slot <= 0 || slot >= EntitySlots)
                continue;
            FieldEntity row = Field.Entities[slot];
            if (!row.Present || row.Script.Kind != EntityActscriptKind.Follower)
                continue;
            FieldFollower? follower = row.Follower;
            // A follower with an explicit leader, added by a follower command, always uses the
            // table's first row; the others use the row at their list position.
            uint address = follower is not null ? _followerScripts.Address(overworld, 0) : _followerScripts.Address(overworld, index);
            if (_actscriptAt?.Invoke(address) is not ActPointer start)
                throw new NotSupportedException($"follower {index} runs the actscript at ${address:X} and the decoded actscript program does not hold it: the follower table's addresses were not decoded as roots");
            if (follower is not null)
                _vm.StartFollower(slot, start, follower.Leader, follower.OffsetX, follower.OffsetY);
            else
                _vm.Start(slot, start.Program, start.Line);
            started.Add((slot, follower, PhysicsFollow(slot, start)));
        }
        if (started.Count == 0)
            return;
        // All followers are synced once and run together until settled, so each one can read the
        // others' progress.
        _vm.RunUntilSettled([.. started.Select(s => s.Slot)]);
        foreach (var (slot, follower, physicsKnown) in started)
        {
            WriteBack(slot, EntityActscriptKind.Follower);
            KeepPhysics(slot, physicsKnown);
            if (follower is not null)
                Field.Entities[slot] = Field.Entities[slot] with { Follower = follower };
        }
    }

    /// <summary>
    /// Slot 0 is declared with eas_Idle. A follower from the list, without an explicit leader, is
    /// declared with its table row. Every other slot has no declared start.
    /// </summary>
    public ActPointer? DeclaredStartOf(int slot)
    {
        if (slot == 0)
            return Field.Entities[0].Present
                ? new ActPointer(_vm.Library.Program, _vm.Library.Program.Position(_vm.Library.Idle))
                : null;
        int index = Array.IndexOf(Field.Roles.Followers, slot);
        if (index < 0 || _followerScripts is null)
            return null;
        if (Field.Entities[slot] is not { Present: true, Script.Kind: EntityActscriptKind.Follower, Follower: null })
            return null;
        bool overworld = IsFlagSet(65) && Maps.Globals.IsOverworldMap(_game.Saved.Map);
        uint address;
        try
        {
            address = _followerScripts.Address(overworld, index);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new NotSupportedException($"follower {index} (slot {slot}) has no row in the follower table pt_eas_Followers, so the map entry cannot name the actscript it was declared with");
        }
        if (_actscriptAt?.Invoke(address) is not ActPointer start)
            throw new NotSupportedException($"follower {index} (slot {slot}) runs the actscript at ${address:X} and the decoded actscript program does not hold it: the follower table's addresses were not decoded as roots");
        return start;
    }

    /// <summary>
    /// Works on a copy of the keys and removes each entry first. Absent rows are dropped without
    /// running. Patrols run only until they land, since they never reach idle; other starts run to
    /// idle. Physics are judged on `_scratch` and do not disturb the started `_vm` slot.
    /// </summary>
    private void RunPendingStarts()
    {
        foreach (var (slot, start) in _pendingStarts.ToList())
        {
            _pendingStarts.Remove(slot);
            if (!Field.Entities[slot].Present)
                continue;
            SyncFromField();
            _vm.Start(slot, start.Program, start.Line);
            bool physicsKnown = PhysicsFollow(slot, start);
            if (_vm.Library.IsPatrol(start))
            {
                _vm.RunUntilLanded(slot);
                WriteBack(slot, EntityActscriptKind.Patrol);
                KeepPhysics(slot, physicsKnown);
            }
            else
            {
                _vm.RunUntilIdle([slot]);
                WriteBack(slot, EntityActscriptKind.Other);
                KeepPhysics(slot, physicsKnown);
            }
        }
    }

    private void StartByAddress(int slot, ActscriptRef actscript)
    {
        uint address = Maps.SharedActscriptAddress(actscript);
        if (_actscriptAt?.Invoke(address) is not ActPointer start)
            throw new NotSupportedException($"command 49 declares an entity whose actscript starts at ${address:X}, which the actscript decoder did not read: the world has no " +
                $"program to settle it with ({nameof(FieldMapData)}'s actscript roots and the world's {nameof(ActPointer)} lookup)");
        // The shared actscript address must have been decoded as a program root, or the
        // declaration throws.
        _vm.Start(slot, start.Program, start.Line);
    }

    /// <summary>
    /// Returns false for routines not handled here. Routines that call `Yielded` settle pending
    /// starts, inits and followers as a wait does, while the rest only add events or edit state.
    /// </summary>
    public bool TryCallNative(NativeRoutine routine, ICollection<ScriptEvent> events)
    {
        switch (routine)
        {
            case NativeRoutine.ApplyStormEffect:
                events.Add(new StormPaletteFlashed(StormFrames));
                Yielded();
                return true;
            case NativeRoutine.AdvanceAreaLayerAutoscroll:
                events.Add(new AreaLayerAutoScrolled(1, -1, MainLayerAutoscrollFrames));
                events.Add(new AreaLayerAutoScrolled(2, 1, SecondLayerAutoscrollFrames));
                Yielded();
                return true;
            case NativeRoutine.FadeInFromWhite:
                events.Add(new ScreenFaded(ScreenFade.InFromWhite));
                Yielded();
                return true;
            case NativeRoutine.FadeOutToWhite:
                events.Add(new ScreenFaded(ScreenFade.OutToWhite));
                Yielded();
                return true;
            case NativeRoutine.WaitForPlayerInput:
                events.Add(new SoundCommandPlayed(SoundCommand.FromWord(WaitForMusicEnd)));
                events.Add(new SoundCommandPlayed(SoundCommand.FromWord(PlayPreviousMusic)));
                events.Add(new PlayerInputWaited());
                Yielded();
                return true;
            case NativeRoutine.EnterMagicTunnelLift:
                events.Add(new AreaLayerAutoscrollSet(2, ScrollAxis.Y, -87));
                return true;
            case NativeRoutine.SetMagicTunnelLayerY:
                events.Add(new AreaLayerAutoscrollSet(2, ScrollAxis.Y, 87));
                return true;
            case NativeRoutine.LowerMagicTunnelLayer:
                events.Add(new AreaLayerAutoscrollRamped(2, ScrollAxis.Y, -MagicTunnelLayerStep, 1, 0));
                return true;
            case NativeRoutine.RaiseMagicTunnelLayer:
                events.Add(new AreaLayerAutoscrollRamped(2, ScrollAxis.Y, MagicTunnelLayerStep, 1, 0));
                return true;
            case NativeRoutine.ResetMagicTunnelLayer:
                events.Add(new AreaLayerAutoscrollSet(2, ScrollAxis.Y, 0));
                return true;
            case NativeRoutine.AdvanceShipDeckLayer:
                events.Add(new AreaLayerAutoscrollRamped(2, ScrollAxis.X, 1, 11, 4));
                Yielded();
                return true;
            case NativeRoutine.RetreatShipDeckLayer:
                events.Add(new AreaLayerAutoscrollRamped(2, ScrollAxis.X, -1, 11, 1));
                Yielded();
                return true;
            case NativeRoutine.ResetShipDeckLayer:
                events.Add(new AreaLayerAutoscrollSet(2, ScrollAxis.X, 0));
                return true;
            case NativeRoutine.SetSecondViewPlane:
                events.Add(new ViewPlanePositioned(2, 288, 1014));
                return true;
            case NativeRoutine.PlaceSecondLayerAndSpecialSprite:
                events.Add(new AreaLayerAutoscrollSet(2, ScrollAxis.X, -16));
                SetSpecialSpriteLayer(SpecialSpriteLayerStart);
                return true;
            case NativeRoutine.SetSpecialSpriteLayer:
                SetSpecialSpriteLayer(SpecialSpriteLayerStart);
                return true;
            case NativeRoutine.SetSecondLayerX:
                events.Add(new AreaLayerAutoscrollSet(2, ScrollAxis.X, -8));
                return true;
            case NativeRoutine.RetreatSecondLayer:
                events.Add(new AreaLayerAutoscrollRamped(2, ScrollAxis.X, -1, ViewPlaneUnitsPerPixel, 4));
                Yielded();
                return true;
            case NativeRoutine.LowerSpecialSpriteLayer:
                SetSpecialSpriteLayer((Field.Entities[SpecialSpriteSlot].Layer - SpecialSpriteLowerSteps) & ByteMask);
                events.Add(new SpecialSpriteLayerLowered(SpecialSpriteLowerSteps, 2));
                Yielded();
                return true;
            case NativeRoutine.ShowSpecialSpriteVariant0:
                events.Add(new SpecialSpriteAnimated(0));
                return true;
            case NativeRoutine.ShowSpecialSpriteVariant1:
                events.Add(new SpecialSpriteAnimated(1));
                return true;
            case NativeRoutine.ShowSpecialSpriteVariant2:
                events.Add(new SpecialSpriteAnimated(2));
                return true;
            case NativeRoutine.TintPaletteForFlashback:
                events.Add(new MapPaletteReplaced(MapPalette.Flashback));
                return true;
            case NativeRoutine.RestorePaletteAfterFlashback:
                events.Add(new MapPaletteReplaced(MapPalette.FlashbackRestored));
                return true;
            case NativeRoutine.SetNazcaShipPalette:
                events.Add(new MapPaletteReplaced(MapPalette.NazcaShip));
                return true;
            case NativeRoutine.SetPrismFlowersPalette:
                events.Add(new MapPaletteReplaced(MapPalette.PrismFlowersBattlefield));
                return true;
            case NativeRoutine.SyncPaletteBaseToCurrent:
                events.Add(new MapPaletteReplaced(MapPalette.BaseFromCurrent));
                return true;
            case NativeRoutine.OpenPaintingPortrait:
                events.Add(new PortraitWindowOpened(PaintingPortraitBowie));
                return true;
            case NativeRoutine.ClosePortraitEyes:
                events.Add(new PortraitEyesClosed());
                return true;
            case NativeRoutine.RestoreHiddenRoof:
                RestoreHiddenRoof(events);
                return true;
            case NativeRoutine.ParkAbsentForceMembers:
                ParkAbsentForceMembers();
                return true;
            case NativeRoutine.SetEgressMapToYeel:
                _game.EgressMap = MapYeel;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Does nothing when the roof is not hidden. Otherwise the roof's rectangle is reported as
    /// copied onto itself, followed by sound command 0.
    /// </summary>
    private void RestoreHiddenRoof(ICollection<ScriptEvent> events)
    {
        RoofState roof = Field.Roof;
        if (!roof.Hidden)
            return;
        MapLayoutRules.RestoreRoof(Field);
        events.Add(new MapBlocksCopied(roof.X, roof.Y, roof.Width, roof.Height, roof.X, roof.Y));
        events.Add(new SoundCommandPlayed(SoundCommand.FromWord(MusicNothing)));
    }

    /// <summary>
    /// Does nothing when the special-sprite slot is empty, so the events still go out without a
    /// layer change.
    /// </summary>
    private void SetSpecialSpriteLayer(int layer)
    {
        int slot = SpecialSpriteSlot;
        if (!Field.Entities[slot].Present)
            return;
        Field.Entities[slot] = Field.Entities[slot] with { Layer = layer };
    }

    /// <summary>
    /// Every ally 1 to 29 whose flag is clear gets a present row at cell (63, 63) facing 3, running
    /// `Idle`. The other fields are left as they were, and the roles are not updated.
    /// </summary>
    private void ParkAbsentForceMembers()
    {
        for (int ally = 1; ally <= AbsentForceLastAlly; ally++)
        {
            if (IsFlagSet(ally))
                continue;
            if (ally >= EntitySlots)
                throw new NotSupportedException($"InitializeNazcaShipForceMembers parks ally {ally}, and the ROM's entity table has only {EntitySlots} slots (headquartersfunctions.asm:42-68)");
            Field.Entities[ally] = Field.Entities[ally] with
            {
                Present = true,
                X = ParkedCell,
                Y = ParkedCell,
                Facing = 3,
                Script = new EntityActscript(EntityActscriptKind.Idle, null),
            };
        }
    }

    private MapSections Sections(int map) => Maps.Sections(map);

    /// <summary>
    /// Read lazily, so a world without map data works until a map command needs it.
    /// </summary>
    private FieldMapData Maps =>
        _maps ?? throw new NotSupportedException("a map command (34-37, 42-44, 46-49) reads the map's areas, events and entity lists, and this world was built without them (FieldMapData)");

    /// <summary>
    /// Rebuilds every `_vm` slot from the rows before a start. Positions become units at rest, for
    /// example X 3 becomes 1152. Physics come from `_physics`, or `DefaultSpeed` with zero
    /// acceleration. The motion flags combine the row's collision bits with the kept switches.
    /// Scripts are cleared, so only the slots started afterwards run.
    /// </summary>
    private void SyncFromField()
    {
        for (int slot = 0; slot < EntitySlots; slot++)
        {
            FieldEntity row = Field.Entities[slot];
            ActEntity entity = _vm[slot];
            int x = row.Present ? row.X * UnitsPerCell : 0x7000;
            int y = row.Present ? row.Y * UnitsPerCell : 0x7000;
            entity.Motion.X = x;
            entity.Motion.Y = y;
            entity.Motion.DestX = x;
            entity.Motion.DestY = y;
            entity.Motion.TravelX = 0;
            entity.Motion.TravelY = 0;
            entity.Motion.VelocityX = 0;
            entity.Motion.VelocityY = 0;
            Physics physics = _physics[slot] ?? new Physics(DefaultSpeed, DefaultSpeed, 0, 0, 0);
            entity.Motion.AccelX = physics.AccelX;
            entity.Motion.AccelY = physics.AccelY;
            entity.Motion.Flags = CollisionFlags(row.Collision) | physics.Switches;
            entity.SpeedX = physics.SpeedX;
            entity.SpeedY = physics.SpeedY;
            entity.Facing = row.Facing;
            entity.Layer = row.Layer;
            entity.MapSprite = row.Sprite;
            entity.FlagsB = FlagsB(row.Look);
            entity.Script = null;
        }
    }

    /// <summary>
    /// Collision uses bits 0x20, 0x40 and 0x80 of the motion flags, which `Collision` decodes back,
    /// so a round trip keeps all three.
    /// </summary>
    private static int CollisionFlags(EntityCollision collision) =>
        (collision.EntityCollidable ? 0x20 : 0) | (collision.MapCollidable ? 0x40 : 0) | (collision.Obstructable ? 0x80 : 0);

    private static EntityCollision Collision(int flagsA) =>
        new((flagsA & 0x20) != 0, (flagsA & 0x40) != 0, (flagsA & 0x80) != 0);

    /// <summary>
    /// Bits 0-1 hold the orientation and the six look switches take 0x04 to 0x80. `Look` reads the
    /// same layout, so orientation 5 comes back as 1.
    /// </summary>
    private static int FlagsB(EntityLook look) =>
        (look.Orientation & 3)
        | (look.Ghost ? 0x04 : 0)
        | (look.Resize ? 0x08 : 0)
        | (look.DoubleAnimationSpeed ? 0x10 : 0)
        | (look.Immersed ? 0x20 : 0)
        | (look.AutoFacing ? 0x40 : 0)
        | (look.Blinking ? 0x80 : 0);

    private static EntityLook Look(int flagsB) =>
        new(flagsB & 3, (flagsB & 0x04) != 0, (flagsB & 0x08) != 0, (flagsB & 0x10) != 0, (flagsB & 0x20) != 0, (flagsB & 0x40) != 0, (flagsB & 0x80) != 0);

    /// <summary>
    /// The pending entry is removed first, so the same start does not run again at the next
    /// `Yielded`. Physics are judged before the run, against the row as it stood.
    /// </summary>
    private void Resolve(int slot, EntityActscriptKind kind, ActPointer start)
    {
        _pendingStarts.Remove(slot);
        bool physicsKnown = PhysicsFollow(slot, start);
        _vm.RunUntilIdle([slot]);
        WriteBack(slot, kind);
        KeepPhysics(slot, physicsKnown);
    }

    /// <summary>
    /// Replaces the row wholesale: travel and the follower record are dropped, and positions are
    /// truncated to cells, so 1151 units gives cell 2.
    /// </summary>
    private void WriteBack(int slot, EntityActscriptKind kind)
    {
        ActEntity entity = _vm[slot];
        Field.Entities[slot] = new FieldEntity(entity.Present, entity.X / UnitsPerCell, entity.Y / UnitsPerCell, entity.Facing, entity.MapSprite, entity.Layer,
            Collision(entity.Motion.Flags), Look(entity.FlagsB), new EntityActscript(kind, null), null, null);
    }

    /// <summary>
    /// Roles holding `NoEntity` or any slot past 48 are ignored. With allies on slots 0 and 1 and
    /// one NPC on slot 2, the next slot is 3. Lower slots freed by `HideEntity` are not reused.
    /// </summary>
    private int NextFreeSlot()
    {
        int highest = -1;
        foreach (int slot in Field.Roles.Allies)
            highest = Math.Max(highest, slot < EntitySlots ? slot : -1);
        foreach (int slot in Field.Roles.Npcs)
            highest = Math.Max(highest, slot < EntitySlots ? slot : -1);
        int next = highest + 1;
        if (next >= EntitySlots)
            throw new NotSupportedException($"command 2B creates an entity and the entity table is full ({EntitySlots} slots)");
        return next;
    }

    private void SetRole(int entity, int slot)
    {
        // Unlike `IndexOf`, the id is not masked to a byte, so ids above 0xFF fall outside the
        // table and throw.
        int index = (entity & 0x80) != 0 ? entity - NpcIndexDifference : entity;
        if (index is < 0 or >= 64)
            throw new NotSupportedException($"command 2B creates entity {entity}, whose ENTITY_INDEX_LIST entry {index} is outside the table (mapscriptengine_1.asm:1880-1884)");
        if (index < 32)
            Field.Roles.Allies[index] = slot;
        else if (index < 63)
            Field.Roles.Npcs[index - 32] = slot;
        else
            Field.Roles.Raft = slot;
    }

    /// <summary>
    /// Throws when the first ally role holds `NoEntity` or a slot past 48.
    /// </summary>
    private int PlayerSlot()
    {
        int slot = Field.Roles.Allies[0];
        if (slot == NoEntity || slot >= EntitySlots)
            throw new NotSupportedException($"the player's entity (ENTITY_INDEX_LIST[0]) is {slot}, not one of the {EntitySlots} slots");
        return slot;
    }

    private int AllyMapsprite(int ally)
    {
        Func<int, int>? lookup = _allyMapSprite;
        if (lookup is null)
            throw new NotSupportedException($"command 1A/2B asks for ally {ally}'s map sprite and the world has no table_AllyMapsprites (GetAllyMapsprite, getallymapsprite.asm:10-77)");
        return lookup(ally);
    }

    /// <summary>
    /// Rows made by `CreateEntity` collide in all three ways and only turn to face automatically.
    /// </summary>
    private static readonly EntityCollision DeclaredCollision = new(true, true, true);
    private static readonly EntityLook DeclaredLook = new(0, false, false, false, false, true, false);

    private sealed class NoRandom : IActscriptRandom
    {
        public int Next(int count) => 0;
    }

    /// <summary>
    /// Also serves `_scratch`, so a leading setup that draws a number throws during `RunSetup`.
    /// </summary>
    private sealed class NoTimedDraws : IActscriptRandom
    {
        public int Next(int count) =>
            throw new InvalidOperationException("a free-running start drew a random number in a timed run: a start that can draw is never run there");
    }

    /// <summary>
    /// The speeds, accelerations and switch bits one entity moves with, compared by value in
    /// `Determines`.
    /// </summary>
    private readonly record struct Physics(int SpeedX, int SpeedY, int AccelX, int AccelY, int Switches);

    /// <summary>
    /// `Row` starts as the row at the start and is replaced by each timed run's write-back.
    /// </summary>
    private sealed class FreeRun(FieldEntity row, bool physicsKnown, string? cannotRun)
    {
        public FieldEntity Row { get; set; } = row;
        public bool PhysicsKnown { get; } = physicsKnown;
        public string? CannotRun { get; } = cannotRun;
    }

    /// <summary>
    /// Positions here are in units, not cells, giving both where the entity is after the wait and
    /// where it is heading.
    /// </summary>
    public sealed record TimedRun(int Frames, int Slot, int X, int Y, int DestX, int DestY, int Facing);
}
