using System;
using System.Collections.Generic;
using Godot;

namespace SF2.Host;

/// <summary>
/// One place in the host that decides how many times the game simulates each
/// second.
///
/// Godot offers two drumbeats, and they are not the same. _Process is the
/// display's clock: it fires once per frame the display shows. _PhysicsProcess
/// is the engine's clock: it fires at a fixed rate whether or not anyone is
/// looking.
///
/// In physics mode the game is stepped once per physics tick. In every other
/// mode the clock runs on _Process and, each refresh, asks the pacing how many
/// whole game frames are due--none, one, or several--and steps that many.
///
/// A game frame is stepped by collecting every node under this node's parent
/// that implements IGameFrameTick and ticking each one whose process mode lets
/// it run. GameFrameBegan is invoked before the screens are ticked.
/// </summary>
public sealed partial class GameClock : Node
{
    /// <summary>Game frames stepped since launch.</summary>
    public long Frame { get; private set; }
    public static GameClock Current { get; private set; }

    public GameClock(PacingMode mode, double reportedHz, bool log, int frameJitterMs = 0)
    {
        _mode = mode;
        _reportedHz = reportedHz;
        _log = log;
        _jitterMs = frameJitterMs;
        Name = "GameClock";
        // A lower priority runs earlier, so this clock's _Process runs before other nodes'
        // _Process, and screens see the frames stepped this refresh.
        ProcessPriority = -1000;
        // _pacing is null exactly in physics mode; every other branch in this class tests that
        // instead of _mode.
        if (mode != PacingMode.Physics) _pacing = new Pacing(mode, reportedHz);
    }

    public void SetMode(PacingMode mode)
    {
        if (mode == _mode) return;
        _mode = mode;
        _pacing = mode == PacingMode.Physics ? null : new Pacing(mode, _reportedHz);
        // Clear a pending Begin so the new pacing's first refresh is not skipped.
        _begun = false;
    }

    /// <summary>
    /// Invoked at the start of every game frame, before the screens are ticked.
    /// </summary>
    public static Action GameFrameBegan { get; set; }

    // The screens collected under the parent; reused from frame to frame.
    private readonly List<Node> _screens = new();

    public double DisplayHz => _reportedHz;

    public string Describe() => _mode == PacingMode.Physics
        ? "physics: one game frame per physics tick (the host's behaviour before the clock)"
        : _pacing.Describe();
    private readonly bool _log;
    private readonly int _jitterMs;
    // The reported refresh rate, kept so the summary can report the display's rate.
    private readonly double _reportedHz;
    private Pacing _pacing;
    private PacingMode _mode;

    // Game frame count at the previous refresh.
    private long _displayedFrame;
    // Refreshes the current game frame has been shown for, resolved when the
    // next one arrives.
    private long _run;
    // Game frames stepped but never shown because several fell in one refresh.
    private long _neverShown;
    private readonly long[] _shown = new long[4];
    private long _refreshes;   // delta callbacks = display refreshes
    private bool _summarised;
    private readonly Random _jitter = new(24301);   // fixed seed: reproducible timings

    // Set by Begin so the next refresh does not step again.
    private bool _begun;

    public override void _Ready() => Current = this;

    public void Begin()
    {
        if (_pacing is null) return;   // physics fires on its own schedule
        AdvanceOne();
        // The next _Process skips pacing once, so that refresh's delta is never fed to Advance. It
        // still counts the frame stepped here.
        _begun = true;
    }

    public override void _ExitTree()
    {
        Current = null;
        if (_log) Summarise();
    }

    // --- the per-refresh decision --------------------------------------------

    public override void _Process(double delta)
    {
        if (_pacing is not null && !_begun)
        {
            var steps = _pacing.Advance(delta);
            for (var i = 0; i < steps; i++) AdvanceOne();
        }
        _begun = false;

        // How many game frames were stepped this refresh.
        var advanced = Frame - _displayedFrame;
        _displayedFrame = Frame;
        Account(advanced);
        if (_log) Log(delta, advanced);

        // Optional random delay per refresh, for timing diagnostics.
        if (_jitterMs > 0) System.Threading.Thread.Sleep(_jitter.Next(_jitterMs + 1));
    }

    /// <summary>
    /// The physics drumbeat: in physics mode, one game frame per physics tick.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (_pacing is null) AdvanceOne();
    }

    // --- stepping: tick every screen once per game frame

    private void AdvanceOne()
    {
        // Frame is bumped before GameFrameBegan so handlers see the new frame number. It is bumped
        // even when there is no parent to tick.
        Frame++;
        GameFrameBegan?.Invoke();
        // Screens are collected again every frame, so any added or removed during the previous
        // step are picked up.
        _screens.Clear();
        var parent = GetParent();
        if (parent is null) return;
        Collect(parent);
        for (var i = 0; i < _screens.Count; i++)
        {
            var screen = _screens[i];
            // A screen ticked earlier may free or detach another; revalidate
            // rather than dispatch in place.
            if (Godot.GodotObject.IsInstanceValid(screen)
                && screen.IsInsideTree()
                && !screen.IsQueuedForDeletion()
                && Runs(screen))
                ((IGameFrameTick)screen).GameFrame();
        }
    }

    private void Collect(Node node)
    {
        if (node != this && node is IGameFrameTick) _screens.Add(node);
        var count = node.GetChildCount();
        for (var i = 0; i < count; i++)
        {
            var child = node.GetChild(i);
            // The clock's own subtree is never searched, so screens placed under the clock are
            // never ticked.
            if (child != this) Collect(child);
        }
    }

    // The process-mode veto the tree would apply, restated over the nodes this
    // class ticks itself.
    private static bool Runs(Node node)
    {
        // The nearest ancestor whose mode is not Inherit decides. If every mode up to the root is
        // Inherit, the screen runs.
        for (var n = node; n is not null; n = n.GetParent())
            switch (n.ProcessMode)
            {
                case ProcessModeEnum.Disabled: return false;
                case ProcessModeEnum.WhenPaused: return false;
                case ProcessModeEnum.Pausable:
                case ProcessModeEnum.Always: return true;
                default: break;   // Inherit: the parent decides
            }
        return true;
    }

    /// <summary>
    /// Per-refresh totals: how many refreshes each game frame was shown for,
    /// and how many game frames were never shown.
    /// </summary>
    private void Account(long advanced)
    {
        _refreshes++;
        if (advanced == 0)
        {
            // Refreshes before the first game frame appears are not attributed to any run.
            if (_run > 0) _run++;
            return;
        }
        // For example, three frames in one refresh means two were never shown.
        if (advanced > 1) _neverShown += advanced - 1;
        // A run of n refreshes lands in bucket n-1, and runs of four or more share the last
        // bucket, so a frame shown for 6 refreshes counts as 4x+.
        if (_run > 0) _shown[(int)Math.Min(_run, _shown.Length) - 1]++;
        _run = 1;
    }

    /// <summary>One line per refresh when logging is on.</summary>
    private void Log(double delta, long advanced)
    {
        var pacing = _pacing is null ? "physics" : _pacing.Behaviour switch
        {
            PacingBehaviour.Vsync => "vsync",
            PacingBehaviour.Every => $"every={_pacing.Every}",
            _ => "accumulate",
        };
        GD.Print($"PACING refresh={_refreshes} delta_ms={(delta * 1000.0):F3} frames={advanced} {pacing} " +
                 $"rate_hz={_pacing?.MeasuredHz ?? 0.0:F2} shown={_run} dropped={_pacing?.Dropped ?? 0}");
    }

    /// <summary>
    /// What the run did with the refreshes it was given.
    /// </summary>
    private void Summarise()
    {
        if (_summarised) return;   // summarise only once
        _summarised = true;
        // This closes the final run, which Account would only resolve when a later frame arrived.
        if (_run > 0) _shown[(int)Math.Min(_run, _shown.Length) - 1]++;
        GD.Print($"PACING SUMMARY: {_refreshes} refreshes, {Frame} game frames, shown 1x {_shown[0]}, 2x {_shown[1]}, 3x {_shown[2]}, " +
                 $"4x+ {_shown[3]}, never shown {_neverShown}, dropped {_pacing?.Dropped ?? 0}, display {_reportedHz:F2} Hz, measured {_pacing?.MeasuredHz ?? 0.0:F3} Hz, {Describe()}");
    }
}
