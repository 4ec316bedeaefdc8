using System;
using System.Collections.Generic;

namespace SF2.Host.Audio;

public sealed class CubeWiz : IDisposable, IZ80Bus
{
    /// <summary>
    /// 3579545 / 240 rounds to 14914, so one RunFrame covers a quarter of a 60 Hz frame's worth of
    /// Z80 cycles.
    /// </summary>
    public const int MasterClock = 53693175;
    public const int Z80Clock = 3579545;
    public const int YmClock = 7670453;
    public const int Z80CyclesPerFrame = 14914;
    /// <summary>
    /// These four are offsets into the Z80's 8 KiB RAM, not bus addresses, and all lie below
    /// 0x2000.
    /// </summary>
    public const ushort FadeInParameter = 8188;
    public const ushort VolumeLevel = 8189;
    public const ushort NewCommand = 8191;
    public const ushort Channel1NotInUse = 4995;

    // The driver in its cartridge copy.
    public const int DriverRomAddress = 2015232;            // 0x1EC000
    public const int DriverLength = 8065;                   // 0x1EC000..0x1EDF81

    private readonly byte[] _rom;
    private readonly Z80 _cpu;
    private readonly byte[] _ram = new byte[0x2000];
    private readonly Ym2612 _ym = new();
    private readonly Sn76489 _psg;
    private readonly Queue<short> _pendingLeft = new();
    private readonly Queue<short> _pendingRight = new();

    private int _bank;
    private int _nativeL, _nativeR;
    private float _dcOutL, _dcOutR, _dcInL, _dcInR;
    private bool _haveNative;
    private double _resamplePhase;
    private long _ymFraction;

    // Access accounting, so a wiring error shows up in reports rather than as silence.
    public long YmWrites { get; private set; }
    public long PsgWrites { get; private set; }
    public long BankWrites { get; private set; }

    public CubeWiz(System.ReadOnlySpan<byte> rom, int sampleRate)
    {
        // Exactly 2 << 20 bytes is required because the banked read masks with Length - 1, which
        // only wraps correctly for a power of two.
        if (rom.Length != 2 << 20)
        {
            throw new System.ArgumentException(
                $"The sound driver's bank window masks the cartridge: expected the 2 MiB image, got {rom.Length} bytes.", nameof(rom));
        }
        _rom = rom.ToArray();
        _sampleRate = sampleRate;
        _cpu = new Z80(this);
        _psg = new Sn76489(sampleRate);
    }

    private readonly int _sampleRate;

    public Z80 Cpu => _cpu;
    public bool Channel1Free => _ram[Channel1NotInUse] != 0;

    // Copy the driver into the Z80's RAM and reset the Z80.
    public void Boot()
    {
        System.Array.Clear(_ram);
        // 8065 bytes fit in the 8192-byte RAM, and the copy lands at offset 0, where the Z80
        // starts after reset.
        _rom.AsSpan(DriverRomAddress, DriverLength).CopyTo(_ram);
        _cpu.Reset();
    }

    // What the 68000 side writes when it hands the driver a new command:
    //   0 sends nothing,
    //   0xFC also sets the music level,
    //   commands with bit 7 set take the given fade-in parameter, music (1..64) the default of 15.
    public void SendCommand(byte command, byte fadeInParameter = 15, byte musicLevel = 0)
    {
        // The parameters are stored before the command byte, so they are already in RAM when the
        // driver sees the new command. 0xFC has bit 7 set, so it also takes the fade-in parameter.
        // 0x41..0x7F leave the fade-in parameter as it was.
        if (command == 0) return;
        if (command == 0xFC) _ram[VolumeLevel] = musicLevel;
        if ((command & 0x80) != 0) _ram[FadeInParameter] = fadeInParameter;
        else if (command <= 0x40) _ram[FadeInParameter] = 15;
        _ram[NewCommand] = command;
    }

    // ---- Z80 memory map ----

    public byte Read(ushort address) => (address >> 13 & 7) switch
    {
        0 or 1 => _ram[address & 0x1FFF],                              // 0000-1FFF and 2000-3FFF RAM
        2 => _ym.Read(address & 3),                                   // 4000-5FFF FM, mirrored every 4
        3 => 255,                                                      // 6000-7FFF open
        // 8000-FFFF banked ROM window, masked to the image.
        _ => _rom[(_bank * 0x8000 + (address & 0x7FFF)) & (_rom.Length - 1)],
    };

    public void Write(ushort address, byte value)
    {
        switch (address >> 13 & 7)
        {
            case 0 or 1:
                _ram[address & 0x1FFF] = value;
                break;
            case 2: _ym.Write(address & 3, value); YmWrites++; break;
            case 3:
                if (address >> 8 == 0x60)
                {
                    // Each write shifts the bank right and puts bit 0 of the value into bit 8, so
                    // nine writes load a full bank number, low bit first. The 9-bit bank times
                    // 0x8000 is then masked to the 2 MiB image, so banks above 63 wrap.
                    _bank = (_bank >> 1 | (value & 1) << 8) & 0x1FF;     // 9-bit register, taps 0..8
                    BankWrites++;
                }
                else if (address >= 0x7F11 && (address & 0xFF) == 0x11)
                {
                    // Within 6000-7FFF, 0x7F11 is the only address that passes the test above.
                    // Every other write there is ignored.
                    _psg.Write(value);
                    PsgWrites++;
                }
                break;
        }
    }

    /// <summary>
    /// No I/O ports are wired: reads return 0xFF and writes are dropped.
    /// </summary>
    public byte In(ushort port) => 0xFF;
    public void Out(ushort port, byte value) { }

    // ---- One frame: interpret Z80, generate the YM at its own rate. ----

    public void RunFrame()
    {
        long end = _cpu.Cycles + Z80CyclesPerFrame;
        Span<short> pair = stackalloc short[2];
        while (_cpu.Cycles < end)
        {
            long before = _cpu.Cycles;
            _cpu.Step();
            // The remainder carries across instructions and frames, so no fraction is lost. A
            // 4-cycle instruction adds 20, and 14914 cycles yield about 887 samples.
            _ymFraction += (_cpu.Cycles - before) * 5;     // one YM sample per 84/5 Z80 cycles
            while (_ymFraction >= 12 * 7)
            {
                _ymFraction -= 12 * 7;
                _ym.Generate(pair);
                _pendingLeft.Enqueue(pair[0]);
                _pendingRight.Enqueue(pair[1]);
            }
        }
    }

    // Mix one block at the host rate, returning the frames produced: FM for left and right
    // (linearly interpolated between the chip's native samples) plus the centred SN76489.
    public int Render(Span<float> output)
    {
        // Output is interleaved left/right. An odd trailing float is left untouched.
        int frames = output.Length / 2;
        double step = (double)_ym.NativeSampleRate / _sampleRate;
        for (int f = 0; f < frames; f++)
        {
            _resamplePhase += step;
            // The phase still drops when the queue is empty, so a late YM block is not replayed
            // faster afterwards.
            while (_resamplePhase >= 1.0)
            {
                _resamplePhase -= 1.0;
                if (_pendingLeft.Count > 0)
                {
                    _nativeL = _pendingLeft.Dequeue();
                    _nativeR = _pendingRight.Dequeue();
                    _haveNative = true;
                }
            }
            float fmL, fmR;
            // Interpolation needs the next native sample. Both queues are always enqueued and
            // dequeued together, so peeking the right one is valid whenever the left is non-empty.
            if (_haveNative && _pendingLeft.Count > 0)
            {
                fmL = (float)(_nativeL + (_pendingLeft.Peek() - _nativeL) * _resamplePhase);
                fmR = (float)(_nativeR + (_pendingRight.Peek() - _nativeR) * _resamplePhase);
            }
            else if (_haveNative)
            {
                // Emulation is behind real time: hold the last sample rather than inventing audio.
                fmL = _nativeL;
                fmR = _nativeR;
            }
            else
            {
                fmL = fmR = 0;       // before the first YM block
            }
            // Each FM channel has its own DC blocker.
            (fmL, _dcOutL, _dcInL) = DcBlock(fmL, _dcInL, _dcOutL);
            (fmR, _dcOutR, _dcInR) = DcBlock(fmR, _dcInR, _dcOutR);
            float psg = _psg.Sample();
            // ±16384 from the FM maps to ±1. The PSG is halved because it is added to both sides.
            output[f * 2] = Clamp(fmL / 16384 + psg * 0.5f);
            output[f * 2 + 1] = Clamp(fmR / 16384 + psg * 0.5f);
        }
        return frames;
    }

    private static float Clamp(float value) => value < -1 ? -1 : value > 1 ? 1 : value;

    // Removes the steady DC of the FM output (slow up/down thumps at note boundaries) while passing
    // transients and frequencies above a few hertz untouched.
    private static (float output, float previousOutput, float previousInput) DcBlock(float input, float previousInput, float previousOutput)
    {
        // At 48 kHz this pole puts the cutoff near (1 - 0.9989) × 48000 / 2π ≈ 8.4 Hz. The tuple
        // comes back as (output, previous output, previous input), which callers must assign in
        // that order.
        float output = input - previousInput + 0.99890f * previousOutput;
        return (output, output, input);
    }

    /// <summary>
    /// Only the YM owns native resources. The PSG and the RAM are managed memory.
    /// </summary>
    public void Dispose() => _ym.Dispose();
}
