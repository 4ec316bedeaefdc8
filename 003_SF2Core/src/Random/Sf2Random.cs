namespace SF2.Core.Random;

using System;
using SF2.Core.Battle;

/// <summary>
/// The battle's draw from the two generators the decomp keeps in RAM
/// (<c>docs/toolchain.md</c>, "C port of game logic") — a line-for-line port of
/// <c>sf2_GetRandNumInRange</c> and <c>sf2_GetRandNumAi</c>, not a mathematically-equivalent
/// generator.
/// </summary>
public static class Sf2Random
{
    /// <summary>
    /// sf2_GetRandNumInRange's advance and scaling (battleruntime.asm:10): advances the 16-bit
    /// seed and scales it into the range.
    /// </summary>
    public static int Next(ref ushort seed, int range)
    {
        // Wraps to 16 bits: seed 6000 gives 78007, which is stored as 78007 - 65536 = 12471.
        seed = unchecked((ushort)(seed * 13 + 7));
        // Only the low 16 bits of range count. The unsigned shift reads an overflowed product as
        // unsigned, so the result stays below range: seed 32768 with range 10 gives 327680 >>> 16
        // = 5.
        return unchecked((seed * (range & 0xFFFF)) >>> 16);
    }

    /// <summary>
    /// sf2_GetRandNumAi's advance (battleruntime.asm:14).
    /// </summary>
    public static byte NextAi(ref byte seed)
    {
        // Keeps the low 8 bits: seed 0 becomes 12345 mod 256 = 57.
        seed = unchecked((byte)(seed * 541 + 12345));
        return seed;
    }

    /// <summary>
    /// One value-generator draw from the battle's seed (the ROM's
    /// sf2_GetRandNumInRange); write the seed back afterwards so the next draw continues the stream.
    /// </summary>
    public static int Draw(this BattleState state, int range)
    {
        var seed = state.Rng.Main;
        var value = Next(ref seed, range);
        // Without this write-back, every draw would repeat the same value.
        state.Rng = state.Rng with { Main = seed };
        return value;
    }

    /// <summary>
    /// One AI-generator draw from the battle's seed (sf2_GetRandNumAi); the seed is written back
    /// the same way.
    /// </summary>
    public static byte DrawAi(this BattleState state)
    {
        var seed = state.Rng.Ai;
        var value = NextAi(ref seed);
        state.Rng = state.Rng with { Ai = seed };
        return value;
    }
}
