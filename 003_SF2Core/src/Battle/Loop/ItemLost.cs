namespace SF2.Core.Battle.Loop;

/// <summary>A consumable that left its holder's grid during a battle.</summary>
public sealed record ItemLost(int User, int Item, ItemLoss Loss) : BattleEvent;
