/*
 * Read-only shop and service lookup tables, each passed to the primary constructor and exposed
 * unchanged; DialogueOf is the one computed lookup, scanning the map-sprite dialogue table for a
 * sprite's portrait and speech sound.
 */
using System.Collections.Immutable;

namespace SF2.Core.Data.Services;

public sealed class ServiceTables(
    ImmutableArray<ShopInventory> shops,
    ImmutableArray<MapspriteDialogueProperty> mapspriteDialogueProperties,
    ImmutableArray<byte> usableOnFieldItems,
    ImmutableArray<SpecialCaravanDescription> specialCaravanDescriptions,
    PromotionData promotions,
    ImmutableArray<ushort> blacksmithEligibleClasses,
    ImmutableArray<MithrilWeaponClassGroup> mithrilWeaponClasses,
    ImmutableArray<MithrilWeaponTable> mithrilWeapons)
{
    public ImmutableArray<ShopInventory> Shops { get; } = shops;

    public ImmutableArray<MapspriteDialogueProperty> MapspriteDialogueProperties { get; } = mapspriteDialogueProperties;

    /// <summary>
    /// Linear scan where the first matching entry wins; the sbyte cast makes any portrait with its
    /// high bit set negative, so 0xFF yields a null portrait while 0x10 yields 16.
    /// </summary>
    public (int? DefaultPortrait, int SpeechSfx) DialogueOf(int mapSprite)
    {
        foreach (var p in MapspriteDialogueProperties)
        {
            if (p.Mapsprite == mapSprite)
                return ((sbyte)p.Portrait >= 0 ? (int)p.Portrait : null, p.SpeechSfx);
        }
        // Sprites with no entry get no portrait and speech sound 74.
        return (null, 74);
    }

    public ImmutableArray<byte> UsableOnFieldItems { get; } = usableOnFieldItems;

    public ImmutableArray<SpecialCaravanDescription> SpecialCaravanDescriptions { get; } = specialCaravanDescriptions;

    public PromotionData Promotions { get; } = promotions;

    public ImmutableArray<ushort> BlacksmithEligibleClasses { get; } = blacksmithEligibleClasses;

    public ImmutableArray<MithrilWeaponClassGroup> MithrilWeaponClasses { get; } = mithrilWeaponClasses;

    public ImmutableArray<MithrilWeaponTable> MithrilWeapons { get; } = mithrilWeapons;
}
