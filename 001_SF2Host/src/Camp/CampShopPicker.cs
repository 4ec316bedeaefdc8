using System;
using System.Collections.Generic;
using System.Linq;
using SF2.Core.Game;
using SF2.Core.Game.Marathon;

namespace SF2.Host.Camp;

// The camp screen's shop affordance. Built off the camp's shop commands, grouped by shop kind and
// ordered by the schedule (the battle that first sells each shop, then shop id), so the last entry
// of each kind is the newest town's shop and is the one picked by default.
public sealed class CampShopPicker
{
    // Appended to the label while the newest town's shop is picked.
    public const char NewestMarker = '+';

    public IReadOnlyList<MarathonShopKind> Kinds { get; }
    private readonly Dictionary<MarathonShopKind, List<MarathonShop>> _lists = new();
    private readonly Dictionary<MarathonShopKind, int> _picked = new(); // index into _lists[kind]

    public CampShopPicker(IEnumerable<CampCommand> commands, MarathonSchedule schedule)
    {
        var kinds = new List<MarathonShopKind>();
        foreach (var command in commands)
        {
            if (command is not OpenShop open) continue;
            // First throws if a command names a shop that is missing from the schedule.
            var shop = schedule.Shops.First(candidate => candidate.Shop == open.Shop);
            if (!_lists.TryGetValue(shop.Kind, out var list))
            {
                _lists[shop.Kind] = list = new List<MarathonShop>();
                kinds.Add(shop.Kind);
            }
            list.Add(shop);
        }
        Kinds = kinds;
        foreach (var (kind, list) in _lists.ToList())
        {
            _lists[kind] = list
                .OrderBy(shop => schedule.Battles.ToList().FindIndex(battle => battle.Battle == shop.FirstBattle))
                .ThenBy(shop => shop.Shop).ToList();
            // The sort produced a new list of the same length, so Count - 1 is still the last,
            // newest entry.
            _picked[kind] = list.Count - 1;
        }
    }

    public IReadOnlyList<MarathonShop> Shops(MarathonShopKind kind) => _lists[kind];

    public MarathonShop Selected(MarathonShopKind kind) => _lists[kind][_picked[kind]];

    public bool IsNewest(MarathonShopKind kind) => _picked[kind] == _lists[kind].Count - 1;

    // Wraps; returns whether the pick moved.
    public bool Cycle(MarathonShopKind kind, int step)
    {
        var candidates = _lists[kind].Count;
        if (candidates < 2) return false; // nothing to choose between
        // Adding candidates keeps a negative step non-negative before the modulo: pick 0, step -1,
        // 3 shops gives (0 - 1 + 3) % 3 = 2.
        _picked[kind] = (_picked[kind] + step + candidates) % candidates;
        return true;
    }

    // Resets every kind's pick to the newest town.
    public void Reset()
    {
        foreach (var kind in _lists.Keys) _picked[kind] = _lists[kind].Count - 1;
    }

    public OpenShop Command(MarathonShopKind kind) => new(Selected(kind).Shop);

    // The menu-memory key: the picked shop id of each kind, so a switched town gives a new key.
    public string StateKey() => string.Join(",", Kinds.Select(kind => Selected(kind).Shop));

    // The display town name. A name shared by several shops of the same kind gets its numeric
    // suffix plus one appended; unshared names and names without a numeric suffix are shown bare.
    public string TownName(MarathonShop shop)
    {
        var base_ = BaseName(shop, out var variant);
        // For example, "SHOP_WEAPON_NORTH_GATE_1" shown beside another NORTH GATE weapon shop
        // reads "NORTH GATE 2".
        if (!_lists[shop.Kind].Any(other => other.Shop != shop.Shop && BaseName(other, out _) == base_) || variant < 0)
            return base_; // uncrossed names and names without a number stay bare
        return $"{base_} {variant + 1}";
    }

    // Prefix stripped, numeric suffix split off into `variant` (-1 when there is none).
    private static string BaseName(MarathonShop shop, out int variant)
    {
        var name = shop.Name;
        // Names must start with one of the two prefixes; any other name is cut at 10 characters.
        name = name.StartsWith("SHOP_WEAPON_", StringComparison.Ordinal)
            ? name[12..] : name[10..]; // "SHOP_WEAPON_" / "SHOP_ITEM_"
        variant = -1;
        var us = name.LastIndexOf('_');
        // us > 0 keeps a leading underscore from being split, and a non-numeric tail stays part of
        // the name.
        if (us > 0 && int.TryParse(name[(us + 1)..], out var occurrence))
        {
            variant = occurrence; name = name[..us];
        }
        return name.Replace('_', ' ');
    }

    // "WEAPON SHOP <TOWN>+" with the newest marker (or a space); padded to `width`.
    public string Label(MarathonShopKind kind, int width = 0)
        => $"{(kind == MarathonShopKind.Weapon ? "WEAPON" : "ITEM")} SHOP <{TownName(Selected(kind))}>{(IsNewest(kind) ? NewestMarker : ' ')}"
            .PadRight(width);

    // The widest label any pick can produce, so every button can be padded to the same width.
    public int LongestLabel()
    {
        var width = 0;
        foreach (var kind in Kinds)
            foreach (var shop in _lists[kind])
                width = Math.Max(width, $"{(kind == MarathonShopKind.Weapon ? "WEAPON" : "ITEM")} SHOP <{TownName(shop)}>{NewestMarker}"
                    .Length);
        return width;
    }
}
