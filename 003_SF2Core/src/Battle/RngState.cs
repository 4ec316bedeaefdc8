namespace SF2.Core.Battle;

/// <summary>
/// The two combat-time RNG streams.
/// </summary>
/// <param name="Main">
/// The main stream at <c>_RandSeed</c>.
/// </param>
/// <param name="Ai">
/// The AI stream at <c>_RandSeed2</c>.
/// </param>
public sealed record RngState(ushort Main, byte Ai);
