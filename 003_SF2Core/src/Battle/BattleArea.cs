namespace SF2.Core.Battle;

/// <summary>
/// The <c>_Area</c> record.
/// </summary>
public sealed record BattleArea(int X, int Y, int Width, int Height);
