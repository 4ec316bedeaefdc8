namespace SF2.Host;

/// <summary>The console pad's buttons, in the bit order that the pad port reads.</summary>
[Flags]
public enum PadButtons : byte
{
    None = 0,
    Up = 0x01,
    Down = 0x02,
    Left = 0x04,
    Right = 0x08,
    B = 0x10,
    C = 0x20,
    A = 0x40,
    Start = 0x80,
}
