using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Game;

namespace SF2.Host.Field;

/// <summary>
/// Runtime-owner seam for the field-menu probes: sets up a fixed, known
/// party rather than running the initial party build. It places the real
/// runtime model (<c>GameState</c>/<c>BattleState</c>) into a deterministic
/// state for the status/EQUIP/ITEM/SPELL menus.
/// <para>
/// The party: ally 0 (POISON; Detox, Heal and Egress; Antidote, Middle Sword,
/// Medical Herb or Brave Apple, Power Ring), ally 1 (POISON+STUN, Detox level 2,
/// Medical Herb), ally 2 (POISON+STUN+CURSE, Detox level 3, equipped Evil Ring)
/// and ally 3 (CURSE only, no spells, equipped Evil Ring). Flags 0..61 are
/// cleared first, then each ally's flag and its 32+ally flag are set.
/// </para>
/// </summary>
public static class FieldMenuFixture
{
    const int ItemNothing = 127, BraveApple = 15, MedicalHerb = 0, Antidote = 3,
        PowerRing = 19, EvilRing = 25, MiddleSword = 58;   // EQUIPMNT.ASM indices
    const int SpellHeal = 0, SpellDetox1 = 2, SpellDetox2 = 66, SpellDetox3 = 130,
        SpellEgress = 10;
    const int EquippedBit = 0x80;
    const int AllySlots = 4;

    /// <summary>
    /// Mutates <paramref name="state"/> to the fixed field-menu party. Call
    /// only at the field owner (Mode 3) — the same out-of-battle context the
    /// real STATUS/EQUIP/ITEM/SPELL menus serve.
    /// </summary>
    public static void Apply(GameState state, BattleData? data, string name)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Any other name throws, so only these two fixtures can be applied.
        if (name is not ("menu" or "menu-apple"))
            throw new ArgumentOutOfRangeException(nameof(name), name, "not a field-menu fixture");
        var s = state.Saved;
        // Only flags 0..61 are dropped; flags outside that range stay set.
        s.SetFlags = s.SetFlags.Where(flag => flag is < 0 or > 61).ToArray();
        for (var ally = 0; ally < AllySlots; ally++)
            s.SetFlags = s.SetFlags.Append(ally).Append(32 + ally).Distinct().Order().ToArray();
        Poke(s, 0, spells: [SpellDetox1, SpellHeal, SpellEgress, 63],
            items: [Antidote, MiddleSword, name == "menu-apple" ? BraveApple : MedicalHerb, PowerRing],
            status: StatusEffects.None with { Poison = true });
        Poke(s, 1, spells: [SpellDetox2, 63, 63, 63],
            items: [MedicalHerb, ItemNothing, ItemNothing, ItemNothing],
            status: StatusEffects.None with { Poison = true, Stun = true });
        Poke(s, 2, spells: [SpellDetox3, 63, 63, 63],
            items: [EquippedBit | EvilRing, ItemNothing, ItemNothing, ItemNothing],
            status: StatusEffects.None with { Poison = true, Stun = true, Curse = true });
        Poke(s, 3, spells: [63, 63, 63, 63],
            items: [EquippedBit | EvilRing, ItemNothing, ItemNothing, ItemNothing],
            status: StatusEffects.None with { Curse = true });
        // Stats are recomputed only after every slot is written, so equipped items count toward
        // them.
        for (var ally = 0; ally < AllySlots; ally++)
            DerivedStats.UpdateCombatantStats(s, ally, data!.Items);
        ForceMembership.UpdateForce(s);
    }

    static void Poke(BattleState saved, int ally, IReadOnlyList<int> spells,
        IReadOnlyList<int> items, StatusEffects status)
    {
        // First throws if no ally has this index.
        var ui = saved.Combatants.First(c => c.Side == Side.Ally && c.Index == ally);
        ui.Level = 2;
        ui.MpMax = 30;
        ui.Mp = 30;
        // Each spell entry packs the id in the low 6 bits and the level minus one above them, so
        // 66 gives id 2 at level 2, 130 gives id 2 at level 3, and 63 gives id 63 at level 1.
        ui.Spells = spells.Select(entry => new SpellSlot(entry & 63, (entry >> 6) + 1)).ToArray();
        // Bit 0x80 marks the item as equipped and the low 7 bits hold its index, so 0x80|25
        // becomes item 25, equipped.
        ui.Items = items.Select(entry => new ItemSlot(
            entry & 0x7F, (entry & EquippedBit) != 0, false, false, false)).ToArray();
        ui.Status = status;
    }
}
