using System;
using System.Runtime.InteropServices;

namespace SF2.Host.Audio;

public sealed partial class Ym2612
{
    /// <summary>
    /// Loads the native library that <see cref="LocateLibrary"/> finds, looks up its six exports and
    /// creates one chip.
    /// </summary>
    /// <exception cref="DllNotFoundException">The library file exists but cannot be loaded.</exception>
    /// <exception cref="System.IO.FileNotFoundException">No library file was found.</exception>
    public unsafe Ym2612()
    {
        _lib = NativeLibrary.Load(LocateLibrary());
        _create = (delegate* unmanaged[Cdecl]<void*>)NativeLibrary.GetExport(_lib, "sf2ymfm_create");
        _destroy = (delegate* unmanaged[Cdecl]<void*, void>)NativeLibrary.GetExport(_lib, "sf2ymfm_destroy");
        _sampleRate = (delegate* unmanaged[Cdecl]<void*, uint>)NativeLibrary.GetExport(_lib, "sf2ymfm_sample_rate");
        _write = (delegate* unmanaged[Cdecl]<void*, uint, uint, void>)NativeLibrary.GetExport(_lib, "sf2ymfm_write");
        _read = (delegate* unmanaged[Cdecl]<void*, uint, uint>)NativeLibrary.GetExport(_lib, "sf2ymfm_read");
        _generate = (delegate* unmanaged[Cdecl]<void*, short*, void>)NativeLibrary.GetExport(_lib, "sf2ymfm_generate");
        _chip = _create();
    }

    /// <summary>The rate, in hertz, at which <see cref="Generate"/> produces samples.</summary>
    public unsafe int NativeSampleRate => (int)_sampleRate(_chip);

    /// <summary>Reads the chip at one of its four ports (0-3); every port gives the status byte.</summary>
    public unsafe byte Read(int address) => (byte)_read(_chip, (uint)address);

    /// <summary>
    /// Writes one of the four ports: 0 and 2 latch a register address of part I and part II, 1 and 3
    /// write the latched register's data.
    /// </summary>
    public unsafe void Write(int address, byte value) => _write(_chip, (uint)address, value);

    /// <summary>Runs the chip for one sample and stores it as a left/right pair in the first two entries of <paramref name="output"/>.</summary>
    public unsafe void Generate(Span<short> output)
    {
        fixed (short* pair = output)
        {
            _generate(_chip, pair);
        }
    }

    /// <summary>Destroys the chip and unloads the library; later calls do nothing.</summary>
    public unsafe void Dispose()
    {
        if (_chip != null)
        {
            _destroy(_chip);
            _chip = null;
        }
        if (_lib != IntPtr.Zero)
        {
            NativeLibrary.Free(_lib);
            _lib = IntPtr.Zero;
        }
    }
}
