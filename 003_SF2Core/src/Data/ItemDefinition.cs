using System.Collections.Immutable;
using SF2.Core.Text;

namespace SF2.Core.Data;

/// <summary>
/// A single item or weapon definition as parsed from the ROM tables.
/// </summary>
public sealed record ItemDefinition(
    int Index,
    string Name,
    uint EquipFlags,
    byte MaxRange,
    byte MinRange,
    ushort Price,
    ItemTypeFlags Type,
    SpellEntry UseSpell,
    ImmutableArray<EquipEffect> EquipEffects)
{
    /// <summary>
    /// Each item has two applied equip effects.
    /// </summary>
    public const int AppliedEquipEffectCount = 2;

    /// <summary>How the item breaks, if it can.</summary>
    public ItemBreakType BreakType { get; init; }

    /// <summary>Convenience — <c>Type.HasFlag(ItemTypeFlags.Weapon)</c>.</summary>
    public bool IsWeapon => (Type & ItemTypeFlags.Weapon) != 0;

    /// <summary>Shortcut for the Ring subtype.</summary>
    public bool IsRing => (Type & ItemTypeFlags.Ring) != 0;

    /// <summary>Does this item curse the wearer?</summary>
    public bool IsCursed => (Type & ItemTypeFlags.Cursed) != 0;

    /// <summary>Does this item have a break chance?</summary>
    public bool IsBreakable => (Type & ItemTypeFlags.Breakable) != 0;

    /// <summary>
    /// The first <see cref="AppliedEquipEffectCount"/> entries of
    /// <see cref="EquipEffects"/>, which are the active ones.
    /// </summary>
    public ReadOnlySpan<EquipEffect> AppliedEquipEffects => EquipEffects.AsSpan(0, AppliedEquipEffectCount);

    /// <summary>
    /// Test whether class index <paramref name="classIndex"/> (0-indexed) may
    /// equip this item. This implementation uses LSB-first bit numbering where
    /// bit <c>k</c> corresponds to class index <c>k</c>. The caller
    /// must verify the index against the class roster for the active pack.
    /// </summary>
    public bool IsEquippableBy(int classIndex)
    {
        // The unsigned cast turns a negative index into a large value, so one test rejects both
        // negatives and 32 or more. Without it, C# masks a uint shift count to five bits, so index
        // 32 would quietly read bit 0.
        if (!((uint)classIndex < 32))
            throw new ArgumentOutOfRangeException(nameof(classIndex), classIndex, "Vanilla class indices are 0-31.");
        // Shift binds tighter than &, so this reads bit classIndex. For example, EquipFlags 0x5
        // (binary 101) allows classes 0 and 2 but not 1.
        return (EquipFlags >> classIndex & 1u) != 0;
    }
}
