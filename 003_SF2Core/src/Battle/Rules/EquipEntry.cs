namespace SF2.Core.Battle.Rules;

/// <summary>An item and the slot to equip it in.</summary>
public sealed record EquipEntry(int Item, int Slot);
