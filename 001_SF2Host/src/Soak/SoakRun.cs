/*
 * Watches one seeded soak run frame by frame and prints SOAK lines for the conditions it detects:
 * waits longer than HangLimit frames, battles past StallLimit rounds with no result, and over
 * SoftlockLimit presses on an unchanged battle fingerprint. It also flags units drawn facing away
 * from their step and map nodes drawn at or above the nearest window. The host calls Frame every
 * frame and Finish at the end; Frame runs the checks in a fixed order, then lets SoakMonkey press
 * input. A hang, stall or softlock calls Stop, which prints the summary and passes exit code 3, 4
 * or 5 to the quit callback.
 */
using Godot;
using SF2.Core.Battle;
using SF2.Host.Field;
using SF2.Host.Battle;
using SF2.Host.Services;

namespace SF2.Host.Soak;

/// <summary>Oracles for one soak seed: wrong facing, windows drawn under the map, hangs, stalls, and input that no longer changes the frame.</summary>
public sealed class SoakRun
{
    /// <summary>
    /// HangLimit counts frames, StallLimit counts battle rounds, and SoftlockLimit counts monkey
    /// presses since the fingerprint last changed.
    /// </summary>
    private const int HangLimit = 2952;
    private const long StallLimit = 40;
    private const long SoftlockLimit = 100;

    /// <summary>
    /// Accumulates one moving stretch of a unit: for each frame, the step direction and the facing
    /// drawn, plus the count and first position of frames where the two differ.
    /// </summary>
    private sealed class Walk
    {
        private readonly List<(int Direction, int Drawn)> _frames = new();
        public int Wrong;
        public int FirstWrongFrame = -1;
        public int X, Y;
        public bool Steered;

        public int Frames => _frames.Count;
        /// <summary>
        /// Distinct drawn facings in ascending code order, named, e.g. "right/down" for codes 0 and
        /// 3.
        /// </summary>
        public string Drawn => string.Join("/", _frames.Select(f => f.Drawn).Distinct().Order().Select(FacingName));

        public void Add(int direction, int facing, long frame, int x, int y)
        {
            // Diagonal steps arrive as -2 from Direction and are left out, so they count neither
            // as frames nor as wrong.
            if (direction < 0)
            {
                return;
            }
            _frames.Add((direction, facing));
            if (facing == direction)
            {
                return;
            }
            Wrong++;
            if (FirstWrongFrame < 0)
            {
                // Frame and position are kept only for the first mismatch; later mismatches just
                // add to Wrong.
                FirstWrongFrame = (int)frame;
                X = x;
                Y = y;
            }
        }

        /// <summary>A gliding smear draws the whole walk facing one way; a slip shows at the turn - both distinct entries.</summary>
        public string Pattern()
        {
            // Every recorded frame being wrong means the walk never showed its real direction;
            // Wrong cannot exceed the frame count because it only grows on added frames.
            if (Wrong == _frames.Count)
            {
                return "whole-walk:drawn-" + Drawn;
            }
            var patterns = new SortedSet<string>();
            for (int i = 0; i < _frames.Count; i++)
            {
                var (direction, drawn) = _frames[i];
                if (drawn == direction)
                {
                    continue;
                }
                // Each wrong frame is classed by its neighbours: e.g. frames (dir 0, drawn 0) then
                // (dir 3, drawn 0) give late-turn, because the second frame still shows the
                // previous direction; a frame already showing the next frame's new direction gives
                // early-turn.
                if (i == 0)
                {
                    patterns.Add("start-frame");
                }
                else if (_frames[i - 1].Direction != direction && drawn == _frames[i - 1].Direction)
                {
                    patterns.Add("late-turn");
                }
                else if (i + 1 < _frames.Count && _frames[i + 1].Direction != direction && drawn == _frames[i + 1].Direction)
                {
                    patterns.Add("early-turn");
                }
                else
                {
                    patterns.Add("other");
                }
            }
            // SortedSet makes the joined signature independent of order and free of repeats, so
            // walks with the same mix of patterns share one sig.
            return string.Join("+", patterns);
        }
    }

    private readonly SoakMonkey _monkey;
    private readonly int _seed;
    private readonly Action<int> _quit;
    /// <summary>
    /// _stopped ends all checking and input after Stop; _finished keeps Finish from printing twice
    /// when the host also calls it after Stop.
    /// </summary>
    private bool _stopped;
    private bool _finished;
    /// <summary>
    /// Frames spent not ready while _waitKey, the text describing the current place, stayed the
    /// same.
    /// </summary>
    private int _wait;
    private string _waitKey = "";
    /// <summary>
    /// Distinct screen names seen, listed by Finish.
    /// </summary>
    private readonly HashSet<string> _screens = new();
    /// <summary>
    /// Per-signature count of every report, including reports no longer printed.
    /// </summary>
    private readonly Dictionary<string, int> _seen = new();
    /// <summary>
    /// Leader position from the previous frame on the story map; null makes the next frame only
    /// seed it.
    /// </summary>
    private (int X, int Y)? _leaderLast;
    private Walk? _leaderWalk;

    // Progress fingerprint survives between frames: only a change of it, or an accepted press, is movement.
    private string _fingerprint = "";
    /// <summary>
    /// Monkey press total when the fingerprint last changed or input was last not awaited.
    /// </summary>
    private int _pressesAtChange;

    // Battle tracking, scoped to one battle instance.
    private int _battleNumber = -1;
    /// <summary>
    /// Frame on which the current battle began, used for the duration in EndBattle.
    /// </summary>
    private long _battleStart;
    private int _maxRound;
    private string _result = "-";
    private BattleScreen? _battleScreen;

    // Coverage report.
    private int _battles;
    /// <summary>
    /// Distinct battle-scene serials seen; only their count is printed.
    /// </summary>
    private readonly HashSet<int> _scenes = new();
    private int _cutsceneSteps;
    private int _lastCutsceneEvents = -1;
    /// <summary>
    /// Consecutive battle frames with a result set and nothing busy, no cutscene and no battle
    /// scene up.
    /// </summary>
    private int _afterResult;

    public SoakRun(int seed, Action<int> quit)
    {
        _seed = seed;
        _quit = quit;
        _monkey = new SoakMonkey(seed);
        GD.Print($"SOAK START seed={seed} wait-ceiling={HangLimit} round-budget={StallLimit}");
    }

    public void Frame(SoakContext context)
    {
        if (_stopped)
        {
            return;
        }
        // Each check that can call Stop is followed by a _stopped test, so nothing further runs,
        // including monkey input, once quit is requested.
        CheckWait(context);
        if (_stopped)
        {
            return;
        }
        CheckFacing(context);
        CheckField(context);
        // Window order walks the whole node tree, so it is sampled only on every 30th frame.
        if (context.Frame % 30 == 0)
        {
            CheckWindowOrder(context);
        }
        CheckBattle(context);
        if (_stopped)
        {
            return;
        }
        CheckSoftlock(context);
        if (_stopped)
        {
            return;
        }
        _monkey.Frame(context);
    }

    public void Finish(long frames)
    {
        if (_finished)
        {
            return;
        }
        _finished = true;
        // The monkey is released before printing, and a battle still open is closed with reason
        // run-ended.
        _monkey.Release();
        EndBattle(frames, "run-ended");
        GD.Print($"SOAK END seed={_seed} frames={frames} presses " +
            $"{string.Join(" ", _monkey.Presses.Select(p => $"{p.Key}={p.Value}"))} " +
            $"battles={_battles} scenes={_scenes.Count} cutscene-steps={_cutsceneSteps} " +
            $"screens [{string.Join(",", _screens.Order())}]");
        foreach (var (sig, n) in _seen.OrderBy(s => s.Key))
        {
            GD.Print($"SOAK COUNT sig={sig} n={n}");
        }
    }

    private void Report(string kind, string sig, string detail, SoakContext context)
    {
        _seen[sig] = _seen.GetValueOrDefault(sig) + 1;
        // Only the first three reports of a signature print; Finish still prints the full counts.
        if (_seen[sig] > 3)
        {
            return;
        }
        GD.Print($"SOAK {kind} sig={sig} seed={_seed} frame={context.Frame} {Place(context)} last={_monkey.Last} {detail}");
    }

    /// <summary>
    /// Battle screens describe the position from the probe, with cutscene -1 when none is up; other
    /// screens use Screen, Mode and Where.
    /// </summary>
    private static string Place(SoakContext context) => context.Probe is { } p
        ? $"screen=Battle mode={context.Mode} battle={p.Battle} round={p.Round} actor={p.Actor} stage={p.Stage} field={p.FieldMode} scene={p.SceneSerial} cutscene={(p.CutsceneUp ? p.CutsceneEvents : -1)} busy={p.Busy} phase={p.Phase} scene-info={p.Scene}"
        : $"screen={context.Screen} mode={context.Mode} {context.Where}";

    private void CheckWait(SoakContext context)
    {
        _screens.Add(context.Screen.ToString());
        bool done;
        string place;
        if (context.Probe is { } p)
        {
            // In battle, ready means a shown cutscene is waiting, or, with no cutscene, input is
            // ready and nothing is busy.
            done = p.CutsceneUp ? p.CutsceneWaiting : p.InputReady && !p.Busy;
            place = $"battle {p.Battle} actor {p.Actor} cutscene {(p.CutsceneUp ? p.CutsceneEvents : -1)}";
        }
        else
        {
            done = context.Ready;
            place = $"{context.Screen} {context.Where}";
        }
        // Being ready or reaching a new place restarts the count; a new place that is not ready
        // counts from 1 after the increment below.
        if (done || place != _waitKey)
        {
            _waitKey = place;
            _wait = 0;
            if (done)
            {
                return;
            }
        }
        if (++_wait <= HangLimit)
        {
            return;
        }
        // A hang is classed as cutscene first, then battle scene with its kind, then turn when
        // busy, then the battle stage; off battle it is the screen name.
        string what = context.Probe is { } bad
            ? bad.CutsceneUp ? "cutscene" : bad.SceneSerial >= 0 ? "battlescene:" + bad.SceneKind : bad.Busy ? "turn" : $"battle-{bad.Stage}"
            : context.Screen.ToString();
        Report("HANG", "HANG:" + what, $"frames={_wait} ceiling={HangLimit}", context);
        Stop(context, 3);
    }

    private void Stop(SoakContext context, int code)
    {
        _stopped = true;
        Finish(context.Frame);
        _quit(code);
    }

    private void CheckFacing(SoakContext context)
    {
        // Facing is only checked on a battle screen with a probe; elsewhere every open walk is
        // ended and last positions are dropped, so the next battle starts clean.
        if (context.Battle is { } screen && context.Probe is { } probe)
        {
            var present = new HashSet<int>();
            foreach (var unit in screen.SoakUnits())
            {
                present.Add(unit.Combatant);
                // During a cutscene walks are neither extended nor ended, but the last position
                // still updates below, so resuming does not read as a jump.
                if (_lastPixel.TryGetValue(unit.Combatant, out var previous) && !probe.CutsceneUp)
                {
                    int dx = unit.X - previous.X, dy = unit.Y - previous.Y;
                    // A still unit ends its walk only when it is also not flagged Moving, so a
                    // still frame inside a move keeps the walk open.
                    if (dx == 0 && dy == 0)
                    {
                        if (!unit.Moving)
                        {
                            EndWalk(unit.Combatant, context);
                        }
                    }
                    else if (Math.Abs(dx) > 8 || Math.Abs(dy) > 8)
                    {
                        // A warp, not a step.
                        EndWalk(unit.Combatant, context);
                    }
                    else
                    {
                        if (!_walks.TryGetValue(unit.Combatant, out var walk))
                        {
                            _walks[unit.Combatant] = walk = new Walk();
                        }
                        walk.Steered |= unit.Steered;
                        // Direction maps one-axis steps to facing codes: (2, 0) gives 0, (0, -1)
                        // gives 1, (-1, 0) gives 2, (0, 3) gives 3; a diagonal such as (1, 1)
                        // gives -2, which Add drops.
                        walk.Add(Direction(dx, dy), unit.Facing, context.Frame, unit.X, unit.Y);
                    }
                }
                _lastPixel[unit.Combatant] = (unit.X, unit.Y);
            }
            // ToList copies the keys first because EndWalk removes entries from _walks.
            foreach (int gone in _walks.Keys.Where(k => !present.Contains(k)).ToList())
            {
                EndWalk(gone, context);
            }
            return;
        }
        foreach (int gone in _walks.Keys.ToList())
        {
            EndWalk(gone, context);
        }
        _lastPixel.Clear();
    }

    private readonly Dictionary<int, (int X, int Y)> _lastPixel = new();
    private readonly Dictionary<int, Walk> _walks = new();

    /// <summary>Facing code of a one-axis step; a diagonal step has none.</summary>
    private static int Direction(int dx, int dy) => (dx, dy) switch
    {
        (0, 0) => 3, (> 0, 0) => 0, (0, > 0) => 3, (< 0, 0) => 2, (0, < 0) => 1, _ => -2,
    };

    /// <summary>Called only at rest (or on disappearance), so a standing stop can end a walk that never moved.</summary>
    private void EndWalk(int combatant, SoakContext context)
    {
        // Walks with no wrong frame end silently; the signature separates steered from walked
        // units and adds the mismatch pattern.
        if (!_walks.Remove(combatant, out var walk) || walk.Wrong == 0)
        {
            return;
        }
        Report("FACING", "FACING:battle:" + (walk.Steered ? "steered" : "walked") + ":" + walk.Pattern(),
            $"unit={combatant} moving-frames={walk.Frames} wrong-frames={walk.Wrong} first-wrong-frame={walk.FirstWrongFrame} at={walk.X},{walk.Y} drawn={walk.Drawn}", context);
    }

    private static string FacingName(int facing) => facing switch { 0 => "right", 1 => "up", 2 => "left", 3 => "down", _ => facing.ToString() };

    private void CheckField(SoakContext context)
    {
        var map = context.Screen == SoakScreen.Story && context.Probe is null
            ? FindStoryMap(context.Root) : null;
        // Leader facing is only checked on a visible story map under a FieldScreen, outside battle
        // and while no field script runs; otherwise the walk ends and the next frame reseeds.
        if (map?.Presentation is not { } presentation || AnyScriptRunning(context.Root))
        {
            EndLeaderWalk(context);
            _leaderLast = null;
            return;
        }
        // Presentation(0) gives the leader's x, y and facing; the walk records x and y shifted
        // right by 4, i.e. divided by 16.
        var (px, py, facing) = presentation(0);
        if (_leaderLast is not { } last)
        {
            _leaderLast = (px, py);
            return;
        }
        _leaderLast = (px, py);
        int dx = px - last.X, dy = py - last.Y;
        if (dx == 0 && dy == 0)
        {
            EndLeaderWalk(context);
        }
        else if (Math.Abs(dx) > 128 || Math.Abs(dy) > 128)
        {
            // A jump of over 128 on either axis ends the walk instead of recording a step.
            EndLeaderWalk(context);
        }
        else
        {
            (_leaderWalk ??= new Walk()).Add(Direction(dx, dy), facing, context.Frame, px >> 4, py >> 4);
        }
    }

    private void EndLeaderWalk(SoakContext context)
    {
        var walk = _leaderWalk;
        _leaderWalk = null;
        if (walk is null || walk.Wrong == 0)
        {
            return;
        }
        Report("FACING", "FACING:field:leader:" + walk.Pattern(),
            $"moving-frames={walk.Frames} wrong-frames={walk.Wrong} first-wrong-frame={walk.FirstWrongFrame} at={walk.X},{walk.Y} drawn={walk.Drawn}", context);
    }

    /// <summary>
    /// Returns the first visible MapView whose parent is a FieldScreen, in the pre-order of Nodes.
    /// </summary>
    private static MapView? FindStoryMap(Node root)
    {
        foreach (var node in Nodes(root))
        {
            if (node is MapView map && map.Visible && map.GetParent() is FieldScreen)
            {
                return map;
            }
        }
        return null;
    }

    private static bool AnyScriptRunning(Node root)
    {
        foreach (var node in Nodes(root))
        {
            if (node is FieldScriptPlayer player && player.Running)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Yields the node and then every descendant depth-first, each parent before its children, in
    /// child order.
    /// </summary>
    private static IEnumerable<Node> Nodes(Node node)
    {
        yield return node;
        for (int i = 0, n = node.GetChildCount(); i < n; i++)
        {
            foreach (var child in Nodes(node.GetChild(i)))
            {
                yield return child;
            }
        }
    }

    private void CheckWindowOrder(SoakContext context)
    {
        // Draw order is canvas layer, then effective z_index: an item's own value is relative to its parent.
        var windows = new List<CanvasItem>();
        var map = new List<CanvasItem>();
        foreach (var node in Nodes(context.Root))
        {
            switch (node)
            {
                // Script players and field menus count as windows only while their window or menu
                // is up; a ServiceScreen counts whenever it is visible in the tree.
                case FieldScriptPlayer p when p.SoakWindowUp:
                case FieldMenuScreen m when m.Open:
                case ServiceScreen s:
                    if (((CanvasItem)node).IsVisibleInTree())
                    {
                        windows.Add((CanvasItem)node);
                    }
                    break;
                // Map content is every visible CanvasItem below a visible MapView, or every
                // visible Sprite2D under a visible battle map root; the battle's own window nodes
                // are added without a visibility test.
                case MapView world when world.IsVisibleInTree():
                    foreach (var item in Nodes(world))
                    {
                        if (item is CanvasItem { Visible: true } ci && item != world && ci.IsVisibleInTree())
                        {
                            map.Add(ci);
                        }
                    }
                    break;
                case BattleScreen battle when battle.IsVisibleInTree():
                    foreach (var item in Nodes(battle.SoakMapRoot))
                    {
                        if (item is Sprite2D { Visible: true } ci && ci.IsVisibleInTree())
                        {
                            map.Add(ci);
                        }
                    }
                    windows.AddRange(battle.SoakWindowNodes);
                    break;
            }
        }
        if (windows.Count == 0 || map.Count == 0)
        {
            return;
        }
        // MinBy picks the window with the smallest (layer, z) key; tuple comparison orders by
        // layer first, then z.
        var nearest = windows.Select(w => (Window: w, Key: DrawKey(w))).MinBy(w => w.Key);
        foreach (var item in map)
        {
            var key = DrawKey(item);
            // A map item below the window key passes, while an equal or higher key is reported;
            // e.g. against window (1, 0), map item (0, 500) passes but (1, 0) is reported. Only
            // the first offender per check is reported.
            if (key.CompareTo(nearest.Key) < 0)
            {
                continue;
            }
            Report("ZORDER", "ZORDER:" + nearest.Window.GetType().Name + ":" + MapPart(item),
                $"window={nearest.Window.GetType().Name} layer/z={nearest.Key.Layer}/{nearest.Key.Z} map-node={item.GetPath()} layer/z={key.Layer}/{key.Z}", context);
            return;
        }
    }

    /// <summary>
    /// Non-centered sprites are named by their own z, other nodes by whether their z reaches 200.
    /// </summary>
    private static string MapPart(CanvasItem node) => node is Sprite2D { Centered: false }
        ? $"plane-z{node.ZIndex}"
        : node.ZIndex < 200 ? "sprite" : "high-layer-sprite";

    private static (int Layer, int Z) DrawKey(CanvasItem item)
    {
        int z = item.ZIndex;
        // Walks upward while each item is relative to its parent, adding the parent's ZIndex: z 2
        // (relative) under a parent with z 10 (relative) under a grandparent with z 5 (not
        // relative) gives 2 + 10 + 5 = 17.
        for (Node node = item; node is CanvasItem { ZAsRelative: true } ci && ci.GetParent() is CanvasItem parent; node = parent)
        {
            z += parent.ZIndex;
        }
        // Layer is that of the nearest CanvasLayer ancestor, or 0 if there is none.
        int layer = 0;
        for (var node = item.GetParent(); node is not null; node = node.GetParent())
        {
            if (node is CanvasLayer canvas)
            {
                layer = canvas.Layer;
                break;
            }
        }
        return (layer, z);
    }

    /// <summary>Progress is a changed fingerprint or an accepted press; the monkey owns the pacing, so no clock rations it.</summary>
    private void CheckSoftlock(SoakContext context)
    {
        // Leaving battle clears the fingerprint, so the first battle frame always counts as a
        // change.
        if (context.Probe is not { } p)
        {
            _fingerprint = "";
            return;
        }
        string print = $"{p.Stage} {p.Actor} {p.FieldMode} {p.MenuSelection} {p.ActorCell} {p.SceneSerial} {p.CutsceneEvents} {p.Round} {p.Phase} {p.Result} {p.Busy}";
        bool waiting = p.CutsceneUp ? p.CutsceneWaiting : p.InputReady && !p.Busy;
        // Any change, or a frame where input is not awaited, resets the press baseline; only
        // presses made while waiting on an unchanged state count toward the limit.
        if (print != _fingerprint || !waiting)
        {
            _fingerprint = print;
            _pressesAtChange = _monkey.Total;
            return;
        }
        int stalled = _monkey.Total - _pressesAtChange;
        // E.g. a baseline of 200 presses and a total of 301 gives 101, the first value over the
        // limit of 100.
        if (stalled <= SoftlockLimit)
        {
            return;
        }
        Report("SOFTLOCK", $"SOFTLOCK:battle:{p.Stage}:{p.FieldMode}{(p.CutsceneUp ? ":cutscene" : "")}", $"presses={stalled} budget={SoftlockLimit}", context);
        Stop(context, 5);
    }

    private void CheckBattle(SoakContext context)
    {
        if (context.Probe is not { } p)
        {
            if (_battleNumber >= 0)
            {
                EndBattle(context.Frame, "screen-left");
            }
            return;
        }
        // A new battle is a change of battle number or of BattleScreen instance; the previous one
        // is closed first, so its end line precedes the new start line.
        if (_battleNumber < 0 || p.Battle != _battleNumber || !ReferenceEquals(context.Battle, _battleScreen))
        {
            if (_battleNumber >= 0)
            {
                EndBattle(context.Frame, "screen-left");
            }
            _battleNumber = p.Battle;
            _battleScreen = context.Battle;
            _battleStart = context.Frame;
            _battles++;
            _maxRound = 0;
            GD.Print($"SOAK BATTLE start battle={p.Battle} frame={context.Frame} allies={p.AlliesActive} enemies={p.EnemiesActive}");
        }
        if (p.SceneSerial >= 0)
        {
            _scenes.Add(p.SceneSerial);
        }
        // A cutscene step is any change of event count while a cutscene is up; storing -1 when
        // none is up makes the first count of the next cutscene a step too.
        if (p.CutsceneUp && p.CutsceneEvents != _lastCutsceneEvents)
        {
            _cutsceneSteps++;
        }
        _lastCutsceneEvents = p.CutsceneUp ? p.CutsceneEvents : -1;
        _maxRound = Math.Max(_maxRound, p.Round);
        _result = p.Result;
        // Counting resets whenever no result is set or anything is still playing, so only an idle
        // frame after a decision adds one.
        _afterResult = p.Result == "-" || p.Busy || p.CutsceneUp || p.SceneSerial >= 0 ? 0 : _afterResult + 1;
        if (_afterResult > HangLimit)
        {
            Report("HANG", "HANG:after-result:" + context.Mode, $"frames={_afterResult} ceiling={HangLimit} result={p.Result}", context);
            Stop(context, 3);
            return;
        }
        // A round number above 40 with the result still "-" is a stall.
        if (p.Round > StallLimit && p.Result == "-")
        {
            // Rounds with no decision at all.
            Report("STALL", $"STALL:battle{p.Battle}", $"rounds={p.Round} budget={StallLimit} allies={p.AlliesActive} enemies={p.EnemiesActive}", context);
            Stop(context, 4);
        }
    }

    private void EndBattle(long frame, string why)
    {
        // Does nothing when no battle is open, so Finish and screen changes may both call it.
        if (_battleNumber < 0)
        {
            return;
        }
        GD.Print($"SOAK BATTLE end battle={_battleNumber} frame={frame} frames={frame - _battleStart} rounds={_maxRound} result={_result} ({why})");
        // Clearing the number and screen makes the next probe frame start a new battle in
        // CheckBattle.
        _battleNumber = -1;
        _battleScreen = null;
    }
}
