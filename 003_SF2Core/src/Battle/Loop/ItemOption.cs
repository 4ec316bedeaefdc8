namespace SF2.Core.Battle.Loop;

/// <summary>An item-menu row. Spell is null for a non-spell item.</summary>
public sealed record ItemOption(
    int Slot, int Item, string Name, bool Equipped, bool Broken, bool Usable, ItemSpell? Spell,
    bool CursedEquipment = false,
    bool CanDiscard = true);
