// A plain stand-in of the sound CPU, for running the host here; it is not a Z80 emulator.
using System.Collections.Generic;

namespace SF2.Host.Audio;

/// <summary>
/// Stands in for the sound CPU: each step fetches the opcode at the program counter through the bus,
/// counts it and moves on by one byte and four cycles. It decodes and executes no instruction.
/// </summary>
public sealed class Z80
{
    /// <summary>The cycles one step takes: those of the shortest instruction.</summary>
    private const int CyclesPerStep = 4;

    private readonly IZ80Bus _bus;
    private readonly Dictionary<byte, long> _executed = [];
    private ushort _pc;

    /// <summary>Creates the CPU on <paramref name="bus"/>.</summary>
    public Z80(IZ80Bus bus) => _bus = bus;

    /// <summary>The cycles run since the CPU was created.</summary>
    public long Cycles { get; private set; }

    /// <summary>How many times each opcode was fetched, keyed by opcode.</summary>
    public IReadOnlyDictionary<byte, long> Executed => _executed;

    /// <summary>Starts again at address 0, where the CPU starts after reset.</summary>
    public void Reset() => _pc = 0;

    /// <summary>Fetches and counts one opcode, then advances the program counter and the cycles.</summary>
    public void Step()
    {
        byte opcode = _bus.Read(_pc++);
        _executed[opcode] = _executed.GetValueOrDefault(opcode) + 1;
        Cycles += CyclesPerStep;
    }

    /// <summary>The name of an opcode as reports print it: its two hex digits.</summary>
    public static string OpcodeName(byte opcode) => opcode.ToString("X2");
}
