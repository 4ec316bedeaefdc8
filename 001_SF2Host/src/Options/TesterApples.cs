using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Data.Services;
using SF2.Core.Game.Marathon;

namespace SF2.Host.Options;

/// <summary>
/// MARATHON TESTER: the apple (item 15), stocked in every item shop the marathon schedule lists and sold for nothing,
/// plus a stamp that marks a save as a tester save.
/// </summary>
public static class TesterApples
{
    public const int Apple = 15;

    /// <summary>The save-file key a tester save carries.</summary>
    public const string SaveKey = "tester";
    public const string SaveValue = "apples";
    public const string Marker = "TESTER";

    /// <summary>Shops stocking the apple: every shop the marathon schedule lists as an item shop, unless it already
    /// carries one. All other tables pass through unchanged.</summary>
    public static ServiceTables Shops(ServiceTables tables, MarathonSchedule schedule)
    {
        // These are the shop indices of every entry the schedule marks as an item shop; duplicates
        // collapse.
        var itemShops = schedule.Shops.Where(shop => shop.Kind == MarathonShopKind.Items).Select(shop => shop.Shop).ToHashSet();
        // Shops already stocking the apple are left alone, so it is never listed twice.
        var shops = tables.Shops.Select(shop => itemShops.Contains(shop.ShopIndex) && !shop.Items.Contains(Apple)
            ? shop with { Items = shop.Items.Add(Apple) }
            : shop).ToImmutableArray();
        // Only the shop list is replaced; every other table is carried over as it is.
        return new ServiceTables(shops, tables.MapspriteDialogueProperties, tables.UsableOnFieldItems,
            tables.SpecialCaravanDescriptions, tables.Promotions, tables.BlacksmithEligibleClasses, tables.MithrilWeaponClasses, tables.MithrilWeapons);
    }

    /// <summary>An item list where the apple costs nothing; every other item keeps its sheet price.</summary>
    public static BattleData Prices(BattleData data)
    {
        var items = data.Items;
        // The item list is indexed by item number, so index 15 is the apple. Only its price
        // becomes 0.
        return new BattleData(items.SetItem(Apple, items[Apple] with { Price = 0 }), data.Spells, data.Classes, data.GrowthCurves, data.Allies);
    }

    /// <summary>The session a tester run plays: the apple costs nothing WHEREVER a shop shows it.</summary>
    public static BattleSessionData Session(BattleSessionData data) => data with { Battle = Prices(data.Battle) };

    /// <summary>Stamps a writer's raw JSON as a tester save.</summary>
    public static string Stamp(string json, bool on)
    {
        // When off, the text comes back untouched and is not reparsed.
        if (!on)
        {
            return json;
        }
        // The save must be a top-level JSON object. Reserializing may change its whitespace.
        var node = JsonNode.Parse(json)!.AsObject();
        // An existing tester key is overwritten, so stamping twice leaves one entry.
        node[SaveKey] = SaveValue;
        return node.ToJsonString();
    }

    /// <summary>True when a raw save document carries the tester stamp (see <see cref="Stamp"/>).</summary>
    public static bool IsMarked(string json) => JsonNode.Parse(json) is JsonObject node && (string?)node[SaveKey] == SaveValue;
}
