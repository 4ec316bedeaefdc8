using System.Globalization;
using System.Text;

namespace SF2.Host.Field;

/// <summary>
/// Per-frame capture of the field scene, written to <see cref="Path"/> in the
/// `scene-trace v1` format. The writer keeps just the anchor-to-end window;
/// a null path disables capture (no file, no cost).
/// </summary>
internal static class SceneTrace
{
    public static readonly string? Path;

    /// <summary>
    /// Frame of the `anchor script` line. It is null until Start, and while it is null markers are
    /// dropped and Flush writes nothing.
    /// </summary>
    private static long? _origin;
    private static bool _closed;
    /// <summary>
    /// The owner whose anchor/end markers this trace writes.
    /// </summary>
    private static object? _playback;

    private static readonly List<(long F, string S)> _lines = [];
    /// <summary>
    /// Entity rows keyed (frame, slot), so repeated rows of one slot within
    /// a frame collapse here.
    /// </summary>
    private static readonly SortedDictionary<(long F, int Slot), (bool Vm, string S)> _ents = [];
    private static readonly SortedDictionary<long, string> _cams = [];
    private static readonly SortedDictionary<long, string> _fades = [];
    private static readonly SortedDictionary<long, string> _quakes = [];
    /// <summary>
    /// Sound starts; those before the origin are dropped on flush.
    /// </summary>
    private static readonly List<(long F, string S)> _sounds = [];

    public static string Press { get; set; } = "?";

    public static bool On => Path is not null;

    /// <summary>
    /// Whether rows are still taken: capture is on and End or Refused has not closed it.
    /// </summary>
    private static bool Capturing => On && !_closed;

    /// <summary>
    /// An owner takes the trace when it is the <see cref="Wanted"/>-th
    /// distinct owner seen; only that owner writes script markers.
    /// </summary>
    public static bool Owns(object owner)
    {
        // Once closed, even the owner is refused, so no start, marker or end is taken after End or
        // Refused.
        if (!Capturing) return false;
        if (!_seen.Any(o => o == owner)) _seen.Add(owner);
        // Until an owner is chosen, any caller arriving while exactly Wanted distinct owners have
        // been seen becomes it. Once set, it never changes.
        _playback ??= _seen.Count == Wanted ? owner : null;
        return _playback == owner;
    }

    /// <summary>
    /// The owned playback's script began: the origin frame and its
    /// `anchor script` line.
    /// </summary>
    public static void Start(object owner, long frame)
    {
        // Only the first start sets the origin; a repeated start is ignored.
        if (!Owns(owner) || _origin is not null) return;
        _origin = frame;
        _lines.Add((frame, "anchor script"));
    }

    /// <summary>
    /// A marker line, written once the capture window is open.
    /// </summary>
    public static void Anchor(object owner, long frame, string what)
    {
        if (!Owns(owner) || _origin is null) return;
        _lines.Add((frame, "anchor " + what));
    }

    /// <summary>
    /// A scene construct the engine refused: the capture closes on it.
    /// Before the origin only the header and the refusal are written.
    /// </summary>
    public static void Refused(object owner, long frame, string construct)
    {
        if (!Owns(owner)) return;
        var line = "anchor refused " + construct;
        if (_origin is not null)
            _lines.Add((frame, line));
        else if (Path is not null)
            File.WriteAllText(Path,
                $"# scene-trace v1 host press={Press}\nf0 {line}\n");
        _closed = true;   // later events of this host neither capture nor flush
        // Without an origin Flush returns at once, so the two-line file written above is what
        // stays.
        Flush();
    }

    /// <summary>
    /// The anchored script reached its end. Nothing after this point is
    /// captured, so the file holds the anchor-to-end window.
    /// </summary>
    public static void End(object owner, long frame)
    {
        if (!Owns(owner) || _origin is null) return;
        _lines.Add((frame, "anchor end"));
        // Closed before flushing so no later event lands in the window. Flush itself ignores the
        // flag.
        _closed = true;
        Flush();
    }

    /// <summary>
    /// A sound start: `word` as four hex digits, then `kind`.
    /// </summary>
    public static void Sound(long frame, int word, string kind)
    {
        if (!Capturing) return;
        // X4 pads to at least four digits: word 26 gives `snd 001A`.
        _sounds.Add((frame, string.Create(CultureInfo.InvariantCulture, $"snd {word:X4} {kind}")));
    }

    /// <summary>
    /// One captured entity row; `flagsB` null is written as `-`.
    /// </summary>
    public static void Entity(
        long frame, int slot, bool vm, int x, int y, int facing, int counter,
        int sprite, int? flagsB, int layer, bool onscreen)
    {
        if (!Capturing) return;
        // A row already captured for this (frame, slot) is replaced only by a vm row.
        if (!vm && _ents.ContainsKey((frame, slot))) return;
        // A vm row always overwrites, even an earlier vm row of the same slot. flagsB 10 prints as
        // `0A`.
        _ents[(frame, slot)] = (vm, string.Create(CultureInfo.InvariantCulture,
            $"ent {slot} x={x} y={y} facing={facing} " +
            $"counter={counter} sprite={sprite} flagsA=- flagsB={(flagsB is { } f ? f.ToString("X2", CultureInfo.InvariantCulture) : "-")} " +
            $"layer={layer} onscreen={(onscreen ? 1 : 0)}"));
    }

    /// <summary>
    /// Field camera position; one row per frame, the last write wins.
    /// </summary>
    public static void Camera(long frame, int x, int y)
    {
        if (Capturing) _cams[frame] = string.Create(CultureInfo.InvariantCulture, $"cam {x} {y}");
    }

    /// <summary>
    /// Event fade setting and counter; one row per frame, the last write wins.
    /// </summary>
    public static void Fade(long frame, int setting, int counter)
    {
        if (Capturing)
            _fades[frame] = string.Create(CultureInfo.InvariantCulture,
                $"fade setting={setting} counter={counter} mask=-");
    }

    /// <summary>
    /// Field quake amplitude; one row per frame, the last write wins.
    /// </summary>
    public static void Quake(long frame, int amplitude)
    {
        if (Capturing) _quakes[frame] = string.Create(CultureInfo.InvariantCulture, $"quake {amplitude}");
    }

    /// <summary>
    /// Compared with the distinct-owner count after the caller is added, so the first owner counts
    /// as 1.
    /// </summary>
    private static readonly int Wanted;
    private static readonly List<object> _seen = [];

    public static void Flush()
    {
        // Nothing is written before Start has set an origin. Every flush rewrites the whole file.
        if (Path is not { } path || _origin is not { } o) return;
        // Every unit in one timeline, ordered (frame, write order); frames
        // are written relative to the origin, and sounds before it drop.
        var lines = new List<(long F, int O, string S)>();
        // Write order breaks ties within a frame, so the order of these loops fixes the line order
        // there: markers, sounds, entities by slot, camera, fade, quake.
        int order = 0;
        foreach (var (frame, line) in _lines) lines.Add((frame, order++, line));
        foreach (var (frame, line) in _sounds)
            if (frame >= o) lines.Add((frame, order++, line));
        foreach (var ((frame, _), (_, line)) in _ents)
            lines.Add((frame, order++, line));
        foreach (var (frame, line) in _cams) lines.Add((frame, order++, line));
        foreach (var (frame, line) in _fades) lines.Add((frame, order++, line));
        foreach (var (frame, line) in _quakes) lines.Add((frame, order++, line));
        var sb = new StringBuilder(
            $"# scene-trace v1 host press={Press}\n");
        // Frames print relative to the origin: frame 1205 with origin 1200 gives `f5`.
        foreach (var (frame, _, line) in lines.OrderBy(l => l.F).ThenBy(l => l.O))
            sb.Append('f').Append((frame - o).ToString(CultureInfo.InvariantCulture))
              .Append(' ').Append(line).Append('\n');
        File.WriteAllText(path, sb.ToString());
    }
}
