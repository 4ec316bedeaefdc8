namespace SF2.Core.Battle.Loop;

/// <summary>Clears the status shown when the scene opened.</summary>
public sealed record ClearInitialStatus : BattlesceneStep;
