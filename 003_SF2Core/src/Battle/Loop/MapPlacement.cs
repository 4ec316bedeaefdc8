namespace SF2.Core.Battle.Loop;

/// <summary>Where the player is in the world.</summary>
public sealed record MapPlacement(int Map, int X, int Y, int? Facing);
