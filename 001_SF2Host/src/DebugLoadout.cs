using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Data;

namespace SF2.Host;

/// <summary>
/// The harness's debug loadout (--debug-loadout): every ally on the field gets spells in its
/// empty spell slots, usable items in its empty item slots and 30 MP, so the battle's spell and
/// item menus have something to show.
/// </summary>
public static class DebugLoadout
{
    /// <summary>The MP every ally is given.</summary>
    private const int Mp = 30;

    /// <summary>The spells handed out, the first of the spell table, at level 1.</summary>
    private const int Spells = 4;

    /// <summary>An empty spell slot.</summary>
    private const int SpellNothing = 63;

    /// <summary>An empty item slot.</summary>
    private const int ItemNothing = 127;

    /// <summary>Fills the empty spell and item slots of the allies on the field and gives them 30 MP.</summary>
    public static void Grant(BattleState state, ImmutableArray<ItemDefinition> items)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Items that cast a spell when used, weapons and rings left out: what the item menu's
        // USE can act on.
        int[] usable = items.Where(item => item.UseSpell.Index != SpellEntry.NothingIndex && !item.IsWeapon && !item.IsRing)
            .Select(item => item.Index).ToArray();
        foreach (Combatant ally in state.Combatants.Where(c => c.Side == Side.Ally && c.IsActive))
        {
            ally.MpMax = Math.Max(ally.MpMax, Mp);
            ally.Mp = Mp;
            SpellSlot[] spells = ally.Spells.ToArray();
            int nextSpell = 0;
            for (int slot = 0; slot < spells.Length && nextSpell < Spells; slot++)
            {
                if (spells[slot].Spell != SpellNothing) continue;
                // A spell the ally already knows is not given twice.
                while (nextSpell < Spells && spells.Any(s => s.Spell == nextSpell)) nextSpell++;
                if (nextSpell < Spells) spells[slot] = new SpellSlot(nextSpell++, 1);
            }
            ally.Spells = spells;
            ItemSlot[] held = ally.Items.ToArray();
            int nextItem = 0;
            for (int slot = 0; slot < held.Length && nextItem < usable.Length; slot++)
            {
                if (held[slot].Item != ItemNothing) continue;
                held[slot] = new ItemSlot(usable[nextItem++], false, false, false, false);
            }
            ally.Items = held;
        }
    }
}
