namespace SF2.Host.Audio;

/// <summary>
/// What the sound CPU sees around it: a 64 KiB memory space and a 64 KiB I/O port space.
/// </summary>
public interface IZ80Bus
{
    /// <summary>Reads the byte at a memory address.</summary>
    byte Read(ushort address);

    /// <summary>Writes a byte to a memory address.</summary>
    void Write(ushort address, byte value);

    /// <summary>Reads a byte from an I/O port.</summary>
    byte In(ushort port);

    /// <summary>Writes a byte to an I/O port.</summary>
    void Out(ushort port, byte value);
}
