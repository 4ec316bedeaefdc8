namespace SF2.Core.Battle.Loop;

/// <summary>One player use of an item on a target.</summary>
public sealed record UseItemAction(
    GridPoint Destination,
    int ItemSlot,
    int Target) : TurnAction(Destination);
