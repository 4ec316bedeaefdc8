using System;
using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;

namespace SF2.Host;

/// <summary>
/// The test battle's fixed "M2 strength": the stats every ally fights with.
/// Level 40; ATT 80; DEF 60; AGI 60; MOV 7; HP/MP max 200/60; resist 60;
/// prowess 40; HP/MP 1/1; the ally's weapon in the first slot, the rest of the
/// inventory empty. After that <see cref="AllyStart.HealLivingAndImmortalAllies"/>
/// applies the battle-setup healing.
/// </summary>
public static class M2Strength
{
    private const int Allies = 7;
    private const int Level = 40;
    private const int Attack = 80;
    private const int Defense = 60;
    private const int Agility = 60;
    private const int Move = 7;
    private const int HpMax = 200;
    private const int MpMax = 60;
    private const int Resist = 60;
    private const int Prowess = 40;
    /// <summary>
    /// 127 marks an empty slot and also masks the low seven bits that hold an item id.
    /// </summary>
    private const int Nothing = 127;

    /// <summary>Index = ally; value = weapon id, with the equipped flag in bit 7.</summary>
    private static readonly int[] Weapons = new[] { 0x80 | 66, 0x80 | 99, 0x80 | 83, 0x80 | 43, 0x80 | 100, 0x80 | 108, Nothing };

    public const string Note = "the M2 playthrough's fixed strength (task F-41's recordings: level 40, ATT 80, DEF 60, AGI 60, MOV 7, HP/MP max 200/60, resist 60, prowess 40, HP/MP 1, the ally's weapon equipped and the rest empty)";

    public static void Apply(BattleState state, ImmutableArray<ItemDefinition> items)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Only the first seven combatants change, and never more than the combatant array holds,
        // so a smaller battle stops early.
        for (var a = 0; a < Allies && a < state.Combatants.Length; a++)
        {
            var c = state.Combatants[a];
            c.Level = Level;
            c.Attack = c.Attack with { Base = Attack };
            c.Defense = c.Defense with { Base = Defense };
            c.Agility = c.Agility with { Base = Agility };
            c.Move = c.Move with { Base = Move };
            c.Resistance = c.Resistance with { Base = Resist };
            c.Prowess = c.Prowess with { Base = Prowess };
            c.HpMax = HpMax;
            c.Hp = 1;
            c.MpMax = MpMax;
            c.Mp = 1;

            var inv = new ItemSlot[4];
            for (var s = 0; s < inv.Length; s++)
            {
                // Bit 7 of the entry is the equipped flag and the rest is the id. The last entry
                // is Nothing, so that ally starts with no weapon.
                inv[s] = s == 0
                    ? new ItemSlot(Weapons[a] & Nothing, (Weapons[a] & 0x80) != 0,
                        false, false, false)
                    : new ItemSlot(Nothing, false, false, false, false);
            }
            c.Items = inv;
            // This runs after the items are set, so the recomputed stats include the new weapon.
            DerivedStats.UpdateCombatantStats(state, a, items);
        }
        // The healing runs once after the loop, when every ally has final stats and 1 HP/MP.
        AllyStart.HealLivingAndImmortalAllies(state, items);
    }
}
