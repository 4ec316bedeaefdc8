/*
 * Setup builds and boots the emulated sound machine and opens a Godot generator stream. Each
 * GameFrame call then runs one driver frame, renders one 800-frame block, adds the left channel to
 * the level statistics and pushes the block. Report reads those totals with the machine's write
 * counters.
 */
using System;
using System.Linq;
using Godot;

namespace SF2.Host.Audio;

// The same engine, one command at a time, for listening: plays one sound command once the driver
// has had time to start, then reports a level summary so a headless run can prove audio is flowing.
public partial class SoundTestScreen : Node2D, IGameFrameTick
{
    private const int SampleRate = 48000;
    private const int FramesPerBlock = 800;        // about 16.7 ms, one video frame at 60 Hz

    private CubeWiz? _machine;
    private AudioStreamPlayer? _player;
    private AudioStreamGeneratorPlayback? _playback;
    private float[] _mix = System.Array.Empty<float>();
    private Vector2[] _block = System.Array.Empty<Vector2>();
    private double _peak;
    private double _sumSquares;
    private long _samples;
    private long _frames;
    private long _dropped;
    private byte _command;
    private bool _sent;

    /// <summary>
    /// Must run before GameFrame, which returns early while the machine or playback is null; the
    /// CubeWiz constructor throws unless the ROM is exactly 2 MiB.
    /// </summary>
    public void Setup(byte[] rom, byte command)
    {
        _machine = new CubeWiz(rom, SampleRate);
        _machine.Boot();
        _command = command;
        _mix = new float[FramesPerBlock * 2];
        _block = new Vector2[FramesPerBlock];

        // At 48000 Hz a 0.15 s buffer holds 7200 frames, nine blocks of 800.
        var generator = new AudioStreamGenerator { MixRate = SampleRate, BufferLength = 0.15f };
        _player = new AudioStreamPlayer { Stream = generator, Autoplay = false };
        AddChild(_player);
        _player.Play();
        _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        GD.Print($"SF2 sound test: command {command:X2} ({Purpose(command)}), driver {CubeWiz.DriverLength} bytes from ROM " +
                 $"${CubeWiz.DriverRomAddress:X6}, FM at {SampleRate} Hz, buffer {(int)(generator.BufferLength * 1000)} ms.");
    }

    /// <summary>
    /// Arms are tried in order, so 0x41 is a sound effect and 0xFF falls through to mute.
    /// </summary>
    public static string Purpose(byte command) => command switch
    {
        0 => "no command",
        <= 0x40 => "music",
        <= 0xF8 => "sound effect",
        0xF9 => "resuming off",
        0xFA => "resuming on",
        0xFB => "previous music",
        0xFC => "music level",
        0xFD => "fade out",
        0xFE => "stop music",
        _ => "mute",
    };

    public void GameFrame()
    {
        if (_machine == null || _playback == null) return;
        // _frames counts completed calls, so the command goes out on the sixth call, after five
        // driver frames have run, with SendCommand's default fade-in of 15 and level 0.
        if (!_sent && _frames == 5)
        {
            _machine.SendCommand(_command);
            _sent = true;
        }
        _machine.RunFrame();
        int produced = _machine.Render(_mix);
        // Only the left channel feeds peak and RMS.
        for (int f = 0; f < produced; f++)
        {
            _block[f] = new Vector2(_mix[f * 2], _mix[f * 2 + 1]);
            double level = System.Math.Abs(_mix[f * 2]);
            if (level > _peak) _peak = level;
            _sumSquares += _mix[f * 2] * _mix[f * 2];
            _samples++;
        }
        _frames++;
        // A block that does not fit in the generator buffer is not retried; it is only counted.
        if (!_playback.PushBuffer(_block)) _dropped++;
    }

    /// <summary>
    /// Leaves the machine alive so Report still has its counters.
    /// </summary>
    public void Stop()
    {
        _player?.Stop();
        _playback?.Dispose();
        _playback = null;
    }

    /// <summary>
    /// Releases the native YM chip too, after which Report answers "not started".
    /// </summary>
    public override void _ExitTree()
    {
        _playback?.Dispose();
        _playback = null;
        _player?.Stop();
        if (_player != null) _player.Stream = null;
        _player = null;
        _machine?.Dispose();
        _machine = null;
    }

    public string Report()
    {
        if (_machine == null) return "sound test: not started.";
        // RMS is 0 before any sample, avoiding a division by zero.
        double rms = _samples == 0 ? 0 : System.Math.Sqrt(_sumSquares / _samples);
        string executed = string.Join(" ", _machine.Cpu.Executed.OrderBy(k => k.Key)
            .Select(k => Z80.OpcodeName(k.Key)));
        return $"SOUND TEST OK: {_frames} frames, {_samples} samples at {SampleRate} Hz, peak {_peak:F3}, rms {rms:F3}, " +
               $"YM writes {_machine.YmWrites}, PSG writes {_machine.PsgWrites}, bank writes {_machine.BankWrites}, " +
               $"blocks dropped {_dropped}, Z80 opcodes executed {_machine.Cpu.Executed.Count} ({executed})";
    }
}
