namespace SF2.Core.Data;

/// <summary>
/// A single equip-effect slot on an item.
/// </summary>
public readonly record struct EquipEffect(EquipEffectCode Code, byte Parameter);
