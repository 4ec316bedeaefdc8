using SF2.Core.Battle.Rules;
using SF2.Core.Data;

namespace SF2.Core.Battle.Loop;

/// <summary>"A playthrough from the game's actual beginning builds every state naturally."
/// <para>One thing has to be carried over by hand: a battle checkpoint preloads save RAM with the
/// battle-prep ROM's leftover overlay SRAM ($ae29–$c82f), which overlaps Bowie's level byte and
/// stat arrays, so the first checkpoints' Bowies carry stats the real game never computes for a
/// level-1 character. The values are a pure function of his class data —
/// <c>InitializeAllyStats</c> (levelup.asm:264-279) on a level-1, 0-EXP ally — and
/// <see cref="DerivedStats.UpdateCombatantStats"/> derives the per-side stat totals the same way.
/// Level-0 allies are outside this rule (the no-overlay clean image keeps them at zero).</para>
/// <para>UndoBattleTestOverride is shared with Bowie's own day-one advance: by the first battle he
/// has been advanced once (fresh ROM Egress = original + Mama's Root), but InitializeBowie
/// re-created him at the class base before the battle, so the same function undoes both.</para></summary>
public static class NaturalStart
{
    /// <summary>Bowie's ally index (allies.z80 ALLY_RECORD_0).</summary>
    private const int Bowie = 0;

    /// <summary>Rebuilds the pre-touched Bowie to exactly what <c>TestForLevelRestore</c> +
    /// <c>LoadBattleSetup</c> hand StatRestore (a0/1, spell preparation spells.asm:240-272),
    /// <c>CreateCombatant</c> (a1/2-4) and the round-3 display refresh (a6+): the universal ally
    /// creation of a level-1, 0-EXP, 1-move ally — HP = its hp_max_growth StartValue (the fold
    /// adds only growth Mods, and the saved SRAM HP is stale pre-level-up), MP = 0 for every
    /// class (spells.asm:291: the ClassTable MP column is the command menu's magic submenu
    /// display, dead data — the class's magic has no growth block), ATK/DEF/AGI = their
    /// StartValues (getstats.asm:77-229), LP = the FIXED custom-character constant
    /// <c>LifePointsLow1Met2</c> = 5 (code_44b39.asm:309-320). SpellPower stays its default 1 (the custom character has no spell power; the death cell range pins it).</summary>
    /// <exception cref="NotSupportedException">A start is outside the rule: the roster has no
    /// Bowie definition, Bowie is not at level 1, or his class has no stats block. No Bowie-class
    /// character advances by battles in the game — Bowie is the only one with a battle growth
    /// program (levelup.asm:287-300) — so any of these is a harness/data bug, surfaced loudly
    /// rather than an unproven state silently flagged accurate.</exception>
    public static BattleState UndoBattleTestOverride(BattleState start, BattleSessionData data)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(data);
        // Bowie is index 0, so an empty roster is the only way he can be missing. Checking first
        // turns an index error into the documented exception.
        if (data.Battle.Allies.Length <= 0)
        {
            throw new NotSupportedException(
                "NaturalStart: the data has no definition for Bowie (ally 0).");
        }

        AllyDefinition bowie = data.Battle.Allies[Bowie];
        // This checks the roster's starting level. The current level of the combatant in the state
        // is checked separately below.
        if (bowie.Start.Level != 1)
        {
            // InitializeAllyStats levels a starting-level-5 ally up six times, and each level-up
            // hands battle RNG rolls to LOAD_STATGAINS_LOOP — not a function of the class data.
            throw new NotSupportedException(
                $"NaturalStart: Bowie starts at level {bowie.Start.Level}; " +
                "InitializeAllyStats would level him up with random draws (levelup.asm:301-308), " +
                "which are not reproduced.");
        }

        // One growth block per class — all four shipped definitions tie their magic script to one
        // stats block (AllyRosterTables.CheckFullAlliesRosterWithTwoGroups), so the single block
        // here is the class's.
        if (bowie.Growth.Blocks.Length <= 0)
        {
            // Blocks[0] below needs at least one block.
            throw new NotSupportedException("NaturalStart: Bowie has no stats block.");
        }

        // Work on a copy, so the caller's start state is never changed, even when the level check
        // below throws.
        BattleState s = BattleStateCopy.Clone(start);
        // A combatant already past level 1 carries stats he has earned, not starting ones, so
        // rebuilding him would wipe real progress.
        if (DerivedStats.CombatantAt(s, Bowie).Level != 1)
        {
            throw new NotSupportedException(
                $"NaturalStart: Bowie is at level {DerivedStats.CombatantAt(s, Bowie).Level}, " +
                "not 1; his stats are not the starting ones to rebuild.");
        }

        ClassGrowth block = bowie.Growth.Blocks[0];
        Combatant c = DerivedStats.CombatantAt(s, Bowie);
        // HpMax and Hp both take the start value and the saved Hp is ignored. For example, a start
        // of 12 gives 12/12 whatever the overlay left behind.
        c.HpMax = c.Hp = block.Hp.Start;
        // MP is 0 for every class.
        c.MpMax = c.Mp = 0;
        // Only Base is replaced. The with-copy keeps the stat record's other members.
        c.Attack = c.Attack with { Base = block.Att.Start };
        c.Defense = c.Defense with { Base = block.Def.Start };
        c.Agility = c.Agility with { Base = block.Agi.Start };
        // The totals are derived last, after every base is set. Running this earlier would leave
        // totals computed from the overlay values.
        DerivedStats.UpdateCombatantStats(s, Bowie, data.Items);
        return s;
    }
}
