/*
 * Times named phases. Start/End pairs accumulate a count, total and maximum per name, which Flush
 * prints and clears, and, when Frames is set, per-frame sums, which FrameLine prints and clears.
 * Flush also prints garbage-collector figures as differences from the previous flush. IsFlushFrame
 * says which frames should flush. Measure and Time print one elapsed figure directly instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Godot;

namespace SF2.Host;

/// <summary>Per-phase wall-time counters and GC figures, printed while enabled.</summary>
public static class Perf
{
        /// <summary>
        /// The gc line divides allocated bytes by this, which matches a per-frame average only when
        /// Flush runs every FlushFrames frames, as IsFlushFrame gates it.
        /// </summary>
        const int FlushFrames = 120;

    private static readonly Dictionary<string, (int Count, double Total, double Max)> Counts = new();
    private static readonly Dictionary<string, double> FrameCounts = new();
    private static readonly StringBuilder Line = new(256);
    private static readonly bool _web = OS.HasFeature("web");
    private static int _frameGen0;
    private static int _frameGen1;
    private static int _frameGen2;
    /// <summary>
    /// -1 means no baseline yet, so the first Flush only records figures.
    /// </summary>
    private static long _lastAllocated = -1;
    private static int _lastGen0;
    private static int _lastGen1;
    private static int _lastGen2;
    private static TimeSpan _lastPause;
    /// <summary>
    /// Cleared permanently once a GC query throws one of the caught exception types.
    /// </summary>
    private static bool _gcCounters = true;

    public static bool Enabled { get; set; }

    /// <summary>Line per frame: every phase summed over the whole frame, GC collections since the last frame, and the page clock.</summary>
    public static bool Frames { get; set; }

    /// <summary>When disposed it prints the milliseconds since creation under <paramref name="what"/>.</summary>
    public static Span Measure(string what) => new(what);

    /// <summary>
    /// A zero timestamp marks a disabled timer, and End drops it.
    /// </summary>
    public static long Start() => Enabled ? Stopwatch.GetTimestamp() : 0;

    public static T Time<T>(string what, Func<T> work) { using (Measure(what)) return work(); }
    public static void Time(string what, Action work) { using (Measure(what)) work(); }

    public static void End(string name, long start)
    {
        // A timer started while disabled is dropped even if Enabled has since turned on.
        if (start == 0) return;
        // Example: 5,000 ticks at a Frequency of 10,000,000 give 0.5 ms.
        double ms = Milliseconds(Stopwatch.GetTimestamp() - start);
        (int count, double total, double max) = Counts.GetValueOrDefault(name);
        // Example: an entry of (2, 3.0, 2.0) followed by a 0.5 ms run becomes (3, 3.5, 2.0).
        Counts[name] = (count + 1, total + ms, Math.Max(max, ms));
        if (Frames) FrameCounts[name] = FrameCounts.GetValueOrDefault(name) + ms;
    }

    public static void FrameLine(long frame)
    {
        if (!Enabled) return;
        // Clearing here keeps per-frame sums from piling up while frame lines are off.
        if (!Frames) { FrameCounts.Clear(); return; }
        int gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2);
        Line.Clear();
        // The line is numbered frame - 1, one below the frame passed in.
        Line.Append("SF2 PERF frame n=").Append(frame - 1);
        foreach ((string name, double ms) in FrameCounts) Line.Append(' ').Append(name).Append('=').Append(ms.ToString("F2", CultureInfo.InvariantCulture));
        // Counts are differences from the previous FrameLine; the first line counts from zero.
        Line.Append(" gen0=").Append(gen0 - _frameGen0).Append(" gen1=").Append(gen1 - _frameGen1).Append(" gen2=").Append(gen2 - _frameGen2);
        // On the web build only, the page's performance.now() clock is read through JavaScript.
        if (_web) Line.Append(" page=").Append(JavaScriptBridge.Eval("performance.now()").AsDouble().ToString("F1", CultureInfo.InvariantCulture));
        GD.Print(Line.ToString());
        FrameCounts.Clear();
        _frameGen0 = gen0; _frameGen1 = gen1; _frameGen2 = gen2;
    }

    public static void Flush()
    {
        if (!Enabled) return;
        // Every entry has count of at least 1, because End always adds one, so the average never
        // divides by zero.
        foreach ((string name, (int count, double total, double max)) in Counts)
            GD.Print($"SF2 PERF frame {name} n={count} avg={total / count:F2} max={max:F2}");
        Counts.Clear();
        if (_gcCounters)
        {
            try
            {
                long allocated = GC.GetTotalAllocatedBytes();
                long heap = GC.GetTotalMemory(false);
                int gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2);
                TimeSpan pause = GC.GetTotalPauseDuration();
                // Example: 2,400,000 bytes allocated since the last flush prints alloc=20000.
                if (_lastAllocated >= 0)
                    GD.Print($"SF2 PERF frame gc n={FlushFrames} alloc={(allocated - _lastAllocated) / FlushFrames} heap={heap} gen0={gen0 - _lastGen0} " +
                        $"gen1={gen1 - _lastGen1} gen2={gen2 - _lastGen2} pause={(pause - _lastPause).TotalMilliseconds:F2}");
                _lastAllocated = allocated; _lastGen0 = gen0; _lastGen1 = gen1; _lastGen2 = gen2; _lastPause = pause;
            }
            catch (Exception thrown) when (thrown is PlatformNotSupportedException or NotSupportedException or NotImplementedException)
            {
                _gcCounters = false;
                GD.Print("SF2 PERF gc: not available here (" + thrown.GetType().Name + ")");
            }
        }
    }

    /// <summary>
    /// Frame 0 also counts as a flush frame.
    /// </summary>
    public static bool IsFlushFrame(long frame) => Enabled && frame % FlushFrames == 0;

    private static double Milliseconds(long ticks) => (double)ticks * 1000 / Stopwatch.Frequency;

    /// <summary>Disposing it prints the elapsed time under its label.</summary>
    public readonly struct Span : IDisposable
    {
        private readonly string _what;
        private readonly long _start;

        /// <summary>
        /// Enabled is read once here; changing it before Dispose does not affect this span.
        /// </summary>
        internal Span(string what) { _what = what; _start = Enabled ? Stopwatch.GetTimestamp() : 0; }

        public void Dispose()
        {
            if (_start != 0) GD.Print($"SF2 PERF {_what} {Milliseconds(Stopwatch.GetTimestamp() - _start):F1}");
        }
    }
}
