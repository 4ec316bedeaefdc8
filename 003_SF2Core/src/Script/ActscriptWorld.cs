/*
 * Simulates the overworld's actscript interpreter over 49 entity slots, each an ActEntity whose
 * Script pointer (program plus line) says where it is. A Start overload or
 * StartActions/StartWalkPath loads a program into a slot. Each Tick steps every present entity's
 * motion, updates its facing, sprite loads, layer and immersed bit, and then runs its script until
 * a command waits or returns. SpritesToLoad is shared by all entities in one frame and caps how
 * many sprite reloads happen. The environment supplies map cells, flags, randomness, sound and
 * fading. RunUntilIdle, RunUntilLanded and RunUntilSettled call Tick in bounded loops;
 * RunLeadingSetup runs one entity's setup commands outside any frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Core.Script;

/// <summary>
/// The overworld's entities and their actscripts. Each interrupt the engine moves the entities toward
/// their destinations and then runs every entity's actscript until it waits or ends.
/// </summary>
public sealed class ActscriptWorld
{
    /// <summary>
    /// Number of entity slots; every loop and the indexer use indices 0 to 48.
    /// </summary>
    public const int Slots = 49;
    /// <summary>
    /// Position units per map cell, 384: Cell divides a coordinate by 128 and then by 3, which is
    /// the same 384, so one cell step in a script is this many units.
    /// </summary>
    private const int MapTileSize = 0x180;

    /// <summary>
    /// Supplies map cells, game flags, the random source, the sound callback, battle and fading
    /// state, and the raised layer start.
    /// </summary>
    private readonly ActscriptEnvironment _env;

    public ActscriptWorld(ActscriptLibrary library, ActscriptEnvironment environment)
    {
        Library = library;
        _env = environment;
        // Every slot gets an entity up front, so the indexer, Tick and the destination scans never
        // meet a null.
        for (int s = 0; s < Slots; s++)
            _entities[s] = new ActEntity();
    }

    public ActscriptLibrary Library { get; }
    private readonly ActEntity[] _entities = new ActEntity[Slots];
    /// <summary>
    /// Returns the live entity object, so a caller's changes act on the world directly; a slot
    /// outside 0 to 48 throws.
    /// </summary>
    public ActEntity this[int slot] => _entities[slot];

    /// <summary>Map sprites from here on are never reloaded by a facing change.</summary>
    private const int SpecialSpritesStart = 0xF0;

    /// <summary>The map sprite loads one frame allows.</summary>
    private const int MaxSpritesToLoad = 7;

    /// <summary>The size the last SetSpriteSize command wrote.</summary>
    public int SpriteSize { get; set; }

    /// <summary>The map sprite loads of the current frame.</summary>
    public int SpritesToLoad { get; private set; }

    /// <summary>
    /// Commands one entity may run in a single Run call before it counts as never waiting.
    /// </summary>
    private const int CommandsPerFrameLimit = 100_000;
    /// <summary>
    /// Tick bound for each RunUntil loop before it gives up with an exception.
    /// </summary>
    private const int ResolveTickLimit = 200_000;
    /// <summary>
    /// 0x1E0 is 480 units, one and a quarter cells: a follower within this of its leader on both
    /// axes does not move.
    /// </summary>
    private const int FollowRange = 0x01E0;
    /// <summary>
    /// Follow offsets are shifted left by 4, so an offset of 0x18 becomes 0x180, one cell.
    /// </summary>
    private const int FollowOffsetShift = 4;

    /// <summary>
    /// True only while RunLeadingSetup runs; Run then filters commands instead of running a normal
    /// frame.
    /// </summary>
    private bool _leadingSetup;
    /// <summary>
    /// Set once a leading setup run executes a jump or branch; the next wait then ends the setup.
    /// </summary>
    private bool _leadingJumped;
    /// <summary>
    /// At most 64 commands run in a leading setup.
    /// </summary>
    private const int LeadingSetupLimit = 0x40;
    /// <summary>
    /// An entity whose X word equals this is skipped by HoldsDestination, so it blocks no one's
    /// destination.
    /// </summary>
    private const int EmptyPositionWord = 0x7000;

    /// <summary>
    /// Counts Tick calls; RunLeadingSetup does not advance it.
    /// </summary>
    public long Frame { get; private set; }

    /// <summary>
    /// The wait timer starts at the slot number, so if the first command is a wait it is already
    /// partly served: slot 5 on a wait of 8 frames returns on three runs (timer 5, 6, 7) and passes
    /// on the fourth.
    /// </summary>
    public void Start(int slot, ActscriptProgram program, int line)
    {
        ActEntity entity = _entities[slot];
        entity.WaitTimer = slot;
        entity.Script = new(program, line);
    }

    /// <summary>
    /// Starts a follower: the program is copied with every follow command aimed at
    /// <paramref name="leader"/> with the given offset.
    /// </summary>
    public void StartFollower(int slot, ActPointer start, int leader, int offsetX, int offsetY)
    {
        // Non-follow lines are reused as they are and each follow line keeps its labels, so label
        // positions resolve the same in the copy.
        var lines = new List<ActLine>(start.Program.Lines.Count);
        foreach (ActLine line in start.Program.Lines)
            lines.Add(line.Command is ActFollow
                ? new(line.Labels, new ActFollow(leader, offsetX, offsetY))
                : line);
        // The copy starts at the same line index the pointer held in the source program.
        Start(slot, new ActscriptProgram(lines), start.Line);
    }

    /// <summary>
    /// Starts at the library entry that the actscript reference names.
    /// </summary>
    public void Start(int slot, ActscriptRef actscript) =>
        Start(slot, Library.Program, Library.Program.Position(Library.Entry(actscript)));

    public void Start(int slot, ActLabel label) =>
        Start(slot, Library.Program, Library.Program.Position(label));

    /// <summary>Starts a compiled sequence of entity actions.</summary>
    public void StartActions(int slot, IReadOnlyList<EntityAction> actions)
    {
        ActEntity entity = _entities[slot];
        // Clears motion flag bits 0x20 and 0x40, the bits the entity-collidable and map-collidable
        // commands set, so the sequence starts with no destination blocking and no obstruction
        // test in random walks until its own commands set them again.
        entity.Motion.Flags &= unchecked((byte)~0x60);
        // A compiled sequence always starts at its first line.
        Start(slot, Library.CompileActionSequence(actions), 0);
    }

    /// <summary>Starts a compiled walk along a path.</summary>
    public void StartWalkPath(int slot, WalkPath path) =>
        _entities[slot].Script = new(Library.CompileWalkPath(path), 0);

    /// <summary>
    /// True only when the entity runs the library program itself, compared by reference, at the
    /// idle label's line; a compiled program at the same line number, or no script at all, is not
    /// idle.
    /// </summary>
    public bool IsIdle(int slot) =>
        _entities[slot].Script is { Program: var program, Line: var line } &&
        ReferenceEquals(program, Library.Program) && line == Library.Program.Position(Library.Idle);

    /// <summary>
    /// Whether <paramref name="start"/>'s flow reaches the library's idle wait along any path,
    /// following both directions of every branch.
    /// </summary>
    public bool ReachesIdle(ActPointer start) => ReachesIdle(Library, start);

    /// <summary><see cref="ReachesIdle(ActPointer)"/> against a given library.</summary>
    public static bool ReachesIdle(ActscriptLibrary library, ActPointer start)
    {
        ArgumentNullException.ThrowIfNull(library);
        // For any program other than the library the idle line is -1, which no line equals, so
        // only a jump to the library's idle label can count.
        int idle = ReferenceEquals(start.Program, library.Program)
            ? library.Program.Position(library.Idle)
            : -1;
        // Each (program, line) pair is expanded once, so branch loops end instead of cycling
        // forever.
        var visited = new HashSet<(ActscriptProgram, int)>();
        var stack = new Stack<(ActscriptProgram Program, int Line)>();
        stack.Push((start.Program, start.Line));
        while (stack.Count > 0)
        {
            var (program, line) = stack.Pop();
            if (!visited.Add((program, line)))
                continue;
            if (line == idle)
                return true;
            ActCommand command = program.Lines[line].Command;
            // A jump into the library counts only when it is aimed at the idle label.
            if (command is ActJumpToLibrary jump && jump.To == library.Idle)
                return true;
            // A branch's target is pushed, and its fall-through line too unless the command ends
            // flow, so both outcomes of a conditional branch are explored.
            if (command.Target is { } target)
                stack.Push((program, program.Position(target)));
            if (!command.EndsFlow)
                stack.Push((program, line + 1));
        }
        // Every reachable line was seen and none was the idle wait.
        return false;
    }

    /// <summary>
    /// Runs the interrupts until every named entity's loaded script has fallen back to the idle wait.
    /// A named entity with no loaded script has none to wait for: the ROM would never return.
    /// Returns the interrupts run.
    /// </summary>
    public int RunUntilIdle(IReadOnlyList<int> slots)
    {
        // Checked before any tick: an entity with no script is never idle, so the loop would
        // otherwise run to the tick limit.
        foreach (int slot in slots)
            if (_entities[slot].Script is null)
                throw new NotSupportedException(
                    $"the script waits for entity {slot} to be idle, but the entity runs no actscript: the ROM would wait forever");
        int ticks = 0;
        while (true)
        {
            // Idleness is tested before ticking, so entities already idle return 0 without running
            // a frame.
            bool allIdle = true;
            foreach (int slot in slots)
                if (!IsIdle(slot))
                {
                    allIdle = false;
                    break;
                }
            if (allIdle)
                return ticks;
            // The limit is tested after the idle test, so at most 200,000 ticks run before the
            // exception.
            if (ticks >= ResolveTickLimit)
                throw new NotSupportedException(
                    $"entities {string.Join(", ", slots.Where(s => !IsIdle(s)).Select(s => $"{s} ({Describe(s)})"))} are not idle after {ResolveTickLimit} interrupts: " +
                    "a looping actscript (esc06's random walk, a branch loop) has no end state");
            Tick();
            ticks++;
        }
    }

    /// <summary>
    /// Builds the text for errors: which program the entity runs and the command it stands on.
    /// </summary>
    private string Describe(int slot)
    {
        ActEntity entity = _entities[slot];
        if (entity.Script is not { } pc)
            return "no actscript";
        string which = ReferenceEquals(pc.Program, Library.Program) ? "game data" : "compiled";
        return $"{which} line {pc.Line}: {pc.Program.Lines[pc.Line].Command}";
    }

    /// <summary>
    /// Runs the interrupts until the entity has moved and then stands still on a wait command.
    /// Returns the interrupts run.
    /// </summary>
    public int RunUntilLanded(int slot)
    {
        // Landing needs movement first, so a wait the entity stands on before its move starts does
        // not count.
        bool moved = false;
        int ticks = 0;
        while (true)
        {
            ActEntity entity = _entities[slot];
            if (entity.Script is not { } pc)
                throw new InvalidOperationException($"entity slot {slot} has no actscript to run");
            if (entity.Motion.IsMoving)
                moved = true;
            // Lands on the first check where the entity has moved, has stopped and its current
            // line is a wait.
            if (moved && !entity.Motion.IsMoving && pc.Program.Lines[pc.Line].Command is ActWait)
                return ticks;
            if (ticks >= ResolveTickLimit)
                throw new NotSupportedException(
                    $"entity {slot}'s patrol does not land within {ResolveTickLimit} interrupts (a move that never finishes has no destination cell)");
            Tick();
            ticks++;
        }
    }

    /// <summary>
    /// Runs the interrupts until none of <paramref name="slots"/> is moving. Returns the interrupts
    /// run, the last one included.
    /// </summary>
    public int RunUntilSettled(IReadOnlyList<int> slots)
    {
        // Ticks before testing, so at least one tick always runs; settling after the first tick
        // returns 1.
        int ticks = 0;
        while (true)
        {
            Tick();
            bool any = false;
            foreach (int slot in slots)
                if (_entities[slot].Motion.IsMoving)
                {
                    any = true;
                    break;
                }
            if (!any)
                return ticks + 1;
            // The limit is tested only while some entity still moves.
            if (ticks >= ResolveTickLimit)
                throw new NotSupportedException(
                    $"entities {string.Join(", ", slots.Where(s => _entities[s].Motion.IsMoving).Select(s => $"{s} ({Describe(s)})"))} are still walking after {ResolveTickLimit} interrupts: " +
                    "a follower with no destination the map lets it reach has no end state");
            ticks++;
        }
    }

    /// <summary>
    /// Runs an entity's setup commands up to its leading wait: the run stops at the first command
    /// that sets nothing up, at a wait reached after a jump, or after a bounded number of commands.
    /// </summary>
    public void RunLeadingSetup(int slot)
    {
        // Resets the shared sprite load count and enters setup mode; no motion step runs and Frame
        // is unchanged.
        SpritesToLoad = 0;
        _leadingSetup = true;
        _leadingJumped = false;
        try
        {
            Run(slot, _entities[slot]);
        }
        finally
        {
            // Always leaves setup mode, even when Run throws, so later Ticks run normal frames.
            _leadingSetup = false;
        }
    }

    /// <summary>
    /// Commands a leading setup may run; any other command that is not a wait, jump or branch ends
    /// the setup before it executes.
    /// </summary>
    private static bool SetsUpEntity(ActCommand command) => command is
        ActSetSpeed or ActSetAccelerationFactors or ActActivateAcceleration or ActActivateDeceleration or
        ActSetMotion or ActSetAutoFacing or ActSetEntityNumber or ActSetSprite or ActSetObstructable or
        ActSetMapCollidable or ActSetEntityCollidable or ActSetOrientation or
        ActSetTransparency or ActSetGhost or ActSetAnimationSpeedX2 or ActSetResizable or ActSetImmersed or
        ActSetFlagA4 or ActSetFacing or ActSetSpriteSize or ActUpdateSprite or ActPass;

    /// <summary>
    /// Each frame steps motion before the script for each slot in ascending order, so a lower
    /// slot's changes are already seen by higher slots in the same frame.
    /// </summary>
    public void Tick()
    {
        Frame++;
        SpritesToLoad = 0;
        for (int slot = 0; slot < Slots; slot++)
        {
            ActEntity entity = _entities[slot];
            // Entities not present neither move nor run their script.
            if (!entity.Present)
                continue;
            UpdateEntityData(slot, entity);
            Run(slot, entity);
        }
    }

    /// <summary>
    /// Moves one entity a frame and, if it was moving, works out its facing from the velocity
    /// signs, advances its animation, and applies arrival on the step that ends its travel.
    /// </summary>
    private void UpdateEntityData(int slot, ActEntity entity)
    {
        EntityMotion motion = entity.Motion;
        // Moving state and travel are read before Step changes them, so the last step of a move
        // still sets facing and triggers arrival.
        bool wasMoving = motion.IsMoving;
        int travelX = motion.TravelX;
        int travelY = motion.TravelY;
        motion.Step();
        if (wasMoving)
        {
            // The two components' signs become the 3x3 direction index, and the mapsprite is
            // reloaded only on a facing change.
            int stepX = 0, stepY = 0;
            int velocityX = 0;
            // An axis with no travel left before the step contributes no direction.
            if (travelX != 0)
            {
                int velocity = motion.VelocityX;
                stepX = velocity >= 0 ? 1 : -1;
                velocityX = Math.Abs(velocity);
            }
            int velocityY = 0;
            if (travelY != 0)
            {
                int velocity = motion.VelocityY;
                stepY = velocity >= 0 ? 1 : -1;
                velocityY = Math.Abs(velocity);
            }
            // Compares speed magnitudes: velocityX 0x20 and velocityY 0x10 give -16, below -8, so
            // the vertical step is dropped and the facing is horizontal; a diagonal facing needs
            // magnitudes within 8 of each other.
            int lineThreshold = velocityY - velocityX;
            if (lineThreshold < -8)
                stepY = 0; // mostly horizontal: drop the vertical step
            if (lineThreshold > 8)
                stepX = 0; // mostly vertical: drop the horizontal step
            // Index is (stepX+1)*4 + stepY+1: a step of (1, 0) gives 9 and facing 0, and (0, -1)
            // gives 4 and facing 1.
            int facingByDirection = FacingByMovement[(stepX + 1) * 4 + stepY + 1];
            // A step with no direction keeps the stored facing.
            if (facingByDirection < 0)
                facingByDirection = entity.Facing;
            // A counter of 0xFF means the animation is stopped, as ActSetMotion writes it; others
            // advance and wrap within a byte.
            if (entity.AnimationCounter != 0xFF)
                entity.AnimationCounter = (entity.AnimationCounter + motion.AnimationAdvance) & 0xFF;
            // The computed facing is applied only when autofacing is on and the frame still has
            // sprite loads left.
            UpdateEntitySprite(entity, facingByDirection);
            // Arrival is checked only for entities that were moving when the frame began.
            if (motion.TravelX == 0 && motion.TravelY == 0)
                Arrive(entity);
        }
        // An animation counter past its last frame restarts at 0.
        if ((sbyte)entity.AnimationCounter > 0x1E)
            entity.AnimationCounter = 0;
    }

    /// <summary>
    /// Reports the layer and immersed bit the entity will take on reaching its destination, as
    /// Arrive does, without changing the entity.
    /// </summary>
    public (int Layer, bool Immersed) ArrivalOf(int slot)
    {
        ActEntity entity = _entities[slot];
        MapCellInfo cell = CellUnder(entity.Motion.DestX, entity.Motion.DestY, entity.Layer);
        return (cell.Layer ?? entity.Layer, cell.Immersed);
    }

    /// <summary>
    /// The entity takes the arriving cell's layer and immersed bit; a change of the immersed bit
    /// reloads the mapsprite.
    /// </summary>
    private void Arrive(ActEntity entity)
    {
        // Looks at the destination cell, not the current position; a cell with no layer leaves the
        // entity's layer unchanged.
        MapCellInfo cell = CellUnder(entity.Motion.DestX, entity.Motion.DestY, entity.Layer);
        if (cell.Layer is { } layer)
            entity.Layer = layer;
        // FlagsB bit 0x20 is the bit ActSetImmersed writes.
        bool immersed = (entity.FlagsB & 0x20) != 0;
        entity.FlagsB = cell.Immersed ? entity.FlagsB | 0x20 : entity.FlagsB & ~0x20;
        // The sprite is reloaded only when the immersed bit actually changed.
        if (immersed ^ cell.Immersed)
            ChangeEntityMapsprite(entity, entity.Facing);
    }

    /// <summary>
    /// An entity with autofacing on turns to the facing of its step while the frame still has
    /// sprite loads left.
    /// </summary>
    private void UpdateEntitySprite(ActEntity entity, int facing)
    {
        // Needs fewer than 7 loads so far in this frame; otherwise the facing is left as it was
        // for this step.
        if (entity.AutoFacingOn && facing != entity.Facing && SpritesToLoad < MaxSpritesToLoad)
            ChangeEntityMapsprite(entity, facing);
    }

    /// <summary>
    /// Sets the facing in every case, but counts a sprite load only for sprites below 0xF0 and
    /// entity numbers other than 0x20; a facing outside 0 to 7 throws.
    /// </summary>
    private void ChangeEntityMapsprite(ActEntity entity, int facing)
    {
        if (facing < 0 || facing > 7)
            throw new NotSupportedException($"facing {facing}: the ROM indexes its facing table beyond its 8 entries");
        entity.Facing = facing;
        if (entity.MapSprite >= SpecialSpritesStart)
            return;
        if (entity.EntityNumber == 0x20)
            return;
        // Records the FlagsB value the counted load uses.
        entity.LoadedFlagsB = entity.FlagsB;
        SpritesToLoad++;
    }

    private MapCellInfo CellUnder(ActEntity entity) => CellUnder(entity.Motion.X, entity.Motion.Y, entity.Layer);

    /// <summary>
    /// In battle or on layer 0 the coordinates read the map directly; on other layers they are
    /// shifted by the raised layer start, given in cells and multiplied by 384.
    /// </summary>
    private MapCellInfo CellUnder(int x, int y, int layer)
    {
        if (_env.InBattle || layer == 0)
            return Cell(x, y);
        Func<(int X, int Y)>? raisedLayerStart = _env.RaisedLayerStart;
        if (raisedLayerStart is null)
            throw new NotSupportedException(
                $"an entity on layer {layer} reads the map, and the field has no map area start to shift it by (ConvertMapPixelCoordinatesToOffset, entityscriptengine_2.asm:2692-2708)");
        (int startX, int startY) = raisedLayerStart();
        return Cell(x + startX * MapTileSize, y + startY * MapTileSize);
    }

    private MapCellInfo Cell(int x, int y)
    {
        // The coordinate is read as unsigned 16 bits and divided by 384, then wrapped into 0 to
        // 63: x = 0x0900 gives 18 after the shift and column 6.
        int column = (((ushort)x >> 7) / 3) & 63;
        int row = (((ushort)y >> 7) / 3) & 63;
        return _env.MapCell(row * 64 + column);
    }

    private MapCellInfo CellAt(int index)
    {
        // The unsigned cast makes negative indices fail the same 4096-cell bound as too-large
        // ones.
        if ((uint)index >= 64 * 64)
            throw new NotSupportedException($"map cell {index}: the neighbour lies outside the map layout");
        return _env.MapCell(index);
    }

    /// <summary>
    /// Interprets one entity's script for a frame: continue runs the next command at once, return
    /// ends the entity's frame; Advance and GoTo reset the wait timer, Hold does not.
    /// </summary>
    private void Run(int slot, ActEntity entity)
    {
        for (int count = 0; ; count++)
        {
            if (entity.Script is not { } pc)
                return;
            // The count restarts with each Run call, so the limit is per entity per frame.
            if (count >= CommandsPerFrameLimit)
                throw new NotSupportedException(
                    $"entity {slot}'s actscript runs {CommandsPerFrameLimit} commands in one frame without waiting: the ROM's interrupt would never return");
            ActCommand command = pc.Program.Lines[pc.Line].Command;
            EntityMotion motion = entity.Motion;
            // In setup mode each command is filtered before it is dispatched below.
            if (_leadingSetup)
            {
                if (count >= LeadingSetupLimit)
                    return;
                // Setup waits are stepped over until a jump has been taken; after that a wait ends
                // the setup.
                if (command is ActWait)
                {
                    if (_leadingJumped)
                        return;
                    Advance(entity, pc, 1);
                    continue;
                }
                // Jumps and branches run normally and mark that the setup has jumped.
                if (command is ActJump or ActJumpToLibrary or ActBranch)
                    _leadingJumped = true;
                else if (!SetsUpEntity(command))
                    return;
            }
            switch (command)
            {
                case ActWait wait:
                    // Both sides are compared as signed bytes: a wait of 3 from timer 0 returns on
                    // three runs and passes on the fourth; a wait with a low byte of 0x80 or more
                    // is negative and passes at once from timer 0.
                    if ((sbyte)wait.Frames <= (sbyte)entity.WaitTimer)
                    {
                        Advance(entity, pc, 1);
                        continue;
                    }
                    entity.WaitTimer = (entity.WaitTimer + 1) & 0xFF;
                    return;
                case ActWaitDestination:
                    // Holds on this line while the position word differs from the destination,
                    // restarting the timer each frame.
                    if (HasTravel(motion))
                    {
                        entity.WaitTimer = 0;
                        return;
                    }
                    Advance(entity, pc, 1);
                    continue;
                case ActMoveRelative move:
                {
                    // Cell offsets are scaled by 384 and added to the position, wrapped to signed
                    // 16 bits: X = 0x300 with a move of 2 gives 0x600.
                    int destX = Word(Word(move.X * MapTileSize) + motion.X);
                    int destY = Word(Word(move.Y * MapTileSize) + motion.Y);
                    // A blocked destination returns without advancing, so the same move is tried
                    // again next frame.
                    if (HasSameDestinationAsOtherEntity(slot, entity, destX, destY))
                        return;
                    BeginMove(entity, destX, destY);
                    Advance(entity, pc, 1);
                    continue;
                }
                case ActMoveAbsolute move:
                {
                    // The absolute cell coordinates are scaled to position units.
                    int destX = Word((move.X & 0xFFFF) * MapTileSize);
                    int destY = Word((move.Y & 0xFFFF) * MapTileSize);
                    if (HasSameDestinationAsOtherEntity(slot, entity, destX, destY))
                        return;
                    BeginMove(entity, destX, destY);
                    Advance(entity, pc, 1);
                    continue;
                }
                case ActWalkRandomly walk:
                    // After four failed tries the script still moves to the next line, but through
                    // Hold, so the wait timer is kept and the frame ends here.
                    if (!WalkRandomly(slot, entity, walk))
                    {
                        Hold(entity, pc, 1);
                        return;
                    }
                    Advance(entity, pc, 1);
                    continue;
                case ActMoveFacingRelative move:
                {
                    (int stepX, int stepY) = FacingStep(entity.Facing, move.Rotation);
                    BeginMove(entity, Word(Word(stepX * move.Distance) + motion.X), Word(Word(stepY * move.Distance) + motion.Y));
                    Advance(entity, pc, 1);
                    continue;
                }
                case ActMoveEntityFacingRelative move:
                {
                    ActEntity other = _entities[move.Entity];
                    (int stepX, int stepY) = FacingStep(other.Facing, move.Rotation);
                    // Measured from the other entity's position and facing, not this entity's.
                    BeginMove(entity, Word(Word(stepX * move.Distance) + other.Motion.X), Word(Word(stepY * move.Distance) + other.Motion.Y));
                    Advance(entity, pc, 1);
                    continue;
                }
                case ActUpdateSprite:
                    // While more than 7 loads happened this frame the command stays on this line
                    // and retries next frame.
                    if (SpritesToLoad > MaxSpritesToLoad)
                        return;
                    ChangeEntityMapsprite(entity, entity.Facing);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetSpriteSize size:
                    SpriteSize = size.Size;
                    Advance(entity, pc, 1);
                    continue;
                case ActSetPosition position:
                {
                    // Places the entity with its destination equal to its position and no travel,
                    // so a following destination wait passes at once.
                    int x = Word(position.X * MapTileSize);
                    int y = Word(position.Y * MapTileSize);
                    motion.X = motion.DestX = x;
                    motion.Y = motion.DestY = y;
                    motion.TravelX = motion.TravelY = 0;
                    Advance(entity, pc, 1);
                    continue;
                }
                case ActClonePosition clone:
                {
                    // Copies the other entity's position, destination and travel, and takes its
                    // facing through ChangeEntityMapsprite, which may count a sprite load.
                    EntityMotion source = _entities[clone.Entity].Motion;
                    (motion.X, motion.Y, motion.DestX, motion.DestY, motion.TravelX, motion.TravelY) =
                        (source.X, source.Y, source.DestX, source.DestY, source.TravelX, source.TravelY);
                    ChangeEntityMapsprite(entity, _entities[clone.Entity].Facing);
                    Advance(entity, pc, 1);
                    continue;
                }
                case ActWaitOtherDestination wait:
                    if (HasTravel(_entities[wait.Entity].Motion))
                    {
                        entity.WaitTimer = 0;
                        return;
                    }
                    Advance(entity, pc, 1);
                    continue;
                case ActSetSpeed speed:
                    entity.SpeedX = speed.X;
                    entity.SpeedY = speed.Y;
                    Advance(entity, pc, 1);
                    continue;
                case ActSetAccelerationFactors factors:
                    motion.AccelX = factors.X;
                    motion.AccelY = factors.Y;
                    Advance(entity, pc, 1);
                    continue;
                case ActActivateAcceleration acceleration:
                    // Motion flag bits: 0x01 and 0x02 acceleration, 0x04 and 0x08 deceleration,
                    // 0x10 from ActSetFlagA4, 0x20 entity-collidable, 0x40 map-collidable, 0x80
                    // obstructable.
                    motion.Flags = Bit(motion.Flags, 0x01, acceleration.X != 0);
                    motion.Flags = Bit(motion.Flags, 0x02, acceleration.Y != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActActivateDeceleration deceleration:
                    motion.Flags = Bit(motion.Flags, 0x04, deceleration.X != 0);
                    motion.Flags = Bit(motion.Flags, 0x08, deceleration.Y != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetMotion setMotion:
                    // A nonzero value restarts the animation at 1; zero writes 0xFF, which
                    // UpdateEntityData does not advance.
                    entity.AnimationCounter = setMotion.Value != 0 ? 1 : 0xFF;
                    Advance(entity, pc, 1);
                    continue;
                case ActSetAutoFacing autoFacing:
                    entity.FlagsB = Bit(entity.FlagsB, 0x40, autoFacing.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetEntityNumber number:
                    entity.EntityNumber = number.Value & 0xFF;
                    Advance(entity, pc, 1);
                    continue;
                case ActSetSprite sprite:
                    entity.MapSprite = sprite.Value & 0xFF;
                    Advance(entity, pc, 1);
                    continue;
                case ActSetObstructable obstructable:
                    motion.Flags = Bit(motion.Flags, 0x80, obstructable.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetMapCollidable mapCollidable:
                    motion.Flags = Bit(motion.Flags, 0x40, mapCollidable.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetEntityCollidable entityCollidable:
                    motion.Flags = Bit(motion.Flags, 0x20, entityCollidable.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetOrientation orientation:
                    // FlagsB holds the orientation in its low two bits, ghost 0x04, resizable
                    // 0x08, animation speed 0x10, immersed 0x20, autofacing 0x40 and transparency
                    // 0x80.
                    entity.FlagsB = (entity.FlagsB & ~3) | (orientation.Value & 3);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetTransparency transparency:
                    entity.FlagsB = Bit(entity.FlagsB, 0x80, transparency.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetGhost ghost:
                    entity.FlagsB = Bit(entity.FlagsB, 0x04, ghost.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetAnimationSpeedX2 animationSpeed:
                    entity.FlagsB = Bit(entity.FlagsB, 0x10, animationSpeed.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetResizable resizable:
                    entity.FlagsB = Bit(entity.FlagsB, 0x08, resizable.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetImmersed immersed:
                    entity.FlagsB = Bit(entity.FlagsB, 0x20, immersed.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetFlagA4 flagA4:
                    motion.Flags = Bit(motion.Flags, 0x10, flagA4.Value != 0);
                    Advance(entity, pc, 1);
                    continue;
                case ActSetFacing facing:
                    entity.Facing = facing.Value & 0xFF;
                    Advance(entity, pc, 1);
                    continue;
                case ActPlaySound sound:
                    // With no sound callback set the command just moves on.
                    _env.SoundCommand?.Invoke(sound.Sound);
                    Advance(entity, pc, 1);
                    continue;
                case ActBranch branch:
                    GoTo(entity, pc, branch.To);
                    continue;
                case ActBranchIfFlagSet branch:
                    if (_env.IsFlagSet(branch.Flag))
                        GoTo(entity, pc, branch.To);
                    else
                        Advance(entity, pc, 1);
                    continue;
                case ActBranchIfFlagClear branch:
                    if (!_env.IsFlagSet(branch.Flag))
                        GoTo(entity, pc, branch.To);
                    else
                        Advance(entity, pc, 1);
                    continue;
                case ActRandomBranch branch:
                    // Takes the branch on half of the random draws.
                    if (_env.Random.Next(2) == 0)
                        GoTo(entity, pc, branch.To);
                    else
                        Advance(entity, pc, 1);
                    continue;
                case ActJump jump:
                    GoTo(entity, pc, jump.To);
                    continue;
                case ActJumpToLibrary jump:
                    // Leaves whatever program was running, compiled or not, and continues in the
                    // library program at the label.
                    entity.WaitTimer = 0;
                    entity.Script = new(Library.Program, Library.Program.Position(jump.To));
                    continue;
                case ActPass:
                    Advance(entity, pc, 1);
                    continue;
                case ActFollow follow:
                {
                    ActEntity leader = _entities[follow.Entity];
                    // Distances are taken per axis after wrapping to 16 bits; the larger one
                    // decides.
                    int distanceX = Math.Abs(Word(entity.X - leader.X));
                    int distanceY = Math.Abs(Word(entity.Y - leader.Y));
                    // Close enough: moves to the next line without starting a move, keeping the
                    // timer, and ends the frame.
                    if (Math.Max(distanceX, distanceY) <= FollowRange)
                    {
                        Hold(entity, pc, 1);
                        return;
                    }
                    int offsetX = Word(follow.X << FollowOffsetShift);
                    int offsetY = Word(follow.Y << FollowOffsetShift);
                    int leaderX = leader.Motion.DestX;
                    int leaderY = leader.Motion.DestY;
                    (int x, int y) = FacingOffset(leaderX, leaderY, offsetX, offsetY, leader.Facing);
                    // An obstructed target drops the sideways offset; if that cell is obstructed
                    // too, the target becomes the leader's destination itself.
                    if (CellUnder(x, y, leader.Layer).Obstructed)
                    {
                        (x, y) = FacingOffset(leaderX, leaderY, offsetX, 0, leader.Facing);
                        if (CellUnder(x, y, leader.Layer).Obstructed)
                            (x, y) = (leaderX, leaderY);
                    }
                    // The move starts, the script moves to the next line and the frame ends for
                    // this entity.
                    BeginMove(entity, x, y);
                    Hold(entity, pc, 1);
                    return;
                }
                case ActCheckMapBlockCopy:
                    // During a fade no block copy is checked; a default kind means the cell asks
                    // for none.
                    if (!_env.IsFading)
                    {
                        MapBlockCopyKind kind = CellUnder(entity).BlockCopy;
                        if (kind != default)
                        {
                            if (_env.MapBlockCopy is null)
                                throw new NotSupportedException(
                                    $"entity {slot}: the block under the entity asks for esc40's map block copy ({kind}), which the world does not model");
                            _env.MapBlockCopy(kind);
                        }
                    }
                    Advance(entity, pc, 1);
                    continue;
                case ActControlCharacter or ActControlRaft or ActControlCaravan:
                    throw new NotSupportedException(
                        $"entity {slot}: {command.GetType().Name} (esc{command.Index:X2}) reads the player's pad, which a script's actscript never does");
                default:
                    throw new NotSupportedException($"entity {slot}: actscript command {command}");
            }
        }
    }

    /// <summary>
    /// Moves the script forward and restarts the wait timer for the next wait.
    /// </summary>
    private static void Advance(ActEntity entity, ActPointer pc, int by)
    {
        entity.WaitTimer = 0;
        entity.Script = new(pc.Program, pc.Line + by);
    }

    private static void GoTo(ActEntity entity, ActPointer pc, ActLabel to)
    {
        entity.WaitTimer = 0;
        entity.Script = new(pc.Program, pc.Program.Position(to));
    }

    /// <summary>
    /// Moves the script forward like Advance but keeps the wait timer.
    /// </summary>
    private static void Hold(ActEntity entity, ActPointer pc, int by) =>
        entity.Script = new(pc.Program, pc.Line + by);

    /// <summary>
    /// Compares only the signed 16-bit position words; the travel counters are not consulted.
    /// </summary>
    private static bool HasTravel(EntityMotion motion) =>
        (short)motion.DestX - (short)motion.X != 0 || (short)motion.DestY - (short)motion.Y != 0;

    /// <summary>
    /// Truncates to a signed 16-bit value, so 0x8000 becomes -32768.
    /// </summary>
    private static int Word(int value) => (short)value;

    private static int Bit(int flags, int bit, bool on) => on ? flags | bit : flags & ~bit;

    /// <summary>
    /// The rotation turns only the low two bits and keeps bit 2, so cardinal facings stay cardinal
    /// and diagonals stay diagonal: facing 5 turned by 1 gives 6, or (-1, 1); facing 3 turned by 2
    /// gives 1.
    /// </summary>
    private static (int X, int Y) FacingStep(int facing, int rotation)
    {
        int index = (((facing & 3) + rotation) & 3) | (facing & 4);
        (int stepX, int stepY) = FacingSteps[index];
        return (stepX * MapTileSize, stepY * MapTileSize);
    }

    /// <summary>
    /// Uses the speeds the entity's ActSetSpeed stored.
    /// </summary>
    private static void BeginMove(ActEntity entity, int destX, int destY) =>
        StartMove(entity, destX, destY, entity.SpeedX, entity.SpeedY);

    /// <summary>
    /// Sets destination, travel and velocity: speed gives the magnitude, the sign of the difference
    /// gives the direction, and an axis already at its destination gets zero velocity; X = 0x300 to
    /// 0x180 at speed 8 gives travel 0x180 and velocity -8.
    /// </summary>
    public static void StartMove(ActEntity e, int destX, int destY, int speedX, int speedY)
    {
        ArgumentNullException.ThrowIfNull(e);
        EntityMotion motion = e.Motion;
        int velocityX = speedX;
        int velocityY = speedY;
        motion.DestX = destX;
        // The destination is compared with the position word read as signed 16 bits.
        if (destX == (short)motion.X)
            velocityX = 0;
        int travelX = Word(destX - motion.X);
        if (travelX < 0)
        {
            travelX = Word(-travelX);
            velocityX = -velocityX;
        }
        motion.DestY = destY;
        if (destY == (short)motion.Y)
            velocityY = 0;
        int travelY = Word(destY - motion.Y);
        if (travelY < 0)
        {
            travelY = Word(-travelY);
            velocityY = -velocityY;
        }
        motion.TravelX = travelX & 0xFFFF;
        motion.TravelY = travelY & 0xFFFF;
        motion.VelocityX = Word(velocityX);
        motion.VelocityY = Word(velocityY);
    }

    /// <summary>
    /// Like StartMove, but one speed serves both axes and an axis with no travel keeps its
    /// velocity; its travel is 0, so UpdateEntityData takes no direction from it.
    /// </summary>
    public static void StartScriptWalk(ActEntity e, int destX, int destY, int speed)
    {
        ArgumentNullException.ThrowIfNull(e);
        EntityMotion motion = e.Motion;
        int velocityX = speed;
        int velocityY = speed;
        motion.DestX = destX;
        int travelX = Word(destX - motion.X);
        if (travelX < 0)
        {
            travelX = Word(-travelX);
            velocityX = -velocityX;
        }
        motion.DestY = destY;
        int travelY = Word(destY - motion.Y);
        if (travelY < 0)
        {
            travelY = Word(-travelY);
            velocityY = -velocityY;
        }
        motion.TravelX = travelX & 0xFFFF;
        motion.TravelY = travelY & 0xFFFF;
        motion.VelocityX = Word(velocityX);
        motion.VelocityY = Word(velocityY);
    }

    private bool HasSameDestinationAsOtherEntity(int slot, ActEntity entity, int x, int y)
    {
        // Only an entity with the entity-collidable bit set has its destination checked against
        // others.
        if ((entity.Motion.Flags & 0x20) == 0)
            return false;
        for (int other = 0; other < Slots; other++)
            if (HoldsDestination(slot, other, x, y))
                return true;
        return false;
    }

    /// <summary>
    /// True when another slot's destination lies less than one cell away in summed axis distance
    /// from the point; the slot itself and entities at the empty position word never count.
    /// </summary>
    private bool HoldsDestination(int slot, int other, int x, int y)
    {
        ActEntity entity = _entities[other];
        if ((short)entity.Motion.X == EmptyPositionWord || other == slot)
            return false;
        int distanceX = Math.Abs(Word(entity.Motion.DestX - x));
        int distanceY = Math.Abs(Word(entity.Motion.DestY - y));
        // A sum that wraps past 16 bits turns negative and is rejected: destinations (0x300,
        // 0x300) and (0x300, 0x480) give 384, which is not below 384, so they do not clash.
        int distance = Word(distanceX + distanceY);
        return distance >= 0 && distance < MapTileSize;
    }

    /// <summary>The entities whose destinations block the move the entity's script is on.</summary>
    public IReadOnlyList<int> HoldersOfMove(int slot)
    {
        ActEntity entity = _entities[slot];
        EntityMotion motion = entity.Motion;
        if (entity.Script is not { } pc || (motion.Flags & 0x20) == 0)
            return Array.Empty<int>();
        (int X, int Y)? destination = pc.Program.Lines[pc.Line].Command switch
        {
            ActMoveRelative move => (Word(Word(move.X * MapTileSize) + motion.X), Word(Word(move.Y * MapTileSize) + motion.Y)),
            ActMoveAbsolute move => (Word((move.X & 0xFFFF) * MapTileSize), Word((move.Y & 0xFFFF) * MapTileSize)),
            _ => null,
        };
        if (destination is not { } target)
            return Array.Empty<int>();
        var holders = new List<int>();
        for (int other = 0; other < Slots; other++)
            if (HoldsDestination(slot, other, target.X, target.Y))
                holders.Add(other);
        return holders;
    }

    /// <summary>
    /// Turns an offset by the facing: facing 0 adds it as is, 1 and 3 swap its parts with one sign
    /// flipped, 2 negates both, and the diagonal facings combine both parts; any facing not listed,
    /// 4 included, takes the last arm.
    /// </summary>
    private static (int X, int Y) FacingOffset(int x, int y, int dx, int dy, int facing) => facing switch
    {
        0 => (Word(x + dx), Word(y + dy)),
        1 => (Word(x + dy), Word(y - dx)),
        2 => (Word(x - dx), Word(y - dy)),
        3 => (Word(x - dy), Word(y + dx)),
        5 => (Word(x - dx - dy), Word(y - dx - dy)),
        6 => (Word(x - dx - dy), Word(y + dx + dy)),
        7 => (Word(x + dx - dy), Word(y + dx - dy)),
        _ => (Word(x + dx + dy), Word(y - dx - dy)),
    };

    /// <summary>
    /// Tries up to four random single-cell steps inside the box of Range cells around the center;
    /// the first step that passes the edge, obstruction and destination tests starts a move and
    /// returns true.
    /// </summary>
    private bool WalkRandomly(int slot, ActEntity entity, ActWalkRandomly walk)
    {
        EntityMotion motion = entity.Motion;
        int left = Word((walk.CenterX - walk.Range) * MapTileSize);
        int top = Word((walk.CenterY - walk.Range) * MapTileSize);
        int right = Word((walk.CenterX + walk.Range) * MapTileSize);
        int bottom = Word((walk.CenterY + walk.Range) * MapTileSize);
        for (int attempt = 0; attempt < 4; attempt++)
        {
            // Each try starts again from the current position, so a rejected try does not shift
            // the next one.
            int x = motion.X;
            int y = motion.Y;
            int direction = _env.Random.Next(4);
            bool blocked;
            // Direction 0 steps right, 1 up toward the top bound, 2 left and 3 down; a step is
            // blocked when the entity already stands on or past that edge.
            switch (direction)
            {
                case 0:
                    blocked = x >= right;
                    if (!blocked)
                        x = Word(x + MapTileSize);
                    break;
                case 1:
                    blocked = y <= top;
                    if (!blocked)
                        y = Word(y - MapTileSize);
                    break;
                case 2:
                    blocked = x <= left;
                    if (!blocked)
                        x = Word(x - MapTileSize);
                    break;
                default:
                    blocked = y >= bottom;
                    if (!blocked)
                        y = Word(y + MapTileSize);
                    break;
            }
            if (blocked)
                continue;
            // Only a map-collidable entity gets the stairs shift and the obstruction test on the
            // cell it would enter.
            if ((motion.Flags & 0x40) != 0)
            {
                int stairs = 0;
                // Only the horizontal directions, 0 and 2, can climb stairs.
                if ((direction & 1) == 0)
                    stairs = StairsStep(motion.X, motion.Y, direction);
                y = Word(y + stairs);
                if (Cell(x, y).Obstructed)
                    continue;
            }
            if (HasSameDestinationAsOtherEntity(slot, entity, x, y))
                continue;
            BeginMove(entity, x, y);
            return true;
        }
        // All four tries were rejected.
        return false;
    }

    /// <summary>The vertical shift a horizontal step onto a staircase adds.</summary>
    private int StairsStep(int x, int y, int direction)
    {
        int column = (((ushort)x >> 7) / 3) & 63;
        int row = (((ushort)y >> 7) / 3) & 63;
        int index = row * 64 + column;
        // CellAt throws when the neighbour index falls outside the 64 by 64 layout.
        MapCellPassage passage = CellAt(index).Passage;
        if (passage is MapCellPassage.StairsUpAlt or MapCellPassage.StairsUp)
        {
            if (direction == 0 && CellAt(index - 63).Passage == passage)
                return -MapTileSize;
            if (direction == 2 && CellAt(index + 63).Passage == passage)
                return MapTileSize;
            return 0;
        }
        if (passage == MapCellPassage.StairsDown)
        {
            if (direction == 0 && CellAt(index + 65).Passage == passage)
                return MapTileSize;
            if (direction == 2 && CellAt(index - 65).Passage == passage)
                return -MapTileSize;
        }
        return 0;
    }

    /// <summary>
    /// Cell step per facing 0 to 7: right, up, left, down, then the four diagonals, with negative Y
    /// toward the top.
    /// </summary>
    private static readonly (int X, int Y)[] FacingSteps =
    [
        (1, 0), (0, -1), (-1, 0), (0, 1), (1, -1), (-1, -1), (-1, 1), (1, 1),
    ];

    /// <summary>
    /// Inverse of FacingSteps indexed by (stepX+1)*4 + stepY+1; -1 marks no step and the unused
    /// indices.
    /// </summary>
    private static readonly int[] FacingByMovement =
    [
        5, 2, 6, -1, 1, -1, 3, -1, 4, 0, 7, -1, -1, -1, -1, -1,
    ];
}
