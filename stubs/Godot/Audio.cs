// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: audio (AudioStreamGenerator and its playback as a ring buffer that the
// runner drains, AudioStreamPlayer, AudioServer's bus mute). Nothing is played.
namespace Godot;

/// <summary>A source of sound.</summary>
public class AudioStream : Resource
{
    /// <summary>A new playback of this stream (null for a stream the stand-in cannot play).</summary>
    internal virtual AudioStreamPlayback? InstantiatePlayback() => null;
}

/// <summary>A stream whose frames the program pushes itself.</summary>
public class AudioStreamGenerator : AudioStream
{
    /// <summary>Frames a second.</summary>
    public float MixRate { get; set; } = 44100f;

    /// <summary>The buffer's length in seconds; the ring holds the nearest power of two of frames at or above
    /// MixRate × BufferLength.</summary>
    public float BufferLength { get; set; } = 0.5f;

    /// <inheritdoc/>
    internal override AudioStreamPlayback InstantiatePlayback() => new AudioStreamGeneratorPlayback((int)(MixRate * BufferLength));
}

/// <summary>A stream being played.</summary>
public class AudioStreamPlayback : RefCounted
{
}

/// <summary>
/// The playback of an <see cref="AudioStreamGenerator"/>: a ring of stereo frames. The host pushes
/// frames; the runner takes them out with <see cref="Drain"/> at the mix rate, as the engine's mixer would.
/// </summary>
public class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
    private readonly Vector2[] _ring;
    private int _read;
    private int _write;

    /// <summary>A ring of the nearest power of two of frames at or above <paramref name="frames"/>.</summary>
    internal AudioStreamGeneratorPlayback(int frames)
    {
        int size = 1;
        while (size < frames) size <<= 1;
        _ring = new Vector2[size];
    }

    /// <summary>Frames that can be pushed now: the ring's size less one, less the frames queued.</summary>
    public int GetFramesAvailable()
    {
        lock (_ring) return _ring.Length - 1 - Queued;
    }

    /// <summary>True when <paramref name="amount"/> frames fit.</summary>
    public bool CanPushBuffer(int amount) => GetFramesAvailable() >= amount;

    /// <summary>Pushes one frame; false when the ring is full.</summary>
    public bool PushFrame(Vector2 frame) => PushBuffer(new ReadOnlySpan<Vector2>(in frame));

    /// <summary>Pushes every frame, or none (false) when they do not all fit.</summary>
    public bool PushBuffer(Vector2[] frames) => PushBuffer(frames.AsSpan());

    /// <summary>Pushes every frame, or none (false) when they do not all fit.</summary>
    public bool PushBuffer(ReadOnlySpan<Vector2> frames)
    {
        lock (_ring)
        {
            if (_ring.Length - 1 - Queued < frames.Length) return false;
            foreach (Vector2 frame in frames)
            {
                _ring[_write] = frame;
                _write = (_write + 1) & (_ring.Length - 1);
            }
            return true;
        }
    }

    /// <summary>The runner's hook: takes up to <paramref name="into"/>.Length queued frames out, oldest
    /// first, and returns how many it took.</summary>
    public int Drain(Span<Vector2> into)
    {
        lock (_ring)
        {
            int count = Math.Min(into.Length, Queued);
            for (int i = 0; i < count; i++)
            {
                into[i] = _ring[_read];
                _read = (_read + 1) & (_ring.Length - 1);
            }
            return count;
        }
    }

    private int Queued => (_write - _read) & (_ring.Length - 1);
}

/// <summary>A node that plays a stream.</summary>
public class AudioStreamPlayer : Node
{
    private AudioStreamPlayback? _playback;

    /// <summary>The stream played.</summary>
    public AudioStream? Stream { get; set; }

    /// <summary>Plays when the node enters the tree.</summary>
    public bool Autoplay { get; set; }

    /// <summary>True between <see cref="Play"/> and <see cref="Stop"/>.</summary>
    public bool Playing => _playback is not null;

    /// <summary>Starts a fresh playback of <see cref="Stream"/>.</summary>
    public void Play(float fromPosition = 0f) => _playback = Stream?.InstantiatePlayback();

    /// <summary>Stops, dropping the playback.</summary>
    public void Stop() => _playback = null;

    /// <summary>The current playback (null, with an error, before <see cref="Play"/>).</summary>
    public AudioStreamPlayback GetStreamPlayback()
    {
        if (_playback is null) GD.PushError("Player is inactive. Call play() before requesting get_stream_playback().");
        return _playback!;
    }

    /// <inheritdoc/>
    private protected override void EnteredTree()
    {
        if (Autoplay) Play();
    }
}

/// <summary>The audio buses.</summary>
public static class AudioServer
{
    private static readonly HashSet<int> Muted = new();

    /// <summary>Mutes or unmutes a bus (0 is the master bus).</summary>
    public static void SetBusMute(int busIdx, bool enable)
    {
        if (enable) Muted.Add(busIdx);
        else Muted.Remove(busIdx);
    }

    /// <summary>True while the bus is muted.</summary>
    public static bool IsBusMute(int busIdx) => Muted.Contains(busIdx);
}
