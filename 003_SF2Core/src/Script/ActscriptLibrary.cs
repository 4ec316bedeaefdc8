using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace SF2.Core.Script;

/// <summary>
/// The actscript library: the decoded program with the entry label of each actscript,
/// the inline script starts, the walk paths, and the labels the interpreter relies on
/// (eas_Idle, eas_Walking, the jumps, and optionally eas_Init, the controlled
/// character's script and the two move loops).
/// </summary>
public sealed class ActscriptLibrary
{
    public ActscriptProgram Program { get; }

    readonly Dictionary<ActscriptRef, ActLabel> _entries;
    readonly Dictionary<(int Segment, int Line), ActLabel> _inline;
    readonly Dictionary<WalkPathRef, WalkPath> _walkPaths;

    public ActLabel Idle { get; }
    public ActLabel Walking { get; }
    public ActLabel? Init { get; }
    public ActLabel? ControlledCharacter { get; }

    /// <summary> Whether the pointer starts at the library's eas_Init script. </summary>
    public bool IsInit(ActPointer start) =>
        ReferenceEquals(start.Program, Program) && Init is { } a && start.Line == Program.Position(a);

    public ActLabel? LeftRightMoveLoop { get; }
    public ActLabel? RightLeftMoveLoop { get; }

    /// <summary>
    /// Whether the pointer starts at one of the two library scripts that walk their actor back and forth.
    /// </summary>
    public bool IsPatrol(ActPointer start) => ReferenceEquals(start.Program, Program)
        && ((LeftRightMoveLoop is { } a && start.Line == Program.Position(a))
         || (RightLeftMoveLoop is { } b && start.Line == Program.Position(b)));

    public ActLabel Entry(ActscriptRef actscript) =>
        _entries.TryGetValue(actscript, out var label)
            ? label
            : throw new KeyNotFoundException($"actscript {actscript.Id} was not decoded");

    public IReadOnlyCollection<ActscriptRef> Actscripts => _entries.Keys;

    public ActLabel InlineStart(int segment, int line) =>
        _inline.TryGetValue((segment, line), out var label)
            ? label
            : throw new KeyNotFoundException($"no inline actscript at segment {segment} line {line}");

    public IReadOnlyDictionary<(int Segment, int Line), ActLabel> InlineStarts => _inline;

    public WalkPath WalkPath(WalkPathRef path) =>
        _walkPaths.TryGetValue(path, out var value)
            ? value
            : throw new KeyNotFoundException($"walk path {path.Id} was not decoded");

    public IReadOnlyCollection<WalkPathRef> WalkPaths => _walkPaths.Keys;

    public ActscriptLibrary(
        ActscriptProgram program,
        IReadOnlyDictionary<ActscriptRef, ActLabel> entries,
        IReadOnlyDictionary<(int Segment, int Line), ActLabel> inlineStarts,
        IReadOnlyDictionary<WalkPathRef, WalkPath> walkPaths,
        ActscriptWellKnown wellKnown)
    {
        Program = program;
        // The dictionaries are copied, so later changes to the caller's dictionaries do not reach
        // the library.
        _entries = new Dictionary<ActscriptRef, ActLabel>(entries);
        _inline = new Dictionary<(int, int), ActLabel>(inlineStarts);
        _walkPaths = new Dictionary<WalkPathRef, WalkPath>(walkPaths);
        Idle = wellKnown.Idle;
        Walking = wellKnown.Walking;
        Init = wellKnown.Init;
        ControlledCharacter = wellKnown.ControlledCharacter;
        LeftRightMoveLoop = wellKnown.LeftRightMoveLoop;
        RightLeftMoveLoop = wellKnown.RightLeftMoveLoop;
        // The order follows EntityActionKind (Jump, JumpRight, JumpLeft), not the record's
        // parameter order, because CompileActionSequence indexes this array by action.Kind -
        // EntityActionKind.Jump.
        _jumps = [wellKnown.Jump, wellKnown.JumpRight, wellKnown.JumpLeft];
    }

    /// <summary>
    /// A walk path as an actscript: the eight setters of eas_Walking, then for each step a
    /// relative move, a wait for the destination and a wait of ten, looping back to the first step.
    /// </summary>
    public ActscriptProgram CompileWalkPath(WalkPath path)
    {
        // This check must come before any lines are built; with no steps, the jump would land on
        // the jump itself.
        if (path.Directions.Count == 0)
        {
            throw new NotSupportedException("a walk path without steps jumps to itself without waiting (the ROM hangs)");
        }
        var lines = new List<ActLine>();
        var start = Program.Position(Walking);
        for (var line = 0; line < 8; line++)
        {
            // Only the command is copied; the library's labels are not carried into the new
            // program.
            lines.Add(new ActLine([], Program.Lines[start + line].Command));
        }

        var loop = new ActLabel(0);
        var firstPoll = lines.Count;
        foreach (var direction in path.Directions)
        {
            var (dx, dy) = direction switch
            {
                0 => (1, 0),
                1 => (0, -1),
                2 => (-1, 0),
                3 => (0, 1),
                _ => throw new NotSupportedException($"walk path direction {direction}"),
            };
            // Each step moves one tile; direction 1 is up, so dy is -1.
            lines.Add(new ActLine(lines.Count == firstPoll ? [loop] : [], new ActMoveRelative(dx, dy)));
            lines.Add(new ActLine([], new ActWaitDestination()));
            lines.Add(new ActLine([], new ActWait(10)));
        }
        lines.Add(new ActLine([], new ActJump(loop)));
        return new ActscriptProgram(lines);
    }

    /// <summary>The actscript exactly as <c>SetWalkingActscript</c> installs it, with its range setter rewritten.</summary>
    public ActscriptProgram CompileWalking(int centerX, int centerY, int range)
    {
        // This one lock guards both _walkers and _paths.
        lock (_walkers)
        {
            if (!_walkers.TryGetValue((centerX, centerY, range), out var compiled))
            {
                _walkers[(centerX, centerY, range)] = compiled = CopyWalking(centerX, centerY, range);
            }
            return compiled;
        }
    }

    /// <summary>
    /// The walk path's compiled actscript, compiled once per path.
    /// </summary>
    public ActscriptProgram CompiledWalkPath(WalkPathRef path)
    {
        lock (_walkers)
        {
            if (!_paths.TryGetValue(path, out var compiled))
            {
                // If compiling throws, nothing is cached, so the next call throws again.
                _paths[path] = compiled = CompileWalkPath(WalkPath(path));
            }
            return compiled;
        }
    }

    readonly Dictionary<(int X, int Y, int Range), ActscriptProgram> _walkers = new();
    readonly Dictionary<WalkPathRef, ActscriptProgram> _paths = new();

    ActscriptProgram CopyWalking(int centerX, int centerY, int range)
    {
        var start = Program.Position(Walking);
        var lines = new List<ActLine>();
        // The copy includes the first flow-ending command and stops there.
        for (var line = start; line < Program.Lines.Count; line++)
        {
            var decoded = Program.Lines[line];
            // The with expression keeps the line's labels, and the shape check below depends on
            // the loop label staying on the random-walk line.
            lines.Add(decoded.Command is ActWalkRandomly
                ? decoded with { Command = new ActWalkRandomly(centerX, centerY, range) }
                : decoded);
            if (decoded.Command.EndsFlow)
            {
                break;
            }
        }
        // Eight setter lines, then four actscript lines, the last of which is the
        // ac_branch back to the random walk.
        if (lines.Count != SetupCommands + 4 || lines[SetupCommands].Command is not ActWalkRandomly
            || lines[^1].Command.Target is not { } loopTarget || !lines[SetupCommands].Labels.Contains(loopTarget))
        {
            throw new NotSupportedException($"the decoded eas_Walking does not have the shape SetWalkingActscript copies (eight setters, ac_randomWalk, ac_waitDest, ac_wait, ac_branch to the walk): {lines.Count} lines");
        }
        return new ActscriptProgram(lines);
    }

    /// <summary>
    /// A sequence of entity actions as an actscript: moves go through a relative move and
    /// a wait for the destination, facings set the facing, update the sprite and wait, and
    /// jumps copy the library's jump script. The sequence ends by returning to eas_Idle.
    /// </summary>
    public ActscriptProgram CompileActionSequence(IReadOnlyList<EntityAction> actions)
    {
        var lines = new List<ActLine>();
        void op(ActCommand command) => lines.Add(new ActLine([], command));
        foreach (var action in actions)
        {
            // For example, an Amount of 0xFF becomes -1, so MoveRight by -1 steps one tile left.
            var amount = (sbyte)action.Amount; // the amount is a signed byte
            // Unary minus promotes the sbyte to int, so an amount of -128 gives +128 rather than
            // overflowing.
            var minus = -amount;
            switch (action.Kind)
            {
                case EntityActionKind.MoveRight:
                    op(new ActMoveRelative(amount, 0));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.MoveUp:
                    op(new ActMoveRelative(0, minus));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.MoveLeft:
                    op(new ActMoveRelative(minus, 0));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.MoveDown:
                    op(new ActMoveRelative(0, amount));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.MoveUpRight:
                    op(new ActMoveRelative(amount, minus));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.MoveUpLeft:
                    op(new ActMoveRelative(minus, minus));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.MoveDownLeft:
                    op(new ActMoveRelative(minus, amount));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.MoveDownRight:
                    op(new ActMoveRelative(amount, amount));
                    op(new ActWaitDestination());
                    break;
                case EntityActionKind.FaceRight:
                case EntityActionKind.FaceUp:
                case EntityActionKind.FaceLeft:
                case EntityActionKind.FaceDown:
                    // Relies on FaceRight, FaceUp, FaceLeft and FaceDown being consecutive, giving
                    // facings 0 to 3. This is the same numbering as the walk path directions.
                    op(new ActSetFacing((int)action.Kind - (int)EntityActionKind.FaceRight));
                    op(new ActUpdateSprite());
                    op(new ActWait(amount));
                    break;
                case EntityActionKind.Wait:
                    op(new ActWait(amount));
                    break;
                case EntityActionKind.Jump:
                case EntityActionKind.JumpRight:
                case EntityActionKind.JumpLeft:
                    // The jump's whole seven-line actscript, copied from the library.
                    var jump = Program.Position(_jumps[action.Kind - EntityActionKind.Jump]);
                    // The count of seven matches JumpCommands, and the lines are copied without
                    // their labels.
                    for (var i = 0; i < 7; i++)
                    {
                        op(Program.Lines[jump + i].Command);
                    }
                    break;
                default:
                    throw new NotSupportedException($"entity action {action.Kind}");
            }
        }
        // A sequence that runs out returns to eas_Idle.
        op(new ActJumpToLibrary(Idle));
        return new ActscriptProgram(lines);
    }

    readonly ActLabel[] _jumps;
    /// <summary> The setter lines eas_Walking starts with. </summary>
    public const int SetupCommands = 8;
    /// <summary> The lines of a library jump script. </summary>
    public const int JumpCommands = 7;
}

/// <summary>
/// The library labels the interpreter relies on. The move loops, eas_Init and the
/// controlled character's script are optional.
/// </summary>
public sealed record ActscriptWellKnown(
    ActLabel Idle,
    ActLabel Walking,
    ActLabel Jump,
    ActLabel JumpLeft,
    ActLabel JumpRight,
    ActLabel? LeftRightMoveLoop = null,
    ActLabel? RightLeftMoveLoop = null,
    ActLabel? Init = null,
    ActLabel? ControlledCharacter = null);

/// <summary> A jump into the library's program; it ends the flow. </summary>
public sealed record ActJumpToLibrary(ActLabel To) : ActCommand(0x34)
{
    public override bool EndsFlow => true;
}
