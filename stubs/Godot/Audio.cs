// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: audio (AudioStreamGenerator and its playback as a ring buffer,
// AudioStreamPlayer, AudioServer's bus mute). Nothing is played.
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
/// frames; nothing plays them here, so none leave the ring.
/// </summary>
public class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
    private readonly Vector2[] _ring;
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

    /// <summary>The frames in the ring: all that were pushed, as none leave it.</summary>
    private int Queued => _write;
}

/// <summary>A node that plays a stream.</summary>
public class AudioStreamPlayer : Node
{
    private AudioStreamPlayback? _playback;

    /// <summary>The stream played.</summary>
    public AudioStream? Stream { get; set; }

    /// <summary>Plays when the node enters the tree.</summary>
    public bool Autoplay { get; set; }

    /// <summary>Starts a fresh playback of <see cref="Stream"/>.</summary>
    public void Play() => _playback = Stream?.InstantiatePlayback();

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
    /// <summary>Mutes or unmutes a bus (0 is the master bus); nothing is played here.</summary>
    public static void SetBusMute(int busIdx, bool enable)
    {
    }
}
