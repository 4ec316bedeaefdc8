using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Sound;

namespace SF2.Host.Audio;

/// <summary>
/// Runs the Cube Wiz sound driver once per game frame, hands it the queued sound commands and
/// pushes the rendered samples to an audio stream generator, keeping the generator's buffer steady.
/// </summary>
public sealed partial class AudioService : Node, IGameFrameTick
{
    public const int SampleRate = 48_000;

    /// <summary>
    /// At 48,000 Hz, 800 frames make one sixtieth of a second, so one block matches one game frame.
    /// </summary>
    private const int FramesPerBlock = 800;
    private const int QueueSlots = 4;
    private const int MusicStackSlots = 10;
    private const byte WaitForMusicEnd = 240;
    private const byte PlayPreviousMusic = 251;
    private const int LastMusicIndex = 64;
    /// Frames after start-up before queued commands are handed to the driver.
    private const int BootFrames = 5;
    private readonly byte[] _musicStack = new byte[MusicStackSlots];
    private readonly List<int> _queue = [];
    private byte _musicStackLength;
    private bool _waitForMusicEnd;
    private long _waitStartedFrame;

    private CubeWiz? _machine;
    private AudioStreamPlayer? _player;
    private AudioStreamGeneratorPlayback? _playback;
    private float[] _mix = [];
    private Vector2[] _block = [];
    private int _capacity;
    private BufferController? _controller;
    private long _refilled;
    private double _peak;
    private double _sumSquares;
    private long _samples;
    private long _frames;
    private long _droppedBlocks;
    private bool _muted;

    /// <summary>The gain applied to every sample before it is pushed.</summary>
    public float Gain { get; set; } = 1f;

    /// <summary>When false, effect commands are dropped at the queue.</summary>
    public bool EffectsOn { get; set; } = true;

    /// <summary>Every command word the hand-off sent to the driver, in order.</summary>
    public List<int> Sent { get; } = [];

    /// <summary>Commands replaced at the queue, not played.</summary>
    public long Replaced { get; private set; }

    /// <summary>Music commands that found their music already playing, and so left it playing.</summary>
    public long Repeats { get; private set; }

    /// <summary>
    /// Music commands between 1 and <see cref="LastMusicIndex"/> with the peak level of the samples
    /// that followed each.
    /// </summary>
    public List<(int Word, double Level)> MusicLevels { get; } = [];

    /// <summary>Blocks the generator refused to take.</summary>
    public long DroppedBlocks => _droppedBlocks;

    /// <summary>True while queued commands wait for the current music to end.</summary>
    public bool WaitingForMusicEnd => _machine is not null && _waitForMusicEnd;

    public string Silent { get; private set; } = "not started";

    public void Setup(byte[] rom, bool mute)
    {
        if (mute)
        {
            Silent = "muted (--mute)";
            return;
        }
        try
        {
            _machine = new CubeWiz(rom, SampleRate);
            _machine.Boot();
            // Interleaved stereo: 800 frames take 1,600 floats, left then right.
            _mix = new float[FramesPerBlock * 2];
            // Two spare entries let a block of up to 802 frames fit when the controller asks for a
            // longer one.
            _block = new Vector2[FramesPerBlock + 2];
            AudioStreamGenerator generator = new()
            {
                MixRate = SampleRate,
                BufferLength = 150f / 1000f,
            };
            _player = new() { Stream = generator, Autoplay = false };
            AddChild(_player);
            _player.Play();
            _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback
                ?? throw new InvalidOperationException("the audio generator gave no playback");
            GD.Print($"SF2 audio: Cube Wiz 8065 bytes from ROM $1EC000, FM and PSG at {SampleRate} Hz.");
        }
        catch (Exception ex) when (ex is DllNotFoundException or
            System.IO.FileNotFoundException or InvalidOperationException or TypeInitializationException)
        {
            // Without the native library or the driver binary the game runs without sound.
            Silent = ex.Message;
            // Boot may throw after construction, so the machine is disposed and cleared; every
            // later call then returns early.
            _machine?.Dispose();
            _machine = null;
            GD.Print($"SF2 audio: no sound ({ex.GetType().Name}: {ex.Message}); the game plays on silently.");
        }
    }

    public void Play(SoundCommand sound) => Play(sound.Command);

    /// <summary>
    /// Queues one command word for the hand-off a later frame runs; a full queue replaces its most
    /// recent command.
    /// </summary>
    public void Play(int word)
    {
        if (_machine is null)
        {
            return;
        }
        if (!EffectsOn && SoundCommand.FromWord(word).Kind == SoundKind.Sfx)
        {
            return;
        }
        // With four commands waiting, the newest one is overwritten and the older three keep their
        // order.
        if (_queue.Count >= QueueSlots)
        {
            _queue[^1] = word & 0xFFFF;
            Replaced++;
            return;
        }
        // Only 16 bits are kept: the low byte is the command and the high byte is its argument.
        _queue.Add(word & 0xFFFF);
    }

    /// <summary>One sixtieth of a second: hand-off, driver frame and one pushed block.</summary>
    public void GameFrame()
    {
        if (_machine is null)
        {
            return;
        }
        // During the first five frames commands stay queued while the driver keeps running.
        if (_frames >= BootFrames)
        {
            // The wait ends here, before the dequeue, so the next command can go out in the same
            // frame the music ends.
            if (_waitForMusicEnd && _machine.Channel1Free)
            {
                _waitForMusicEnd = false;
                GD.Print($"SF2 audio: the music it held the queue for ended after {_frames - _waitStartedFrame} frames; the hand-off goes on.");
            }
            // At most one command is handed off per frame, oldest first.
            if (!_waitForMusicEnd && _queue.Count > 0)
            {
                int word = _queue[0];
                _queue.RemoveAt(0);
                if (HandOff(word) is { } played)
                {
                    Sent.Add(played);
                    int index = played & 0xFF;
                    // Only indices 1 to 64 get a level entry. Later samples raise the newest
                    // entry's level until another music entry is added.
                    if (index is > 0 and <= LastMusicIndex)
                    {
                        MusicLevels.Add((played, 0d));
                    }
                    GD.Print($"AUDIO {played:X4}");
                }
            }
        }
        _machine.RunFrame();
        int frames = _machine.Render(_mix);
        int capacity = FramesPerBlock;
        if (_playback is not null)
        {
            capacity = BufferFeedback();
            // When the controller asks for more than two frames fewer than a full block, the
            // rendered frames are cut down by that many rather than truncated. For example, a
            // capacity of 790 cuts 10 frames out of the 800 rendered.
            if (FramesPerBlock - capacity > 2)
            {
                frames = BufferController.CutInterleaved(_mix, frames, FramesPerBlock - capacity);
            }
            else if (capacity < frames)
            {
                frames = capacity;
            }
        }
        for (int i = 0; i < frames; i++)
        {
            _block[i] = Gain == 1f
                ? new Vector2(_mix[i * 2], _mix[i * 2 + 1])
                : new Vector2(_mix[i * 2], _mix[i * 2 + 1]) * Gain;
            // Peak, level and rms measure the left channel only, before Gain is applied.
            double amp = Math.Abs(_mix[i * 2]);
            if (amp > _peak)
            {
                _peak = amp;
            }
            if (MusicLevels.Count > 0 && amp > MusicLevels[^1].Level)
            {
                MusicLevels[^1] = (MusicLevels[^1].Word, amp);
            }
            _sumSquares += _mix[i * 2] * _mix[i * 2];
            _samples++;
        }
        // A short block repeats its last sample up to the block's length.
        for (int i = frames; i < capacity; i++)
        {
            _block[i] = _block[frames - 1];
        }
        ++_frames;
        if (_playback is not null)
        {
            if (!_playback.PushBuffer(_block.AsSpan(0, capacity)))
            {
                // The generator refused the block.
                _droppedBlocks++;
            }
        }
    }

    /// <summary>
    /// Looks at the generator's buffer, primes it on the first call and refills it with silence when
    /// it runs dry, and returns the length the frame's block should have.
    /// </summary>
    private int BufferFeedback()
    {
        if (_controller is null)
        {
            // On the first call the generator's free space is taken as its full capacity.
            _capacity = _playback.GetFramesAvailable();
            _controller = new BufferController(_capacity, FramesPerBlock);
            _playback.PushBuffer(new Vector2[_controller.Prime(_capacity - _playback.GetFramesAvailable())]);
            return FramesPerBlock;
        }
        // This is the number of frames still waiting in the ring.
        int available = _capacity - _playback.GetFramesAvailable();
        int silence = _controller.Refill(available);
        if (silence > 0)
        {
            _playback.PushBuffer(new Vector2[silence]);
            _refilled++;
            // Counts the pushed silence so that Decide sees the ring as refilled.
            available += silence;
        }
        return _controller.Decide(available);
    }

    /// <summary>Applies one command word, returning the word played when it sent anything.</summary>
    /// <remarks>
    /// 0 plays nothing, 251 pops the previous music and replays it, 240 holds the queue until the
    /// current music ends, and a music command that is already playing is left playing.
    /// </remarks>
    private int? HandOff(int word)
    {
        byte channel1 = (byte)word;
        byte channel2 = (byte)(word >> 8);
        if (channel1 == 0)
        {
            return null;
        }
        if (channel1 == PlayPreviousMusic)
        {
            return PopMusicStack();
        }
        // Every command from 253 up goes out with a second byte of 15.
        if (channel1 >= 253)
        {
            _machine.SendCommand(channel1, 15);
            return word;
        }
        if (channel1 == WaitForMusicEnd)
        {
            _waitForMusicEnd = true;
            _waitStartedFrame = _frames;
            return null;
        }
        if (channel1 == 252)
        {
            _machine.SendCommand(channel1, 15, channel2);
            return word;
        }
        // The top bit is a flag, so music 0x05 and 0x85 share index 5.
        int index = channel1 & 0x7F;
        // Only the top of the stack is compared; a music lower down is sent again.
        if (index == _musicStack[0])
        {
            Repeats++;
            GD.Print($"SF2 audio: {index:X2} is already playing, so the hand-off leaves it playing (applyfadingeffectandz80busupdate.asm:82-90).");
            return null;
        }
        if ((channel1 & 0x80) != 0)
        {
            // With the top bit set, the second byte is sent along with the command.
            _machine.SendCommand((byte)index, channel2);
        }
        else
        {
            _machine.SendCommand((byte)index, 15);
        }
        // Index 64 and above is sent but not pushed, so 251 cannot return to it.
        if (index < LastMusicIndex)
        {
            PushMusic(index);
        }
        return word;
    }

    /// <summary>
    /// Pops the current music off the stack and replays the one below it; an empty slot plays nothing.
    /// </summary>
    private int? PopMusicStack()
    {
        // With the stack empty nothing shifts, and slot 0 is replayed if it is nonzero.
        if (_musicStackLength > 0)
        {
            // Shifting up leaves the bottom slot holding its old value.
            Array.Copy(_musicStack, 1, _musicStack, 0, MusicStackSlots - 1);
            _musicStackLength--;
        }
        int index = _musicStack[0];
        if (index == 0)
        {
            return null;
        }
        _machine.SendCommand((byte)index, 15);
        return index;
    }

    private void PushMusic(int music)
    {
        // Shifting down drops the tenth entry; the length stops at 10.
        Array.Copy(_musicStack, 0, _musicStack, 1, MusicStackSlots - 1);
        _musicStack[0] = (byte)music;
        if (_musicStackLength < MusicStackSlots)
        {
            _musicStackLength++;
        }
    }

    /// <summary>The audio statistics line for reports.</summary>
    public string Report()
    {
        if (_machine is null)
        {
            return $"SF2 AUDIO: silent ({Silent}), {Sent.Count} commands queued for it.";
        }
        // With no samples yet, rms is 0 rather than a division by zero.
        double rms = _samples == 0 ? 0 : Math.Sqrt(_sumSquares / _samples);
        string levels = MusicLevels.Count == 0 ? ""
            : ", music levels [" + string.Join(", ", MusicLevels.Select(m => $"{m.Word:X4} {m.Level:F2}")) + "]";
        return $"SF2 AUDIO OK: {Sent.Count} commands sent ({Replaced} replaced, "
            + $"{Repeats} music repeats left playing), {_samples} samples at {SampleRate} Hz, peak "
            + $"{_peak:F3}, rms {rms:F3}, YM writes {_machine.YmWrites}, PSG writes "
            + $"{_machine.PsgWrites}, blocks the sound card did not take {_droppedBlocks}{levels}, "
            + $"buffer drift {_controller?.Stretched ?? 0} frames one sample longer, "
            + $"{_controller?.Trimmed ?? 0} one shorter, {_controller?.Resyncs ?? 0} cuts "
            + $"back from an overfull ring, {_refilled} times the ring ran dry and was refilled with silence.";
    }

    public void Stop()
    {
        // The playback is released before the player stops.
        _playback?.Dispose();
        _playback = null;
        _player?.Stop();
    }

    public override void _ExitTree()
    {
        _playback?.Dispose();
        _playback = null;
        _player?.Stop();
        if (_player is not null)
        {
            // The stream is detached before the player reference is dropped.
            _player.Stream = null;
        }
        _player = null;
        _machine?.Dispose();
        _machine = null;
    }
}
