/*
 * Holds the fixed ROM offsets of the service tables, each start paired with an end one past its
 * last byte, plus a length check run before any table is read. The importer depends on these exact
 * values.
 */
using System.IO;

namespace SF2.Import.Services;

/// <summary>
/// ROM addresses of the service tables, listed as exact ranges.
/// </summary>
internal static class ServiceTableLayout
{
    public const uint ShopInventories = 0x20878;
    public const uint ShopInventoriesEnd = 0x20981;
    public const uint SpecialCaravanDescriptions = 0x228A2;
    public const uint SpecialCaravanDescriptionsEnd = 0x228A8;
    public const uint MapspriteDialogueProperties = 0x4567A;
    public const uint MapspriteDialoguePropertiesEnd = 0x45858;
    public const uint UsableOnFieldItems = 0x229E2;
    public const uint UsableOnFieldItemsEnd = 0x229EC;
    public const uint MithrilWeaponClasses = 0x21F62;
    /// <summary>
    /// MithrilWeapons also serves as the exclusive end of the class-group table, which has no
    /// separate End constant.
    /// </summary>
    public const uint MithrilWeapons = 0x21F92;
    public const uint MithrilWeaponsEnd = 0x21FD2;
    /// <summary>
    /// Equals the largest End value above, the map sprite one, so Verify covers every listed table
    /// as long as this stays the maximum.
    /// </summary>
    public const uint HighestTableEnd = 0x45858;

    public static void Verify(RomImage rom)
    {
        // Ends are exclusive, so a ROM exactly HighestTableEnd bytes long still holds every table
        // byte.
        if (rom.Length < HighestTableEnd)
            throw new InvalidDataException($"ROM is {rom.Length} bytes; the service tables need at least {HighestTableEnd}.");
    }
}
