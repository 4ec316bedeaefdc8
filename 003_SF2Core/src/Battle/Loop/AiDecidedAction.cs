namespace SF2.Core.Battle.Loop;

/// <summary>A turn action whose details are decided by the AI.</summary>
public sealed record AiDecidedAction(GridPoint Destination) : TurnAction(Destination);
