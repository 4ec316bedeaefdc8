namespace SF2.Core.Data.Battles;

/// <summary>
/// A point on the battle map that move orders can target.
/// </summary>
public readonly record struct AiPoint(int X, int Y);
