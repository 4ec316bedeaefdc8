/*
 * Keeps a 49-slot entity table on an ActscriptWorld and steps the entities' actscripts one
 * interrupt per Tick. Slots are filled from a map load's declared rows, from scene commands passed
 * to Apply, or from recorded snapshots. Each slot carries a physics-known flag and may sit in sets
 * that mark it as held still, running a loop of its own, moving on its own, or moved by the walk.
 * Speeds and acceleration come from running a start's leading setup on a separate scratch world. A
 * caller opens a wait with BeginWait, calls Tick until IsDone, then calls EndWait; Tick finds
 * endless waits with power-of-two cycle detection over whole-table snapshots, restarted after any
 * random draw, and anything the table cannot reproduce throws NotSupportedException.
 */
using System.Globalization;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.MapSetups;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Script;

namespace SF2.Core.Field;

/// <summary>
/// The map's entity table as the presentation runs it: the sprite placements
/// the map's entity actscripts move over time, stepped one interrupt at a time.
/// A behaviour the table cannot reproduce is refused with a NotSupportedException
/// rather than guessed.
/// </summary>
public sealed class FieldActors
{
    /// <summary>
    /// Size of the table: every per-slot loop and the _physicsKnown array use it, and Apply, GateOf
    /// and FromMapLoad ignore slots outside 0 to 48.
    /// </summary>
    public const int Slots = 49;

    // The entity instance size baked into the compiled actscripts (0x180).
    private const int Cell = 384;

    // setDest's speed argument (csc29), baked into the compiled walk.
    private const int SetDestSpeed = 32;

    // moveNextToPlayer's, csc28.
    private const int NextToPlayerSpeed = 48;

    // The move flags and the entity flags byte a created entity starts with.
    private const int DeclaredFlagsA = 224;
    /// <summary>
    /// By LookByte and CollisionByte, 224 sets all three collision bits (0x20, 0x40, 0x80) and 64
    /// sets only the auto-facing bit. SetUpFrom also seeds the scratch entity with DeclaredFlagsA
    /// before it runs a leading setup.
    /// </summary>
    private const int DeclaredFlagsB = 64;

    // Map sprites below this are allies; the mark on a slot's sprite identity
    // that says so, beside the bare sprite number.
    private const int AllyCount = 30;
    /// <summary>
    /// Sits above the byte range of a sprite number, so DeclaredStarts can OR it onto an ally index
    /// and Matches can test and strip it: ally 5 is stored as 65541.
    /// </summary>
    private const int AllyMark = 65536;

    // The bits of the move flags byte an actscript's leading setup decides.
    private const int PhysicsFlags = 31;

    // The coordinate an emptied or hidden entity stands at, off the map.
    private const int OffMap = 0x7000;

    /// <summary>
    /// The live table that Tick steps and every public method reads and writes.
    /// </summary>
    private readonly ActscriptWorld _world;
    /// <summary>
    /// A second world used only to run leading setups (SetUpFrom, Probe); each of its slots is
    /// emptied again once it has been read.
    /// </summary>
    private readonly ActscriptWorld _scratch;
    private readonly PresentationRandom _random;
    private readonly FieldActorsSetup _setup;
    private ActscriptLibrary[] _libraries;
    private readonly Dictionary<int, ActorStart> _declared;
    /// <summary>
    /// The gate a stand-off released, which IsDone reports as done until EndWait clears it.
    /// </summary>
    private ActorGate? _released;
    /// <summary>
    /// The pending wait, set by BeginWait and cleared by EndWait.
    /// </summary>
    private ActorGate? _gate;
    /// <summary>
    /// The snapshot the cycle search compares against, the draw count when the search began, and
    /// its power-of-two window (_power) and step count (_lambda).
    /// </summary>
    private Snapshot? _saved;
    private long _savedDraws;
    private int _power;
    private int _lambda;
    /// <summary>
    /// Callbacks rebound by Bind; the live world reads them through lambdas, so a rebinding reaches
    /// it without rebuilding anything.
    /// </summary>
    private Func<int, bool> _isFlagSet;
    private Func<int, MapCellInfo> _mapCell;
    private Func<(int, int)>? _raisedLayerStart;
    private Action<int>? _soundCommand;
    /// <summary>
    /// The scene library and inline resolver set by PlayScene; while _events is null, setActscript
    /// resolves against the map's library and customActscript against the setup's resolver.
    /// </summary>
    private ActscriptLibrary? _events;
    private Func<IReadOnlyList<byte>, ActPointer?>? _inline;
    /// <summary>
    /// True once a slot's speeds, acceleration and physics flags have been set from a leading
    /// setup, a creation, a declaration or a restore; Tick and RequirePhysics refuse movement on a
    /// slot without it.
    /// </summary>
    private readonly bool[] _physicsKnown = new bool[Slots];
    /// <summary>
    /// Membership sets: _walkOwned marks steps the walk started, _frozen marks slots held still,
    /// _ambient marks loops of their own that the checks skip, and _movers marks loops that move
    /// the entity.
    /// </summary>
    private readonly HashSet<int> _walkOwned = [];
    private readonly HashSet<int> _frozen = [];
    private readonly HashSet<int> _ambient = [];
    private readonly HashSet<int> _movers = [];
    /// <summary>
    /// Caches keyed by program reference and line, so each start is analysed once per table.
    /// </summary>
    private readonly Dictionary<(ActscriptProgram Program, int Line), bool> _reachesIdle = [];
    private readonly Dictionary<(ActscriptProgram Program, int Line), bool> _movesEntity = [];

    /// <summary>
    /// Builds the library list in order: the setup's library, its other libraries, then the entity
    /// library if no entry already holds that reference. The live world's callbacks close over the
    /// fields, while the scratch world captures the setup's callbacks directly and so ignores later
    /// Bind calls; both worlds run on the setup's main library. Every slot then starts empty.
    /// </summary>
    public FieldActors(FieldActorsSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        _setup = setup;
        // Without a supplied stream, the random stream is built from the map number.
        _random = setup.Random ?? new PresentationRandom(setup.Map);
        var library = setup.Library;
        var others = setup.OtherLibraries ?? [];
        var libraries = new ActscriptLibrary[1 + others.Count];
        var at = 0;
        libraries[at++] = library;
        foreach (var other in others)
            libraries[at++] = other;
        _libraries = libraries;
        // The entity actscripts' own library, when it is not among the scene's,
        // names the lines their starts point into.
        var entities = setup.EntityLibrary;
        if (entities is not null && !_libraries.Any(l => ReferenceEquals(l, entities)))
            _libraries = [.. _libraries, entities];
        var declared = setup.DeclaredStarts;
        _declared = declared is null ? [] : new(declared);
        _isFlagSet = setup.IsFlagSet;
        _mapCell = setup.MapCell;
        _raisedLayerStart = setup.RaisedLayerStart;
        _soundCommand = setup.SoundCommand;
        // The raised-layer lambda throws when no map area was given, so a table without one fails
        // only when an entity on a raised layer actually reads the map.
        _world = new(setup.Library, new ActscriptEnvironment(
            flag => _isFlagSet(flag),
            _random,
            index => _mapCell(index),
            false,
            word => _soundCommand?.Invoke(word),
            false,
            null,
            () => _raisedLayerStart?.Invoke() ?? throw new NotSupportedException(
                "an entity on a raised layer reads the map, and the table was given no map area (FieldActorsSetup.RaisedLayerStart)")));
        // The scratch world the leading setup reads run on: it queries the
        // same flags and map, plays no sounds and draws no random numbers.
        _scratch = new(setup.Library, new ActscriptEnvironment(
            setup.IsFlagSet,
            new NoDraws(),
            setup.MapCell,
            false,
            null,
            false,
            null,
            setup.RaisedLayerStart));
        // Leaves every slot off the map with no actscript, so nothing is present until a placement
        // or load.
        for (var slot = 0; slot < Slots; slot++)
            Empty(_world[slot]);
    }

    // The library the declared starts' offsets are decoded against.
    public ActscriptLibrary Library => _setup.Library;

    // What a scene's commands test while it runs, rebound per scene.
    public void Bind(
        Func<int, bool> isFlagSet,
        Func<int, MapCellInfo> mapCell,
        Func<(int OriginX, int OriginY)> raisedLayerStart,
        Action<int>? soundCommand)
    {
        // Only the flag and map callbacks are required; the raised-layer and sound callbacks may
        // be left null, and the scratch world keeps the setup's callbacks regardless.
        ArgumentNullException.ThrowIfNull(isFlagSet);
        ArgumentNullException.ThrowIfNull(mapCell);
        _isFlagSet = isFlagSet;
        _mapCell = mapCell;
        _raisedLayerStart = raisedLayerStart;
        _soundCommand = soundCommand;
    }

    /// <summary>
    /// A scene's own actscripts and inline actscripts, beside the map's ones,
    /// while the table stays the map's.
    /// </summary>
    public void PlayScene(ActscriptLibrary library, Func<IReadOnlyList<byte>, ActPointer?>? inline = null)
    {
        // The library is appended only if it is not already in the list by reference, so replaying
        // a scene does not grow the list that ReachesIdle, IsIdleLine, IsInitLine and WalkerStart
        // search.
        ArgumentNullException.ThrowIfNull(library);
        _events = library;
        _inline = inline;
        if (!_libraries.Any(l => ReferenceEquals(l, library)))
        {
            var first = _libraries;
            _libraries = [.. first, library];
        }
    }

    /// <summary>
    /// Pairs the slot's entity with whether its physics are known.
    /// </summary>
    public ActorView this[int slot] => new(_world[slot], _physicsKnown[slot]);

    // The random stream the cutscene draws from.
    public PresentationRandom Random => _random;
    /// <summary>
    /// Tick compares this count with the one taken at the last save; any change restarts the cycle
    /// search.
    /// </summary>
    public long Draws => _random.Draws;

    // Interrupts the actors have stepped through (ActscriptWorld.Frame).
    public long Frame => _world.Frame;

    // The call's wait the table holds, or null when none is pending.
    public ActorGate? Waiting => _gate;

    /// <summary>
    /// Sets one slot's map sprite where the row has one: its square on the
    /// map, its facing, layer, look bytes and collision. A row that runs the
    /// init actscript starts it; any other row takes its declared start's
    /// speeds and is held still or left free by its kind.
    /// </summary>
    public void Place(int slot, FieldEntity row, int x, int y, int facing, EntityLook look)
    {
        // An absent row empties the slot and returns at once, leaving its set memberships
        // untouched. WaitTimer and AnimationCounter are seeded from the slot number, so slot 4
        // starts with timer 4 and counter 5.
        ArgumentNullException.ThrowIfNull(row);
        var e = _world[slot];
        if (!row.Present)
        {
            Empty(e);
            return;
        }
        Stand(e, x, y);
        e.Facing = facing;
        e.Layer = row.Layer;
        e.MapSprite = row.Sprite;
        e.FlagsB = LookByte(look);
        e.LoadedFlagsB = e.FlagsB;
        e.EntityNumber = slot;
        e.AnimationCounter = slot + 1;
        e.WaitTimer = slot;
        e.SpeedX = e.SpeedY = e.Motion.AccelX = e.Motion.AccelY = 0;
        e.Motion.Flags = CollisionByte(row.Collision);
        e.Script = null;
        // Physics stay unknown here until a declared start's setup or eas_Init supplies them
        // below.
        _physicsKnown[slot] = false;
        if (row.Script.Kind == EntityActscriptKind.Init)
        {
            // A declared start that is not itself the init line has its leading setup run first,
            // supplying speeds before eas_Init starts.
            if (_declared.TryGetValue(slot, out var declared)
                && !IsInitLine(declared.Setup))
                SetUpFrom(slot, declared.Setup);
            StartInit(slot);
            return;
        }
        if (_declared.TryGetValue(slot, out var start))
            SetUpFrom(slot, start);
        _movers.Remove(slot);
        // A follower is always held. A slot with a declared start is held when that start did not
        // leave it on its idle line, since SetUpFrom clears Script otherwise. A walker without a
        // compiled walk is also held. Other rows run free.
        var held = row.Script.Kind == EntityActscriptKind.Follower
            || (e.Script is null && _declared.ContainsKey(slot))
            || (row.Script.Kind == EntityActscriptKind.Walker && WalkerStart(slot) is null);
        if (held)
            _frozen.Add(slot);
        else
            _frozen.Remove(slot);
    }

    // A declared start's leading setup, an idle start leaving the slot on eas_Idle.
    private void SetUpFrom(int slot, ActorStart start)
    {
        // An idle start moves the slot onto eas_Idle with timer 1, whatever line its setup ended
        // on.
        SetUpFrom(slot, start.Setup);
        if (!start.Idle)
            return;
        _world[slot].Script = new ActPointer(Library.Program, Library.Program.Position(Library.Idle));
        _world[slot].WaitTimer = 1;
    }

    /// <summary>
    /// Marks the slot as walk-owned so RequireCells skips it, then resumes the move with the slot's
    /// current speeds.
    /// </summary>
    public void ContinueMove(int slot, int destX, int destY)
    {
        RequirePhysics(slot, "the step the walk had in flight");
        _walkOwned.Add(slot);
        var e = _world[slot];
        ActscriptWorld.StartMove(e, destX, destY, e.SpeedX, e.SpeedY);
    }

    /// <summary>
    /// Changes only the destination; position, travel and velocity are left as they are, and the
    /// physics-known flag is not checked.
    /// </summary>
    public void SetDestination(int slot, int destX, int destY)
    {
        _world[slot].Motion.DestX = destX;
        _world[slot].Motion.DestY = destY;
    }

    /// <summary>
    /// The table as a map load leaves it: every declared row placed, with the
    /// starts the declaration names beside the setup's own.
    /// </summary>
    public static FieldActors FromMapLoad(FieldActorsSetup setup, MapEntitiesDeclared entry)
    {
        // The starts are the setup's declared ones overlaid by each row's own start, so a row's
        // start wins and is never marked idle. Rows with slots outside the table are skipped.
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(entry);
        Dictionary<int, ActorStart> starts = setup.DeclaredStarts is { } given ? new(given) : [];
        foreach (var row in entry.Rows)
            if (row.Start is { } start)
                starts[row.Slot] = new ActorStart(start, false);
        var actors = new FieldActors(setup with { DeclaredStarts = starts }) { Entry = entry };
        foreach (var row in entry.Rows)
            if (row.Slot >= 0 && row.Slot < Slots)
                actors.Load(row);
        return actors;
    }

    /// <summary>
    /// Clears the slot from every set before re-placing it, so a reload does not keep a previous
    /// classification.
    /// </summary>
    private void Load(DeclaredEntity declared)
    {
        var slot = declared.Slot;
        var e = _world[slot];
        var row = declared.Row;
        _frozen.Remove(slot);
        _ambient.Remove(slot);
        _walkOwned.Remove(slot);
        _movers.Remove(slot);
        if (!row.Present)
        {
            Empty(e);
            _physicsKnown[slot] = false;
            return;
        }
        Declared(slot, row);
        // Physics count as known even when no setup runs, because Declared has just zeroed speeds
        // and acceleration.
        _physicsKnown[slot] = true;
        if (row.Script.Kind == EntityActscriptKind.Walker)
        {
            // A walker runs its compiled walk as a mover; without one it is held with
            // eas_Walking's setup speeds and no script.
            if (WalkerStart(slot) is { } walk)
            {
                e.Script = walk;
                _movers.Add(slot);
            }
            else
                Hold(slot, WalkingStart());
            return;
        }
        // Without a start of its own, a row that runs init takes eas_Init; with neither, the slot
        // stands with no script and in no set.
        var start = declared.Start ?? (declared.RunsInit ? InitStart() : null);
        if (start is not { } pc)
            return;
        e.Script = pc;
        // A non-follower whose start moves without reaching idle is a mover; a follower, or any
        // start that never reaches idle, is ambient; a start that reaches idle joins no set.
        if (row.Script.Kind != EntityActscriptKind.Follower && MovingLoop(pc))
            _movers.Add(slot);
        else if (row.Script.Kind == EntityActscriptKind.Follower || !ReachesIdle(pc))
            _ambient.Add(slot);
    }

    /// <summary>
    /// Places a row at its cell with zero speeds and acceleration, only the row's collision bits in
    /// the flags, and no actscript.
    /// </summary>
    private void Declared(int slot, FieldEntity row)
    {
        var e = _world[slot];
        Stand(e, row.X * Cell, row.Y * Cell);
        e.Facing = row.Facing;
        e.Layer = row.Layer;
        e.MapSprite = row.Sprite;
        e.FlagsB = LookByte(row.Look);
        e.LoadedFlagsB = e.FlagsB;
        e.EntityNumber = slot;
        e.AnimationCounter = slot + 1;
        e.WaitTimer = slot;
        e.SpeedX = 0;
        e.SpeedY = 0;
        e.Motion.AccelX = 0;
        e.Motion.AccelY = 0;
        e.Motion.Flags = CollisionByte(row.Collision);
        e.Script = null;
    }

    /// <summary>
    /// Puts a slot back the way a recorded entry left it: the row's placement
    /// with the recorded speeds, motion and actscript line.
    /// </summary>
    public void Restore(int slot, FieldEntity row, ActorSnapshot snapshot)
    {
        // Motion is first reset by Declared, then overwritten with the recorded position,
        // destination, travel and velocity, so the slot resumes mid-move.
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(snapshot);
        var e = _world[slot];
        _frozen.Remove(slot);
        _ambient.Remove(slot);
        _walkOwned.Remove(slot);
        _movers.Remove(slot);
        if (!row.Present)
        {
            Empty(e);
            _physicsKnown[slot] = false;
            return;
        }
        Declared(slot, row);
        e.SpeedX = snapshot.SpeedX;
        e.SpeedY = snapshot.SpeedY;
        e.Motion.AccelX = snapshot.AccelX;
        e.Motion.AccelY = snapshot.AccelY;
        e.Motion.Flags = snapshot.FlagsA;
        e.WaitTimer = snapshot.WaitTimer;
        _physicsKnown[slot] = true;
        var walker = row.Script.Kind == EntityActscriptKind.Walker;
        // A walker or follower recorded with no program line is held still; any other kind without
        // one throws below.
        if (snapshot.Script is null && (walker || row.Script.Kind == EntityActscriptKind.Follower))
        {
            _frozen.Add(slot);
            return;
        }
        if (snapshot.Script is not { } pc)
            throw new NotSupportedException($"the entry's entity slot {slot} runs an actscript the recorder could name no program line for (a copy in work RAM), and it is neither a walker nor a follower: "
                + "the presentation cannot run it");
        var motion = e.Motion;
        motion.X = snapshot.X;
        motion.Y = snapshot.Y;
        motion.DestX = snapshot.DestX;
        motion.DestY = snapshot.DestY;
        motion.TravelX = snapshot.TravelX;
        motion.TravelY = snapshot.TravelY;
        motion.VelocityX = snapshot.VelocityX;
        motion.VelocityY = snapshot.VelocityY;
        e.Script = pc;
        // A walker with a recorded line always counts as a mover; otherwise the same
        // classification as Load applies, except a slot already on eas_Idle is not made ambient.
        if (walker || (row.Script.Kind != EntityActscriptKind.Follower && MovingLoop(pc)))
            _movers.Add(slot);
        else if (row.Script.Kind == EntityActscriptKind.Follower || (!IsIdle(slot) && !ReachesIdle(pc)))
            _ambient.Add(slot);
    }

    /// <summary>
    /// Starts the declared loops of the rows present both in the state and on
    /// the table: a walker's walk, and every declared start that never reaches
    /// eas_Idle (a follower's always). Returns the slots started, in slot order.
    /// </summary>
    public IReadOnlyList<int> RunDeclaredLoops(IReadOnlyList<FieldEntity> rows)
    {
        // Covers slots up to the smaller of 49 and rows.Count, and only those present in the rows,
        // present on the table and holding a declared start.
        ArgumentNullException.ThrowIfNull(rows);
        var kept = new List<int>();
        for (var slot = 0; slot < Slots && slot < rows.Count; slot++)
        {
            var row = rows[slot];
            if (!row.Present || !_world[slot].Present || !_declared.TryGetValue(slot, out var start))
                continue;
            // Followers count as unscripted here, so they are always started and always land in
            // the ambient set.
            var scripted = row.Script.Kind != EntityActscriptKind.Follower;
            if (row.Script.Kind == EntityActscriptKind.Walker)
            {
                var walk = WalkerStart(slot);
                if (walk is null)
                    continue;
                _world.Start(slot, walk.Value.Program, walk.Value.Line);
                _frozen.Remove(slot);
                _movers.Add(slot);
                _physicsKnown[slot] = true;
                kept.Add(slot);
                continue;
            }
            // A non-follower whose setup reaches eas_Idle is left alone; only loops that never
            // idle are started.
            if (scripted && ReachesIdle(start.Setup))
                continue;
            var moves = scripted && MovesEntity(start.Setup);
            _world.Start(slot, start.Setup.Program, start.Setup.Line);
            _frozen.Remove(slot);
            if (moves)
                _movers.Add(slot);
            else
                _ambient.Add(slot);
            _physicsKnown[slot] = true;
            kept.Add(slot);
        }
        return kept;
    }

    // A follower's start, unless the slot is gone or already runs a script
    // other than eas_Idle.
    public void Follow(int slot, ActorStart start)
    {
        // Does nothing for a missing slot or one running any script other than eas_Idle, so a
        // follower never interrupts a scene's actscript.
        var e = _world[slot];
        if (!e.Present || (e.Script is not null && !IsIdle(slot)))
            return;
        _world.Start(slot, start.Setup.Program, start.Setup.Line);
        _frozen.Remove(slot);
        _ambient.Add(slot);
        _physicsKnown[slot] = true;
    }

    // Whether the slot runs a loop of its own that never idles and never moves it.
    public bool RunsLoop(int slot) =>
        _world[slot].Present
        && _world[slot].Script is { } pc
        && !IsIdle(slot)
        && !ReachesIdle(pc)
        && !MovesEntity(pc);

    private bool MovesEntity(ActPointer pc)
    {
        // Analysed once per program and line, then served from the cache.
        if (!_movesEntity.TryGetValue((pc.Program, pc.Line), out var moves))
            _movesEntity[(pc.Program, pc.Line)] = moves = pc.Program.MovesEntity(pc.Line);
        return moves;
    }

    public bool IsHeld(int slot) => _frozen.Contains(slot);

    public bool MovesOnItsOwn(int slot) => _movers.Contains(slot) && _world[slot].Present;

    // The row as the slot's own loop leaves it: its destination cell, facing,
    // layer, collision and travel.
    public FieldEntity AmbientRow(int slot, FieldEntity row)
    {
        // A still slot reports its current layer and the immersed bit (0x20, as LookByte sets it).
        // A moving slot reports the layer and immersion the world expects at arrival. The cell is
        // always taken from the destination, and collision is decoded from the same three bits
        // CollisionByte builds.
        ArgumentNullException.ThrowIfNull(row);
        var e = _world[slot];
        var motion = e.Motion;
        int layer;
        bool immersed;
        if (!motion.IsMoving)
        {
            layer = e.Layer;
            immersed = (e.FlagsB & 0x20) != 0;
        }
        else
            (layer, immersed) = _world.ArrivalOf(slot);
        return row with
        {
            X = motion.DestX / Cell,
            Y = motion.DestY / Cell,
            Facing = e.Facing,
            Layer = layer,
            Collision = new EntityCollision((motion.Flags & 0x20) != 0, (motion.Flags & 0x40) != 0, (motion.Flags & 0x80) != 0),
            Look = row.Look with { Immersed = immersed },
            Travel = EntityTravel.Of(motion.X, motion.Y, motion.DestX, motion.DestY),
        };
    }

    public int Map => _setup.Map;

    /// <summary>
    /// Set by FromMapLoad to the declaration the table was loaded from.
    /// </summary>
    public MapEntitiesDeclared Entry { get; private set; }

    // Hands the player's slot to the walk: eas_ControlledCharacter's speeds,
    // no script of its own.
    public void ControlPlayer()
    {
        // Runs eas_ControlledCharacter's leading setup only for its speeds, then clears the script
        // so that only the walk moves slot 0. The slot is released from the held set.
        if (!_world[0].Present)
            return;
        // The entity library is preferred, falling back to the map's library.
        var library = _setup.EntityLibrary ?? Library;
        if (library.ControlledCharacter is not { } label)
            throw new NotSupportedException("the player's eas_ControlledCharacter is not in the decoded entity actscripts: the walk has no physics for it");
        SetUpFrom(0, new ActPointer(library.Program, library.Program.Position(label)));
        _world[0].Script = null;
        _frozen.Remove(0);
    }

    /// <summary>
    /// Timer 1 lets the idle line run on the next interrupt.
    /// </summary>
    public void MakeIdle(int slot)
    {
        if (!_world[slot].Present)
            return;
        var library = _setup.EntityLibrary ?? Library;
        _world[slot].Script = new ActPointer(library.Program, library.Program.Position(library.Idle));
        _world[slot].WaitTimer = 1;
    }

    /// <summary>
    /// Unlike ContinueMove, it does not mark the slot as walk-owned, so RequireCells still checks
    /// it.
    /// </summary>
    public void Move(int slot, int destX, int destY)
    {
        RequirePhysics(slot, "the walk's step");
        var e = _world[slot];
        ActscriptWorld.StartMove(e, destX, destY, e.SpeedX, e.SpeedY);
    }

    public void Turn(int slot, int facing)
    {
        // Silently ignores slots outside the table or not present.
        if (slot >= 0 && slot < Slots && _world[slot].Present)
            _world[slot].Facing = facing;
    }

    public void Dress(int slot, int layer, bool immersed)
    {
        var e = _world[slot];
        if (!e.Present)
            return;
        e.Layer = layer;
        // Replaces only bit 0x20: flags 0x45 dressed as immersed become 0x65.
        e.FlagsB = (e.FlagsB & ~0x20) | (immersed ? 0x20 : 0);
    }

    // Takes a row the rules placed: a slot off the table is placed and its
    // loop started, a still slot on it takes the row's cell and look.
    public void Adopt(int slot, FieldEntity row)
    {
        // An absent row empties a present slot and releases it from the held set, leaving its
        // other memberships as they were.
        ArgumentNullException.ThrowIfNull(row);
        var e = _world[slot];
        if (!row.Present)
        {
            if (e.Present)
                Empty(e);
            _frozen.Remove(slot);
            return;
        }
        // A slot not yet on the table is placed and set up from its declared start. A walker's
        // compiled walk, or a declared start that moves without reaching idle, is then started as
        // a mover; otherwise the slot stands with no script.
        if (!e.Present)
        {
            Declared(slot, row);
            _movers.Remove(slot);
            if (_declared.TryGetValue(slot, out var start))
                SetUpFrom(slot, start);
            ActPointer? loop = row.Script.Kind == EntityActscriptKind.Walker
                ? WalkerStart(slot)
                : _declared.TryGetValue(slot, out var declared) && MovingLoop(declared.Setup)
                    ? (ActPointer?)declared.Setup
                    : null;
            if (loop is { } pc)
            {
                _world.Start(slot, pc.Program, pc.Line);
                _movers.Add(slot);
            }
            return;
        }
        // A slot running a loop, still moving, or running a non-idle script keeps its own state;
        // only still slots take the row.
        if (RunsLoop(slot) || e.Motion.IsMoving || (e.Script is not null && !IsIdle(slot)))
            return;
        // The slot is re-stood only when its destination differs from the row cell, so a slot
        // already headed there keeps its motion.
        if (e.Motion.DestX != row.X * Cell || e.Motion.DestY != row.Y * Cell)
            Stand(e, row.X * Cell, row.Y * Cell);
        e.Facing = row.Facing;
        e.Layer = row.Layer;
        e.MapSprite = row.Sprite;
        // Bit 8 (Resize, as LookByte sets it) survives from the table, since EntityShivered and
        // EntitySized toggle it independently of the row.
        e.FlagsB = LookByte(row.Look) | (e.FlagsB & 8);
        e.Motion.Flags = (e.Motion.Flags & PhysicsFlags) | CollisionByte(row.Collision);
    }

    /// <summary>
    /// Points at eas_Walking in the entity library, or in the map library when no entity library
    /// was given.
    /// </summary>
    private ActPointer? WalkingStart()
    {
        var library = _setup.EntityLibrary ?? Library;
        return new ActPointer(library.Program, library.Program.Position(library.Walking));
    }

    // A walker's compiled walk: its declared start, unless that points into
    // one of the decoded libraries.
    private ActPointer? WalkerStart(int slot)
    {
        // Only a start whose program belongs to none of the listed libraries counts as a compiled
        // walk, as CompileWalking and CompiledWalkPath build in DeclaredStarts.
        if (!_declared.TryGetValue(slot, out var start)
            || _libraries.Any(l => ReferenceEquals(l.Program, start.Setup.Program)))
            return null;
        return start.Setup;
    }

    /// <summary>
    /// Null when the map library holds no eas_Init label.
    /// </summary>
    private ActPointer? InitStart() =>
        Library.Init is { } init ? new ActPointer(Library.Program, Library.Program.Position(init)) : null;

    /// <summary>
    /// Takes the start's physics, if one is given, then clears the script and holds the slot still.
    /// </summary>
    private void Hold(int slot, ActPointer? start)
    {
        if (start is { } pc)
            SetUpFrom(slot, pc);
        _world[slot].Script = null;
        _frozen.Add(slot);
    }

    private bool MovingLoop(ActPointer start) => !ReachesIdle(start) && MovesEntity(start);

    /// <summary>
    /// The owning library is found by program reference; with an owner the static analysis runs
    /// against that library, otherwise the live world analyses the start itself.
    /// </summary>
    private bool ReachesIdle(ActPointer start)
    {
        if (_reachesIdle.TryGetValue((start.Program, start.Line), out var reaches))
            return reaches;
        ActscriptLibrary? owner = null;
        foreach (var library in _libraries)
            if (ReferenceEquals(library.Program, start.Program))
            {
                owner = library;
                break;
            }
        return _reachesIdle[(start.Program, start.Line)] = owner is not null
            ? ActscriptWorld.ReachesIdle(owner, start)
            : _world.ReachesIdle(start);
    }

    /// <summary>
    /// Applies one of the scene's entity commands to the table.
    /// </summary>
    public void Apply(ScriptEvent e)
    {
        // EntitiesDeclared is handled before the slot check because it carries its own slots; any
        // other command with a missing or out-of-range slot is ignored.
        ArgumentNullException.ThrowIfNull(e);
        if (e is EntitiesDeclared declared)
        {
            Declare(declared);
            return;
        }
        if (e.EntitySlot is not { } slot || slot < 0 || slot >= Slots)
            return;
        // These commands restart or reposition a slot, so every set membership is dropped and only
        // later calls reclassify it.
        if (e is EntityActionsRun or EntityActscriptStarted or EntityInlineActscriptStarted or EntityWalkStarted
            or EntityMovedNextToPlayer or EntityPositionSet or EntityCreated or EntityHidden)
        {
            _frozen.Remove(slot);
            _ambient.Remove(slot);
            _walkOwned.Remove(slot);
            _movers.Remove(slot);
        }
        var entity = _world[slot];
        switch (e)
        {
            case EntityActionsRun run:
                _world.StartActions(slot, run.Actions);
                return;
            case EntityActscriptStarted started:
            {
                // Resolves against the scene's library after PlayScene, otherwise against the
                // map's library.
                var library = _events ?? Library;
                ActLabel label;
                try
                {
                    label = library.Entry(started.Actscript);
                }
                catch (KeyNotFoundException)
                {
                    throw new NotSupportedException($"setActscript starts actscript {started.Actscript.Id} on slot {slot}, which the scene's decoded library does not hold: the presentation cannot run it");
                }
                var pc = new ActPointer(library.Program, library.Program.Position(label));
                // Marks physics as known only when Determines finds the setup produces the same
                // physics from any prior state; a known flag is never cleared here.
                if (!_physicsKnown[slot] && Determines(slot, pc))
                    _physicsKnown[slot] = true;
                _world.Start(slot, pc.Program, pc.Line);
                return;
            }
            case EntityInlineActscriptStarted inline:
            {
                // Uses the scene's resolver once a scene is playing, even if that resolver is
                // null, and the setup's resolver before then.
                var resolve = _events is not null ? _inline : _setup.InlineActscript;
                if (resolve?.Invoke(inline.Actscript) is not { } pc)
                    throw new NotSupportedException($"customActscript on slot {slot} ({inline.Actscript.Count} bytes) is not among the scene's decoded inline actscripts: the presentation cannot run it");
                if (!_physicsKnown[slot] && Determines(slot, pc))
                    _physicsKnown[slot] = true;
                _world.Start(slot, pc.Program, pc.Line);
                return;
            }
            case EntityWalkStarted walk:
                RequirePhysics(slot, "setDest");
                // Cell to coordinates at setDest's speed: cell (2,7) heads for (768,2688).
                ActscriptWorld.StartScriptWalk(entity, walk.X * Cell, walk.Y * Cell, SetDestSpeed);
                return;
            case EntityMovedNextToPlayer next:
                if (next.X is not { } x || next.Y is not { } y)
                    throw new NotSupportedException($"moveNextToPlayer on slot {slot} carries no cell: the world that ran it resolves none");
                RequirePhysics(slot, "moveNextToPlayer");
                ActscriptWorld.StartScriptWalk(entity, x * Cell, y * Cell, NextToPlayerSpeed);
                return;
            case EntityPositionSet position:
                // A slot coming back from empty takes its declared physics first, if none are
                // known yet.
                if (!entity.Present)
                    Reappear(slot);
                Stand(entity, position.X * Cell, position.Y * Cell);
                entity.Facing = position.Facing;
                return;
            case EntityCreated created:
                // A created entity always starts on layer 0 with the default flags and zero
                // physics, then runs eas_Init, which marks its physics as known.
                Stand(entity, created.X * Cell, created.Y * Cell);
                entity.Facing = created.Facing;
                entity.MapSprite = created.Sprite;
                entity.Layer = 0;
                entity.FlagsB = DeclaredFlagsB;
                entity.LoadedFlagsB = DeclaredFlagsB;
                entity.Motion.Flags = DeclaredFlagsA;
                entity.SpeedX = 0;
                entity.SpeedY = 0;
                entity.Motion.AccelX = 0;
                entity.Motion.AccelY = 0;
                entity.EntityNumber = slot;
                entity.AnimationCounter = slot + 1;
                StartInit(slot);
                return;
            case EntityHidden:
                // Only position and destination move off the map; the script, speeds and travel
                // are kept.
                entity.Motion.X = OffMap;
                entity.Motion.Y = OffMap;
                entity.Motion.DestX = OffMap;
                entity.Motion.DestY = OffMap;
                return;
            case EntityFacingSet facing:
                entity.Facing = facing.Facing;
                return;
            case EntityTurnedTowards turned:
                if (turned.Facing is { } towards)
                    entity.Facing = towards & 3;
                return;
            case EntityLayerSet layer:
                entity.Layer = layer.Layer;
                return;
            case EntitySpriteSet sprite:
                // Sprites below AllyCount go through the ally mapping when one is given, and the
                // result is cut to a byte, so 0x123 stores 0x23.
                entity.MapSprite = (sprite.Sprite < AllyCount && _setup.AllyMapSprite is { } ally
                    ? ally(sprite.Sprite)
                    : sprite.Sprite) & 0xFF;
                return;
            case EntityAnimationStarted:
                // 1 restarts the counter and 0xFF stops it; SpriteDrawn leaves 0xFF untouched.
                entity.AnimationCounter = 1;
                return;
            case EntityAnimationStopped:
                entity.AnimationCounter = 0xFF;
                return;
            case EntityShivered:
                // Clears and sets bit 8, the Resize bit as LookByte places it.
                entity.FlagsB &= ~8;
                return;
            case EntitySized:
                entity.FlagsB |= 8;
                return;
        }
    }

    private void Declare(EntitiesDeclared declared)
    {
        foreach (var entity in declared.Entities)
        {
            if (entity.Slot < 0 || entity.Slot >= Slots)
                continue;
            // An absent row empties the slot but leaves its membership in the sets other than
            // movers untouched.
            var e = _world[entity.Slot];
            var row = entity.Row;
            _movers.Remove(entity.Slot);
            if (!row.Present)
            {
                Empty(e);
                continue;
            }
            // Captured before re-standing, since the declared setup below is rerun only when no
            // physics were known for a present slot.
            var known = _physicsKnown[entity.Slot] && e.Present;
            Stand(e, row.X * Cell, row.Y * Cell);
            e.Facing = row.Facing;
            e.Layer = row.Layer;
            e.MapSprite = row.Sprite;
            e.FlagsB = LookByte(row.Look);
            e.LoadedFlagsB = e.FlagsB;
            e.Motion.Flags = (e.Motion.Flags & PhysicsFlags) | CollisionByte(row.Collision);
            e.Script = null;
            // A row running init starts from zero physics and collision-only flags, at its own
            // start without any setup run, or at eas_Init.
            if (entity.RunsInit)
            {
                e.SpeedX = 0;
                e.SpeedY = 0;
                e.Motion.AccelX = 0;
                e.Motion.AccelY = 0;
                e.Motion.Flags = CollisionByte(row.Collision);
                if (entity.Start is { } start)
                    StartAt(entity.Slot, start);
                else
                    StartInit(entity.Slot);
                _physicsKnown[entity.Slot] = true;
            }
            else if (entity.Start is { } setup)
                SetUpFrom(entity.Slot, setup);
            else if (!known && _declared.TryGetValue(entity.Slot, out var given))
                SetUpFrom(entity.Slot, given.Setup);
        }
    }

    /// <summary>
    /// Steps the table one interrupt and checks the pending wait: a wait held
    /// by a still loop stands off or is refused, and a table that comes back
    /// to the same state with no random draw in between waits forever.
    /// </summary>
    public void Tick()
    {
        // Steps every slot, then refuses any present slot that started moving without known
        // physics. With a pending, unfinished gate it updates the mover-hold count, stands off or
        // refuses a gate held by a still slot, restarts the cycle search after a random draw, or
        // advances the search.
        _world.Tick();
        for (var slot = 0; slot < Slots; slot++)
            if (!_physicsKnown[slot] && _world[slot].Present && _world[slot].Motion.IsMoving)
                throw new NotSupportedException($"entity slot {slot} starts moving, and no declaration, creation or script command gave it its speeds and acceleration: the "
                    + $"presentation cannot draw the ROM's move ({Describe(slot)})");
        if (_gate is not { } gate || IsDone(gate))
            return;
        // The count grows while the same mover holds the move and restarts at 1 for a new one:
        // three ticks behind slot 7 give (7,3), and then slot 9 gives (9,1).
        if (HeldByMover(gate.Slot) is { } mover)
            MoverHold = (mover, (MoverHold is { } hold && hold.Item1 == mover ? hold.Item2 : 0) + 1);
        if (HeldByFrozen(gate.Slot) is { } frozen)
            StandOffOrRefuse(gate, frozen, "runs a loop (a follower, walker, patrol or declared loop) the table holds still (task S-9-3)");
        else if (_random.Draws != _savedDraws)
            Save();
        else
        {
            // Cycle search: after Save the window is 1; tick 1 compares with the start and moves
            // the saved point to itself; ticks 2 and 3 compare with tick 1, then the window
            // doubles to 4. A cycle of length L is found once the window reaches L.
            var now = Take();
            _lambda++;
            if (_saved is not null && _saved.SameAs(now))
            {
                // A repeat caused by an ambient loop blocking the move becomes a stand-off, or a
                // refusal if stand-offs are not released; any other repeat is an endless wait.
                if (HeldByAmbient(gate.Slot) is { } ambient)
                {
                    StandOffOrRefuse(gate, ambient, "runs a loop of its own (a follower's esc03, a declared loop) from the cell the walk left it on, which need not be the ROM's");
                    return;
                }
                throw new NotSupportedException($"{gate.What} waits for entity slot {gate.Slot} to {(gate.Idle ? "reach eas_Idle" : "stop moving")}, and the whole entity table comes back to "
                    + $"the same state every {_lambda} interrupts with no random draw in between: the ROM would wait forever ({Describe(gate.Slot)})");
            }
            if (_lambda == _power)
            {
                _saved = now;
                _power *= 2;
                _lambda = 0;
            }
        }
    }

    // The wait a waiting entity command puts the call in, or null.
    public static ActorGate? GateOf(ScriptEvent e)
    {
        // Returns null for commands outside the table or not waited on. The description reads like
        // "setDest (csc29) (command 12)", or uses "?" when there is no ordinal.
        ArgumentNullException.ThrowIfNull(e);
        if (e.EntitySlot is not { } slot || slot < 0 || slot >= Slots)
            return null;
        var what = Command(e) + " (command " + (e.CommandOrdinal?.ToString(CultureInfo.InvariantCulture) ?? "?") + ")";
        return e switch
        {
            EntityActionsRun { Waited: true } => new ActorGate(slot, true, null, what),
            EntityActscriptStarted { Waited: true } => new ActorGate(slot, true, null, what),
            EntityInlineActscriptStarted { Waited: true } => new ActorGate(slot, true, null, what),
            EntityIdleWaited => new ActorGate(slot, true, null, what),
            EntityWalkStarted { Waited: true } => new ActorGate(slot, false, null, what),
            EntityMovedNextToPlayer next => new ActorGate(slot, false, next.Facing, what),
            _ => null,
        };
    }

    /// <summary>
    /// Falls back to the event's type name for any command without a listed name.
    /// </summary>
    private static string Command(ScriptEvent e) => e switch
    {
        EntityActionsRun => "entityActionsWait (csc2D)",
        EntityActscriptStarted => "setActscriptWait (csc15)",
        EntityInlineActscriptStarted => "customActscriptWait (csc14)",
        EntityIdleWaited => "waitIdle (csc16)",
        EntityWalkStarted => "setDest (csc29)",
        EntityMovedNextToPlayer => "moveNextToPlayer (csc28)",
        _ => e.GetType().Name,
    };

    public bool IsDone(ActorGate gate)
    {
        // A gate released by a stand-off counts as done, and so does one whose slot has left the
        // table.
        if (_released == gate)
            return true;
        var e = _world[gate.Slot];
        if (!e.Present)
            return true;
        return gate.Idle ? IsIdle(gate.Slot) : !e.Motion.IsMoving;
    }

    /// <summary>
    /// A slot with no script is never idle.
    /// </summary>
    public bool IsIdle(int slot) => _world[slot].Script is { } pc && IsIdleLine(pc);

    public void BeginWait(ActorGate gate)
    {
        // Resets the stand-off and mover-hold reports and takes the first snapshot; a stand-off
        // release is cleared only by EndWait.
        _gate = gate;
        StandOff = null;
        MoverHold = null;
        Save();
    }

    public void EndWait()
    {
        _released = null;
        StandOff = null;
        // The facing moveNextToPlayer carries is applied only if the slot is still on the table.
        if (_gate is { FacingWhenDone: { } facing } gate && _world[gate.Slot].Present)
            _world[gate.Slot].Facing = facing;
        _gate = null;
        _saved = null;
    }

    // The last wait released as a stand-off: the waited slot and its blocker.
    public (int, int)? StandOff { get; private set; }

    /// <summary>
    /// Counts every release over the table's life; neither BeginWait nor EndWait resets it.
    /// </summary>
    public int StandOffs { get; private set; }

    // The moving slot holding the wait's move, and for how many interrupts.
    public (int, int)? MoverHold { get; private set; }

    /// <summary>
    /// Each of these returns the first holder, in HoldersOfMove's order, that belongs to the given
    /// set, or null.
    /// </summary>
    private int? HeldByMover(int slot)
    {
        foreach (var holder in _world.HoldersOfMove(slot))
            if (_movers.Contains(holder))
                return holder;
        return null;
    }

    private int? HeldByFrozen(int slot)
    {
        foreach (var holder in _world.HoldersOfMove(slot))
            if (_frozen.Contains(holder))
                return holder;
        return null;
    }

    private int? HeldByAmbient(int slot)
    {
        foreach (var holder in _world.HoldersOfMove(slot))
            if (_ambient.Contains(holder))
                return holder;
        return null;
    }

    private void StandOffOrRefuse(ActorGate gate, int blocker, string why)
    {
        // Without ReleaseStandOffs the wait is refused. With it, the pair is recorded and the gate
        // released, so IsDone reports it finished on the next check.
        if (!_setup.ReleaseStandOffs)
            throw new NotSupportedException($"{gate.What} waits for entity slot {gate.Slot}, whose move is held by slot {blocker}'s destination, and slot {blocker} {why}: the presentation "
                + $"cannot show the ROM's wait ({Describe(gate.Slot)})");
        StandOff = (gate.Slot, blocker);
        StandOffs++;
        _released = gate;
    }

    private void Save()
    {
        // Restarts the cycle search from the current table with a window of 1.
        _saved = Take();
        _savedDraws = _random.Draws;
        _power = 1;
        _lambda = 0;
    }

    // Advances a slot's animation counter as a sprite draw does.
    public void SpriteDrawn(int slot)
    {
        // A held counter (0xFF) stays. Otherwise it rises by 1, or by 3 with bit 0x10 set, and
        // falls back to 0 once it passes 30 as a signed byte. For example, 29 with bit 0x10 gives
        // 32 and becomes 0, and the 41 that Place gives slot 40 becomes 42 and then 0.
        var e = _world[slot];
        var counter = e.AnimationCounter;
        if (counter == 0xFF)
            return;
        counter++;
        if ((e.FlagsB & 0x10) != 0)
            counter += 2;
        if ((sbyte)counter > 30)
            counter = 0;
        e.AnimationCounter = counter & 0xFF;
    }

    public void HoldAnimation(int slot, bool held)
    {
        // Held sets 0xFF, and released restarts from 0.
        if (_world[slot].Present)
            _world[slot].AnimationCounter = held ? 0xFF : 0;
    }

    /// <summary>
    /// Checks the table against the state's cells at a call's end. Returns the
    /// slots left out of the check with the reason; a slot that should match
    /// and does not is refused.
    /// </summary>
    public IReadOnlyList<(int, string)> RequireCells(
        FieldState end,
        IReadOnlyList<FieldEntity>? before = null,
        IReadOnlyCollection<int>? pendingStarts = null)
    {
        // A slot is checked unless both sides are empty. Skip reasons are tried in order: a
        // walker, patrol or follower, then a slot still moving or running a script, then a
        // walk-owned step, then a pending start. Otherwise a presence mismatch or a destination
        // other than the state's cell times Cell counts as a difference, and any difference
        // throws.
        ArgumentNullException.ThrowIfNull(end);
        var skipped = new List<(int, string)>();
        var differences = new List<string>();
        for (var slot = 0; slot < Slots && slot < end.Entities.Length; slot++)
        {
            var row = end.Entities[slot];
            var e = _world[slot];
            if (!row.Present && !e.Present && (before is null || slot >= before.Count || !before[slot].Present))
                continue;
            if (Ambient(row)
                || (before is not null && slot < before.Count && Ambient(before[slot]))
                || end.Roles.Followers.Contains(slot))
                skipped.Add((slot, "a walker, patrol or follower (its own loop on the table; the rules take a walker's or a patrol's row from it at the next call)"));
            else if (e.Present && (e.Motion.IsMoving || (e.Script is not null && !IsIdle(slot))))
                skipped.Add((slot, "still running its actscript on the table"));
            else if (_walkOwned.Contains(slot))
                skipped.Add((slot, "the walk's own step, which no event of the call moved"));
            else if (pendingStarts is not null && pendingStarts.Contains(slot))
                skipped.Add((slot, "a start the rules hold pending (D4)"));
            else if (e.Present != row.Present)
                differences.Add($"slot {slot} is {(e.Present ? "on" : "off")} the presentation's table and {(row.Present ? "on" : "off")} the map in the state");
            else if (row.Present && (e.Motion.DestX != row.X * Cell || e.Motion.DestY != row.Y * Cell))
                differences.Add($"slot {slot}'s presentation ends at ({e.Motion.DestX},{e.Motion.DestY}), the state's cell ({row.X},{row.Y}) is ({row.X * Cell},{row.Y * Cell})");
        }
        if (differences.Count > 0)
            throw new NotSupportedException($"at the call's end the presentation's entity table and the rules' cells differ: {string.Join("; ", differences)} (FieldScriptWorld resolves at speed 32, D4); "
                + $"left out: {Skipped(skipped)}");
        return skipped;
    }

    public static string Skipped(IReadOnlyList<(int, string)> skipped)
    {
        ArgumentNullException.ThrowIfNull(skipped);
        // Formats an empty list as "none".
        return skipped.Count == 0 ? "none" : string.Join("; ", skipped.Select(s => $"slot {s.Item1} ({s.Item2})"));
    }

    private static bool Ambient(FieldEntity row) =>
        row.Present
        && row.Script.Kind is EntityActscriptKind.Walker or EntityActscriptKind.Follower or EntityActscriptKind.Patrol;

    /// <summary>
    /// The actscript starts the map's setup declares for the state's entities:
    /// the current setup's, or another of the map's setups whose sprites fit
    /// the state better, the followers' scripts, and the player's start for
    /// the way the script was entered.
    /// </summary>
    public static IReadOnlyDictionary<int, ActorStart> DeclaredStarts(
        GameState game,
        FieldMapData maps,
        Func<uint, ActPointer?> actscriptAt,
        ActscriptLibrary entityLibrary,
        FollowerScripts? followers,
        ScriptEntry? entry = null)
    {
        // For a setup, runs the map's entity initialization on a clone of the game state and
        // collects each slot's start and sprite identity. If the current setup's sprites do not
        // fit the present rows, the map's other setups are tried instead. Starts are then limited
        // to matching slots, follower starts are added where free, and slot 0 takes a start chosen
        // by its script kind and the entry.
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(maps);
        ArgumentNullException.ThrowIfNull(actscriptAt);
        ArgumentNullException.ThrowIfNull(entityLibrary);
        FieldEntity[] rows = game.Field?.Entities ?? [];
        var current = MapEntities.CurrentMapSetup(maps.Setups, game);

        (Dictionary<int, ActorStart> Starts, Dictionary<int, int> Sprites, GameState State) LoadSetup(MapSetup setup)
        {
            var declared = new Dictionary<int, ActorStart>();
            var allies = new Dictionary<int, int>();
            // The clone keeps initialization from touching the caller's game state; an empty field
            // state is supplied when the clone has none.
            var copy = GameStateCopy.Clone(game);
            copy.Field ??= new FieldState();
            var player = copy.Field.Entities[0];
            MapEntities.InitializeMapEntities(copy, setup, maps.Globals, maps.Sprites, player.X, player.Y, player.Facing, (slot, entity) =>
            {
                if (entity.Mapsprite < AllyCount)
                    allies[slot] = entity.Mapsprite;
                switch (entity.Behavior)
                {
                    case RunsActscript runs:
                        if (actscriptAt(maps.SharedActscriptAddress(runs.Actscript)) is { } start)
                            declared[slot] = new ActorStart(start, false);
                        break;
                    case RandomWalk walk:
                        declared[slot] = new ActorStart(new ActPointer(entityLibrary.CompileWalking(walk.OriginX, walk.OriginY, walk.Range), 0), false);
                        break;
                    case WalksPath path:
                        declared[slot] = new ActorStart(new ActPointer(entityLibrary.CompiledWalkPath(path.Path), 0), false);
                        break;
                }
            }, null);
            var sprites = declared.Keys.ToDictionary(
                slot => slot,
                slot => allies.TryGetValue(slot, out var ally) ? AllyMark | ally : copy.Field.Entities[slot].Sprite);
            return (declared, sprites, copy);
        }

        // A slot absent from the rows matches any identity. An ally identity matches when the
        // roles place that ally on the slot, so 65541 on slot 4 matches when Allies[5] is 4; any
        // other identity must equal the row's sprite.
        bool Matches(int slot, int identity) =>
            !(slot < rows.Length && rows[slot].Present)
            || ((identity & AllyMark) != 0
                ? game.Field!.Roles.Allies[identity & ~AllyMark] == slot
                : rows[slot].Sprite == identity);

        bool Fits(Dictionary<int, int> sprites) => sprites.All(p => Matches(p.Key, p.Value));

        ActPointer At(ActLabel label) => new(entityLibrary.Program, entityLibrary.Program.Position(label));

        ActorStart? Controlled(bool idle) =>
            entityLibrary.ControlledCharacter is { } label ? new ActorStart(At(label), idle) : null;

        var chosen = LoadSetup(current);
        // The fallback looks only in the group for the saved map, over its default and variant
        // setups other than the current one.
        if (!Fits(chosen.Sprites) && maps.Setups.Maps.FirstOrDefault(g => g.Map == game.Saved.Map) is { } group)
        {
            var best = new[] { group.Default }
                .Concat(group.Variants.Select(v => v.Setup))
                .Where(s => !ReferenceEquals(s, current))
                .Distinct()
                .Select(LoadSetup)
                .Where(d => Fits(d.Sprites))
                .GroupBy(d => d.Sprites.Keys.Count(slot => slot < rows.Length && rows[slot].Present))
                .OrderByDescending(g => g.Key)
                .FirstOrDefault()
                ?.ToList();
            // The current setup is replaced only if every setup in the winning group declares the
            // same starts; otherwise the choice stays ambiguous and the current one is kept.
            if (best is { Count: >= 1 } && best.All(d => SameStarts(d.Starts, best[0].Starts)))
                chosen = best[0];
        }

        var starts = chosen.Starts
            .Where(p => Matches(p.Key, chosen.Sprites[p.Key]))
            .ToDictionary(p => p.Key, p => p.Value);
        var state = chosen.State;
        if (followers is not null)
        {
            // The follower address table used depends on game flag 65 together with the saved map
            // being an overworld map.
            var overworld = GameFlags.Check(state.Saved, 65) && maps.Globals.IsOverworldMap(state.Saved.Map);
            var slots = state.Field!.Roles.Followers;
            for (var index = 0; index < slots.Length; index++)
            {
                var slot = slots[index];
                // Slot 0 and slots outside the table are skipped, as are indexes the follower
                // table has no address for.
                if (slot <= 0 || slot >= Slots)
                    continue;
                uint address;
                try
                {
                    address = followers.Address(overworld, index);
                }
                catch (ArgumentOutOfRangeException)
                {
                    continue;
                }
                if (actscriptAt(address) is { } start)
                    starts.TryAdd(slot, new ActorStart(start, false));
            }
        }

        var lead = game.Field?.Entities[0];
        if (lead is not null && lead.Present)
        {
            // PlayerControl always takes the controlled start marked idle. An Init script takes it
            // not idle for interactions and zone events, or eas_Idle on map load. Any other kind
            // takes it idle for interactions, eas_Init for zone events and eas_Idle on map load.
            // Null leaves whatever the setup gave slot 0.
            ActorStart? playerStart = lead.Script.Kind switch
            {
                EntityActscriptKind.PlayerControl => Controlled(true),
                EntityActscriptKind.Init => entry is ScriptEntry.Interaction or ScriptEntry.ZoneEvent
                    ? Controlled(false)
                    : entry == ScriptEntry.MapLoad
                        ? (ActorStart?)new ActorStart(At(entityLibrary.Idle), false)
                        : null,
                _ => entry switch
                {
                    ScriptEntry.Interaction => Controlled(true),
                    ScriptEntry.ZoneEvent => entityLibrary.Init is { } init
                        ? (ActorStart?)new ActorStart(At(init), false)
                        : null,
                    ScriptEntry.MapLoad => new ActorStart(At(entityLibrary.Idle), false),
                    _ => null,
                },
            };
            if (playerStart is { } given)
                starts[0] = given;
        }
        return starts;
    }

    // The declared starts of the walkers a map load declares.
    public static IReadOnlyDictionary<int, ActorStart> DeclaredWalkers(
        GameState game,
        FieldMapData maps,
        ActscriptLibrary entityLibrary,
        MapEntitiesDeclared entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var walkers = entry.Rows
            .Where(r => r.Row.Present && r.Row.Script.Kind == EntityActscriptKind.Walker)
            .Select(r => r.Slot)
            .ToHashSet();
        // With no walker rows, nothing is resolved.
        if (walkers.Count == 0)
            return new Dictionary<int, ActorStart>();
        // The resolver returns null, so only compiled random walks and paths survive, then kept
        // for walker slots.
        return DeclaredStarts(game, maps, _ => null, entityLibrary, null)
            .Where(p => walkers.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
    }

    /// <summary>
    /// Equal when both hold the same slots and every start matches by program reference, line and
    /// idle flag.
    /// </summary>
    private static bool SameStarts(Dictionary<int, ActorStart> first, Dictionary<int, ActorStart> second) =>
        first.Count == second.Count
        && first.All(p => second.TryGetValue(p.Key, out var other)
            && ReferenceEquals(other.Setup.Program, p.Value.Setup.Program)
            && other.Setup.Line == p.Value.Setup.Line
            && other.Idle == p.Value.Idle);

    // Runs a start's leading setup on the scratch world and takes the speeds,
    // acceleration and physics flags it leaves; a start that idles at once
    // leaves the slot on its idle line.
    private void SetUpFrom(int slot, ActPointer start)
    {
        // The scratch slot copies the live slot's position, facing, layer, sprite, look and
        // animation, starts from zero physics and DeclaredFlagsA, and runs only the leading setup.
        // Speeds, acceleration and the low five flag bits are copied back; a stopped animation is
        // carried over, and the live slot keeps a script only if the setup ended on an idle line.
        var e = _world[slot];
        var scratch = _scratch[slot];
        Stand(scratch, e.Motion.X, e.Motion.Y);
        scratch.Facing = e.Facing;
        scratch.Layer = e.Layer;
        scratch.MapSprite = e.MapSprite;
        scratch.FlagsB = e.FlagsB;
        scratch.EntityNumber = slot;
        scratch.AnimationCounter = e.AnimationCounter;
        scratch.SpeedX = 0;
        scratch.SpeedY = 0;
        scratch.Motion.AccelX = 0;
        scratch.Motion.AccelY = 0;
        scratch.Motion.Flags = DeclaredFlagsA;
        scratch.WaitTimer = slot;
        scratch.Script = start;
        _scratch.RunLeadingSetup(slot);
        e.SpeedX = scratch.SpeedX;
        e.SpeedY = scratch.SpeedY;
        e.Motion.AccelX = scratch.Motion.AccelX;
        e.Motion.AccelY = scratch.Motion.AccelY;
        e.Motion.Flags = (e.Motion.Flags & ~PhysicsFlags) | (scratch.Motion.Flags & PhysicsFlags);
        if (scratch.AnimationCounter == 0xFF)
            e.AnimationCounter = 0xFF;
        e.Script = null;
        if (scratch.Script is { } pc && IsIdleLine(pc))
        {
            e.Script = pc;
            e.WaitTimer = 1;
        }
        // Emptying the scratch slot keeps it from carrying a script into the next probe or setup.
        Empty(scratch);
        _physicsKnown[slot] = true;
    }

    // Whether a start's leading setup sets the physics whatever the slot held before.
    private bool Determines(int slot, ActPointer start)
    {
        // Runs the setup from opposite extremes, all zero and all 0xFF with flags 0x0F; identical
        // results mean the setup overwrote every value it is compared on.
        var low = Probe(slot, start, 0, 0);
        var high = Probe(slot, start, 0xFF, 0x0F);
        return low == high;
    }

    /// <summary>
    /// True when the pointer is the eas_Init line of any listed library.
    /// </summary>
    private bool IsInitLine(ActPointer pc)
    {
        foreach (var library in _libraries)
            if (ReferenceEquals(pc.Program, library.Program)
                && library.Init is { } init
                && pc.Line == library.Program.Position(init))
                return true;
        return false;
    }

    /// <summary>
    /// True when the pointer is the eas_Idle line of any listed library.
    /// </summary>
    private bool IsIdleLine(ActPointer pc)
    {
        foreach (var library in _libraries)
            if (ReferenceEquals(pc.Program, library.Program) && pc.Line == library.Program.Position(library.Idle))
                return true;
        return false;
    }

    /// <summary>
    /// Does nothing when physics are already known or the slot has no declared start.
    /// </summary>
    private void Reappear(int slot)
    {
        if (_physicsKnown[slot])
            return;
        if (_declared.TryGetValue(slot, out var start))
            SetUpFrom(slot, start);
    }

    private void StartInit(int slot)
    {
        // Uses the map library's eas_Init, not the entity library's, and throws when it is
        // missing.
        if (Library.Init is not { } init)
            throw new NotSupportedException($"slot {slot} runs eas_Init, and the scene's decoded actscript library does not hold it");
        _world.Start(slot, init);
        _physicsKnown[slot] = true;
    }

    private void StartAt(int slot, ActPointer start) => _world.Start(slot, start.Program, start.Line);

    private void RequirePhysics(int slot, string what)
    {
        // An absent slot, or one with known physics, passes silently.
        if (!_world[slot].Present || _physicsKnown[slot])
            return;
        throw new NotSupportedException($"{what} moves entity slot {slot}, whose speeds and acceleration no declaration, creation or script command gave it (FieldActors.DeclaredStarts names no actscript for it)");
    }

    /// <summary>
    /// Puts the entity at rest on a point: destination equals position, with no travel or velocity.
    /// </summary>
    private static void Stand(ActEntity e, int x, int y)
    {
        var motion = e.Motion;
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
    /// Moves the entity off the map and drops its script; speeds, acceleration and flags are kept.
    /// </summary>
    private static void Empty(ActEntity e)
    {
        var motion = e.Motion;
        motion.X = OffMap;
        motion.Y = OffMap;
        motion.DestX = OffMap;
        motion.DestY = OffMap;
        motion.TravelX = 0;
        motion.TravelY = 0;
        motion.VelocityX = 0;
        motion.VelocityY = 0;
        e.Script = null;
    }

    private string Describe(int slot)
    {
        var e = _world[slot];
        var script = e.Script is { } pc
            ? $"line {pc.Line}: {pc.Program.Lines[pc.Line].Command}"
            : "no actscript";
        return $"slot {slot} at ({e.Motion.X},{e.Motion.Y}) heading for ({e.Motion.DestX},{e.Motion.DestY}), velocity ({e.Motion.VelocityX},{e.Motion.VelocityY}), "
            + $"speeds ({e.SpeedX},{e.SpeedY}), flags A ${e.Motion.Flags:X2}, {script}";
    }

    /// <summary>
    /// Packs the three collision flags into bits 0x20, 0x40 and 0x80; AmbientRow decodes the same
    /// bits.
    /// </summary>
    public static int CollisionByte(EntityCollision collision)
    {
        ArgumentNullException.ThrowIfNull(collision);
        return (collision.EntityCollidable ? 0x20 : 0)
            | (collision.MapCollidable ? 0x40 : 0)
            | (collision.Obstructable ? 0x80 : 0);
    }

    /// <summary>
    /// The orientation value is ORed in unmasked below the flag bits 4 through 0x80.
    /// </summary>
    public static int LookByte(EntityLook look)
    {
        ArgumentNullException.ThrowIfNull(look);
        return look.Orientation
            | (look.Ghost ? 4 : 0)
            | (look.Resize ? 8 : 0)
            | (look.DoubleAnimationSpeed ? 0x10 : 0)
            | (look.Immersed ? 0x20 : 0)
            | (look.AutoFacing ? 0x40 : 0)
            | (look.Blinking ? 0x80 : 0);
    }

    private Snapshot Take()
    {
        // Packs 20 ints per slot (980 in all) plus each slot's script and the world's sprite size.
        // The animation counter is reduced to held or not, so a counter that runs on by itself
        // does not break a cycle comparison.
        const int Words = 20;
        var words = new int[Slots * Words];
        var scripts = new ActPointer?[Slots];
        for (var slot = 0; slot < Slots; slot++)
        {
            var e = _world[slot];
            var motion = e.Motion;
            var at = slot * Words;
            words[at] = motion.X;
            words[at + 1] = motion.Y;
            words[at + 2] = motion.DestX;
            words[at + 3] = motion.DestY;
            words[at + 4] = motion.TravelX;
            words[at + 5] = motion.TravelY;
            words[at + 6] = motion.VelocityX;
            words[at + 7] = motion.VelocityY;
            words[at + 8] = motion.AccelX;
            words[at + 9] = motion.AccelY;
            words[at + 10] = motion.Flags;
            words[at + 11] = e.SpeedX;
            words[at + 12] = e.SpeedY;
            words[at + 13] = e.FlagsB;
            words[at + 14] = e.Facing;
            words[at + 15] = e.Layer;
            words[at + 16] = e.EntityNumber;
            words[at + 17] = e.MapSprite;
            words[at + 18] = e.WaitTimer;
            words[at + 19] = e.AnimationCounter == 0xFF ? 1 : 0;
            scripts[slot] = e.Script;
        }
        return new Snapshot(words, scripts, _world.SpriteSize);
    }

    // A start's leading setup run from the given speeds and flags: the physics it leaves.
    private (int, int, int, int, int) Probe(int slot, ActPointer start, int bytes, int flags)
    {
        var scratch = _scratch[slot];
        Stand(scratch, 0, 0);
        scratch.SpeedX = bytes;
        scratch.SpeedY = bytes;
        scratch.Motion.AccelX = bytes;
        scratch.Motion.AccelY = bytes;
        scratch.Motion.Flags = flags;
        scratch.Script = start;
        _scratch.RunLeadingSetup(slot);
        var result = (scratch.SpeedX, scratch.SpeedY, scratch.Motion.AccelX, scratch.Motion.AccelY, scratch.Motion.Flags & 0x0F);
        Empty(scratch);
        return result;
    }

    /// <summary>
    /// Makes any random draw in a leading setup throw, so setups never consume the live stream.
    /// </summary>
    private sealed class NoDraws : IActscriptRandom
    {
        public int Next(int count) => throw new InvalidOperationException("an actscript's leading setup draws no random number");
    }

    private sealed record Snapshot(int[] Words, ActPointer?[] Scripts, int SpriteSize)
    {
        public bool SameAs(Snapshot other)
        {
            // Equal only with the same sprite size, identical words, and per slot either no script
            // on both sides or the same program reference and line.
            if (SpriteSize != other.SpriteSize || !Words.AsSpan().SequenceEqual(other.Words))
                return false;
            for (var slot = 0; slot < Scripts.Length; slot++)
            {
                var mine = Scripts[slot];
                var theirs = other.Scripts[slot];
                if (mine.HasValue != theirs.HasValue)
                    return false;
                if (mine is { } a && theirs is { } b
                    && (!ReferenceEquals(a.Program, b.Program) || a.Line != b.Line))
                    return false;
            }
            return true;
        }
    }
}
