using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SF2.Core.Data;
using SF2.Core.Random;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// One level-up for an ally: each base stat grows by its growth curve and is clamped to its cap,
/// the level is incremented, at most one spell listed for the new level is learned, and the
/// results are published to the level-up scratch buffer.
/// </summary>
public static class LevelUp
{
    /// <summary>The highest class id that is not promoted.</summary>
    private const int ClassLastNonPromoted = 11;

    /// <summary>The lowest promoted class id.</summary>
    private const int ClassFirstPromoted = 12;

    /// <summary>Promoted classes look up their spells this many levels above their level.</summary>
    private const int ClassExtraLevel = 20;

    /// <summary>From this level on, a fixed growth step is used instead of the curve.</summary>
    private const int ProjectionLevel = 30;

    /// <summary>Level cap for classes that are not promoted.</summary>
    private const int LevelCapBase = 40;

    /// <summary>Level cap for promoted classes.</summary>
    private const int LevelCapPromoted = 99;

    /// <summary>Caps for max HP, max MP, attack, defense and agility.</summary>
    private const int HpCap = 200;
    private const int MpCap = 200;
    private const int AttCap = 200;
    private const int DefCap = 200;
    private const int AgiBaseCap = 100;

    /// <summary>The marker for an empty spell slot.</summary>
    private const int SpellNothing = 63;

    /// <summary>The number of cells in the level-up result buffer.</summary>
    private const int ResultSize = 8;

    /// <summary>Levels up the ally at <paramref name="allyIndex"/> and writes the results to the
    /// level-up scratch buffer.</summary>
    public static void Apply(BattleState state, int allyIndex, BattleData data)
    {
        // Only ally slots 0-31 are accepted. These checks throw before any stat is changed.
        if (allyIndex is >= 0 and <= 31) { }
        else throw new NotSupportedException($"LevelUp: index {allyIndex} is not an ally slot (0-31); the ROM would address a combatant outside the ally table or halt (levelup.asm:15, :35-37)");

        Combatant ally = DerivedStats.CombatantAt(state, allyIndex);
        if (ally.Class is not int classId)
            throw new NotSupportedException($"LevelUp: combatant {allyIndex} has no class");

        if (ally.Spells.Length != 4)
            throw new NotSupportedException($"LevelUp: combatant {allyIndex} has {ally.Spells.Length} spell slots, expected 4 (COMBATANT_SPELLSLOTS_COUNTER)");
        if (state.Scratch.LevelUpResult.Length != ResultSize)
            throw new NotSupportedException($"LevelUp: LEVELUP_ARGUMENTS holds {state.Scratch.LevelUpResult.Length} bytes, expected {ResultSize}");

        // Classes 12 and up stop at level 99, all others at 40.
        int cap = classId >= ClassFirstPromoted ? LevelCapPromoted : LevelCapBase;

        ClassGrowth? block = data.FindGrowthBlock(allyIndex, classId);
        // The cap test uses the current level, so a non-promoted ally at 39 still rises to 40.
        if (block is null || ally.Level >= cap)
        {
            // No growth block or the level cap is reached: level 0xFF, no gains, no spell.
            WriteResult(state, level: 0xFF, hp: 0, mp: 0, att: 0, def: 0, agi: 0, spell: 0xFF);
            return;
        }

        DerivedStats.RequireSupported(ally, data.Items);
        StatGrowth[] growth = [block.Hp, block.Mp, block.Att, block.Def, block.Agi];
        // Level 0 is allowed only when all five curves are None, since then no curve row is read.
        if (ally.Level < 1 && growth.Any(g => g.Curve != GrowthCurveKind.None))
            // The growth curve would be indexed before its first entry.
            throw new NotSupportedException($"LevelUp: ally {allyIndex} is at level {ally.Level}; CalculateStatGain would index the growth curve before its first entry (levelup.asm:361-364)");

        int level = ally.Level;

        // Each stat with a curve takes two random draws, in the order HP, MP, attack, defense,
        // agility. Reordering these calls changes every stat's outcome for the same random state.
        int hpGain = CalculateStatGain(state, data, block.Hp, ally.HpMax, level);
        // The published gain is the computed one, not the difference after clamping. At 198 HP a
        // gain of 5 stores 200 but reports 5.
        ally.HpMax = DerivedStats.IncreaseAndClampWord(ally.HpMax, hpGain, HpCap);

        int mpGain = CalculateStatGain(state, data, block.Mp, ally.MpMax, level);
        ally.MpMax = DerivedStats.IncreaseAndClampByte(ally.MpMax, mpGain, MpCap);
        int attGain = CalculateStatGain(state, data, block.Att, ally.Attack.Base, level);
        ally.Attack = ally.Attack with { Base = DerivedStats.IncreaseAndClampByte(ally.Attack.Base, attGain, AttCap) };
        int defGain = CalculateStatGain(state, data, block.Def, ally.Defense.Base, level);
        ally.Defense = ally.Defense with { Base = DerivedStats.IncreaseAndClampByte(ally.Defense.Base, defGain, DefCap) };
        int agiGain = CalculateStatGain(state, data, block.Agi, ally.Agility.Base, level);
        ally.Agility = ally.Agility with { Base = DerivedStats.IncreaseAndClamp7Bits(ally.Agility.Base, agiGain, AgiBaseCap) };

        int newBaseLevel = level + 1;
        ally.Level = newBaseLevel & 0xFF;

        // The spell lookup uses the incremented level, offset for promoted classes.
        int trueLevel = classId < ClassFirstPromoted
            ? newBaseLevel
            : newBaseLevel + ClassExtraLevel;
        // Learn at most one listed spell at this level.
        int learnedSpell = 0xFF;
        // A promoted ally going from level 9 to 10 matches entries listed for level 30.
        foreach (SpellLearning entry in SpellList(data, allyIndex, block))
        {
            // Only the low bytes of the two levels are compared.
            if ((entry.Level & 0xFF) != (trueLevel & 0xFF))
                continue;
            if (LearnSpell(ally, entry.Spell) == LearnSpellResult.Success)
                learnedSpell = entry.Spell.Raw;
            // Stops at the first entry for this level whether or not it was learned, so a second
            // spell at the same level is never tried.
            break;
        }

        // Derived stats are rebuilt after the base stats and spells change, before the result is
        // published.
        DerivedStats.UpdateCombatantStats(state, allyIndex, data.Items);
        WriteResult(state, level: newBaseLevel & 0xFF, hp: hpGain & 0xFF, mp: mpGain & 0xFF,
            att: attGain & 0xFF, def: defGain & 0xFF, agi: agiGain & 0xFF, spell: learnedSpell);
    }

    /// <summary>The block's spell list, or the ally's first block's list when the block has none.</summary>
    private static IEnumerable<SpellLearning> SpellList(BattleData data, int allyIndex, ClassGrowth block) => block.Spells
        ?? data.Allies[allyIndex].Growth.Blocks[0].Spells
        ?? throw new InvalidOperationException("The first block of an ally cannot refer to itself.");

    /// <summary>Searches the slots from the highest down for the same spell: a known level that is
    /// the same or higher leaves the slots alone, a lower one is raised. Otherwise the spell goes
    /// into the first empty slot; with none empty, there is no room.</summary>
    internal static LearnSpellResult LearnSpell(Combatant ally, SpellEntry spell)
    {
        // The slots are never edited in place. A changed copy replaces ally.Spells.
        SpellSlot[] original = (SpellSlot[])ally.Spells.Clone();
        // Slots are checked from the highest down, so when a spell sits in two slots, the higher
        // one decides.
        for (int i = original.Length - 1; i >= 0; i--)
        {
            if (original[i].Spell != spell.Index)
                continue; // move to the next lower slot
            if (spell.Level <= original[i].Level)
                return LearnSpellResult.KnownAtSameOrHigherLevel;
            SpellSlot[] cleared = (SpellSlot[])original.Clone();
            cleared[i] = new SpellSlot(spell.Index, spell.Level);
            ally.Spells = cleared;
            return LearnSpellResult.Success;
        }
        for (int slot = 0; slot < original.Length; slot++)
        {
            // An empty slot holds spell 63, and the lowest such slot is filled.
            if (original[slot].Spell != SpellNothing)
                continue; // move to the next higher slot
            SpellSlot[] learned = (SpellSlot[])original.Clone();
            learned[slot] = new SpellSlot(spell.Index, spell.Level);
            ally.Spells = learned;
            return LearnSpellResult.Success;
        }
        return LearnSpellResult.NoRoom;
    }

    internal enum LearnSpellResult { Success, KnownAtSameOrHigherLevel, NoRoom }

    /// <summary>The gain for one stat, in 16-bit unsigned math: this level's share of
    /// (Projected − Start), randomized by two draws and rounded, plus one when the stat would still
    /// fall short of Start + (Projected − Start)·TotalGained/256. From the projection level on, a
    /// fixed step is used.</summary>
    internal static int CalculateStatGain(BattleState state, BattleData data, StatGrowth growth, int current, int level)
    {
        if (growth.Curve == GrowthCurveKind.None)
        {
            return 0;
        }

        // The & applies after the subtraction, so a Projected below Start wraps: 10 − 20 gives
        // 65526.
        int range = growth.Projected - growth.Start & 0xFFFF;
        int total;
        int thisLevel;
        if (level >= ProjectionLevel)
        {
            // From level 30 the step is 1.5 in 8.8 fixed point. With equal draws the increment is
            // (384 + 128) >> 8 = 2.
            total = 256;
            thisLevel = 384;
        }
        else
        {
            GrowthCurveStep row = data.Curve(growth.Curve).ForLevel(level + 1);
            total = row.TotalGained;
            // thisLevel is in 8.8 fixed point. Range 40 with GainedThisLevel 16 gives 640, or 2.5.
            thisLevel = (range * row.GainedThisLevel) & 0xFFFF;
        }

        // One random draw is added, a second one subtracted, then the rounding bias.
        int randomBias = (thisLevel + Sf2Random.Draw(state, 128)) & 0xFFFF;
        randomBias = (randomBias - Sf2Random.Draw(state, 128)) & 0xFFFF;
        randomBias = (randomBias + 128) & 0xFFFF;

        // The high byte is the whole gain. 640 + 128 = 768 gives 3 when the draws cancel.
        int increment = randomBias >> 8;

        // This is range times TotalGained over 256, rounded. Range 40 with total 128 gives (5120 +
        // 128) >> 8 = 20.
        int projected = (((range * total) & 0xFFFF) + 0x80 & 0xFFFF) >> 8;

        int adjustment = projected + growth.Start & 0xFFFF;
        int target = (current + increment) & 0xFFFF;
        // The compare is signed 16-bit. Start 10 and projected 20 give 30. Current 27 plus
        // increment 2 is 29, short of 30, so the gain is 3.
        int targetRounded = ((short)target >= (short)adjustment) ? increment : increment + 1;
        return targetRounded;
    }

    /// <summary>Writes the new level, the five stat gains and the learned spell (0xFF for none) to
    /// the first seven result cells; the last cell keeps its value.</summary>
    private static void WriteResult(BattleState state, int level, int hp, int mp, int att, int def, int agi, int spell)
    {
        // The last cell is copied through unchanged. The buffer array is replaced, not written in
        // place.
        byte[] result = (byte[])state.Scratch.LevelUpResult.Clone();
        result[0] = (byte)level;
        result[1] = (byte)hp;
        result[2] = (byte)mp;
        result[3] = (byte)att;
        result[4] = (byte)def;
        result[5] = (byte)agi;
        result[6] = (byte)spell;
        state.Scratch.LevelUpResult = result;
    }
}
