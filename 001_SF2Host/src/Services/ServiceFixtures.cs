/*
 * Rewrites saved party state for the "shop-preview" fixture. It keeps only set flags in 0..29 and
 * 32..61 and adds a fixed set of flags. It then gives allies 0, 1 and 2 a fixed class, level,
 * stats and items through Configure, which finishes each ally by calling
 * DerivedStats.UpdateCombatantStats.
 */
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Game;

namespace SF2.Host.Services;

/// <summary>Fixed party state for service-menu captures.</summary>
public static class ServiceFixtures
{
    private const int ItemMedicalHerb = 0; // itm-medical-herb.dsl
    private const int ItemAntidote = 3;
    private const int ItemMiddleSword = 58; // itm-middle-sword.dsl
    private const int ItemWoodenRod = 85; // itm-wooden-rod.dsl
    private const int ItemNothing = 127; // Last Item Table entry
    /// <summary>
    /// Item ids fit in bits 0..6, so Configure masks with ItemNothing (127) to get the id and tests
    /// this bit for equipped; e.g. ItemMiddleSword | EquippedBit = 186, and 186 &amp; 127 = 58 with
    /// the bit set.
    /// </summary>
    private const int EquippedBit = 128; // inventory LSB; grid pixels stay on bits 0..6

    /// <summary>Applies the named fixture; only shop-preview is known.</summary>
    public static void Apply(GameState state, BattleSessionData data, string fixture)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        if (fixture != "shop-preview")
        {
            throw new ArgumentException($"unknown services fixture '{fixture}'", nameof(fixture));
        }
        var saved = state.Saved;
        var flags = saved.SetFlags.Where(f => f is >= 0 and <= 29 or >= 32 and <= 61).ToList();
        foreach (var flag in new[] { 0, 1, 2, 32, 33, 34 })
        {
            flags.Add(flag);
        }
        // Sorting keeps SetFlags ascending after the fixed flags are appended at the tail.
        flags.Sort();
        saved.SetFlags = flags.ToArray();
        Configure(saved, data, 0, 0, 5, 6, 4, ItemMiddleSword | EquippedBit, ItemMedicalHerb, ItemAntidote);
        Configure(saved, data, 1, 0, 5, 8, 5);
        Configure(saved, data, 2, 3, 5, 5, 4, ItemWoodenRod | EquippedBit);
    }

    private static void Configure(
        BattleState saved,
        BattleSessionData data,
        int ally,
        int classIndex,
        int level,
        int attack,
        int defense,
        params int[] items)
    {
        // Single throws unless exactly one ally has this index.
        var unit = saved.Combatants.Single(x => x.Side == Side.Ally && x.Index == ally);
        unit.Class = classIndex;
        unit.Level = level;
        unit.Exp = 0;
        unit.HpMax = unit.Hp = 10;
        unit.MpMax = unit.Mp = 0;
        unit.Status = StatusEffects.None;
        unit.Attack = new Stat(attack, attack);
        unit.Defense = new Stat(defense, defense);
        // Each ally gets four slots, all first set to ItemNothing; passed items fill slots from 0
        // upward, and a fifth item would throw IndexOutOfRangeException.
        var slots = new ItemSlot[4];
        for (int slot = 0; slot < slots.Length; slot++)
        {
            slots[slot] = new ItemSlot(ItemNothing, false, false, false, false);
        }
        for (int index = 0; index < items.Length; index++)
        {
            slots[index] = new ItemSlot(items[index] & ItemNothing, (items[index] & EquippedBit) != 0, false, false, false);
        }
        unit.Items = slots;
        // Runs only after class, level, stats and items have all been written.
        DerivedStats.UpdateCombatantStats(saved, ally, data.Battle.Items);
    }
}
