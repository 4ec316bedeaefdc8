namespace SF2.Core.Battle.Loop;

/// <summary>An equipment-menu row.</summary>
public sealed record EquipOption(int? Slot, int? Item, string Name, bool Equipped, bool Broken);
