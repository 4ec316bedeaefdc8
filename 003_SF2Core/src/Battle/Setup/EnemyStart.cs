using System.Collections.Immutable;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Setup;

/// <summary>enemystart.asm:35's positioning and the neutral battle entities.</summary>
public static class EnemyStart
{
    /// <summary>Combatant index 128, enemies start.</summary>
    private const int EnemiesStart = 128;

    private const int EnemyCount = 32;

    /// <summary>initializeenemybattleposition.asm:27's <c>0x7F</c> mask.</summary>
    private const int EntryIndexMask = 0x7F;

    private const int BattleToMoun = 32;
    private const int JaroEnemy = 0x8F;
    private const int AllyJaro = 23;
    private const int SpawnHidden = 2;
    private const int Neutral = 8;
    private const int LastEnemy = 159;

    /// <summary>The battle's completed flag: this plus the battle.</summary>
    private const int BattleCompletedFlagsStart = 500;

    /// <summary>
    /// enemystart.asm:35 → initializeallenemiesbattlepositions.asm:37: every
    /// enemy slot in turn.
    /// </summary>
    public static void InitializeAllEnemiesBattlePositions(BattleState state, EnemySpawnData data)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        for (int slot = 0; slot < EnemyCount; slot++)
        {
            InitializeEnemyBattlePosition(state, data, EnemiesStart + slot);
        }
    }

    /// <summary>
    /// initializeenemybattleposition.asm:27 (one combatant index).
    /// <para>
    /// Battle 32 (Jaro's): while Jaro is in the force, Jaro's enemy entry is skipped.
    /// Entries beyond the setup's enemies, and those that spawn later, are hidden.
    /// </para>
    /// </summary>
    private static void InitializeEnemyBattlePosition(BattleState state, EnemySpawnData data, int index)
    {
        // The skipped slot keeps whatever it already held; no setup is read for it.
        if (state.Battle == BattleToMoun && index == JaroEnemy && HasJaroJoinedTheForce(state))
        {
            return;
        }

        BattleSetup setup = SetupOf(state, data);
        var spawns = setup.Enemies;
        // The enemy's array slot: index 143 is slot 47.
        Combatant combatant = state.Combatants[32 + (index - EnemiesStart)];
        if (spawns.IsEmpty)
        {
            throw new NotSupportedException(
                $"InitializeEnemyBattlePosition for enemy {index}: the battle's spriteset has no enemy entry, so the ROM "
                + "would read the trigger regions of the section that follows it (initializecombatants.asm:134-136)");
        }

        // Slots past the setup's enemies are hidden with no activation, taking their trigger
        // regions from the first entry.
        if (index - EnemiesStart >= spawns.Length)
        {
            MarkHidden(combatant, 0, spawns[0]);
            return;
        }

        // For indices 128 to 159 the mask gives the same entry as index - 128: 130 reads entry 2.
        EnemyPlacement placement = spawns[index & EntryIndexMask];
        int spawn = (int)placement.Behavior.Spawn;
        // A spawn of 2 or more hides the enemy with the spawn value in the high byte: spawn 2
        // gives activation 0x200.
        if (spawn >= SpawnHidden)
        {
            MarkHidden(combatant, spawn << 8, placement);
            return;
        }

        EnemySpawns.InitializeEnemyStats(state, data, index, placement);
    }

    private static void MarkHidden(Combatant c, int activation, EnemyPlacement regionsEntry)
    {
        c.Activation = activation & 0xFFFF;
        c.HpMax = 0;
        c.Hp = 0;
        c.X = -1;

        // The trigger regions come from the entry, their low nibble only.
        c.Region1 = regionsEntry.Behavior.PrimaryRegion & 0x0F;
        c.Region2 = regionsEntry.Behavior.SecondaryRegion & 0x0F;
    }

    /// <summary>Whether Jaro is among the force's current members.</summary>
    private static bool HasJaroJoinedTheForce(BattleState state)
    {
        // Refreshes the force into Scratch.Targets first, so the search reads the current members
        // and the scratch list is overwritten.
        ForceMembership.UpdateForce(state);
        return Array.IndexOf(state.Scratch.Targets, (byte)AllyJaro) >= 0;
    }

    /// <summary>
    /// The battle's neutral entities from beforebattlecutscenesdata.asm's
    /// BATTLE_*_NEUTRALENTITYCOORDS. They land at combatant indices from
    /// LastEnemy down, in the order they're read, only while the battle's
    /// completed flag is unset.
    /// </summary>
    public static void PositionNeutralBattleEntities(
        BattleState state,
        ImmutableArray<NeutralBattleEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Battle is not { } battle)
        {
            throw new NotSupportedException("PositionNeutralBattleEntities outside a battle");
        }

        // Once the battle is completed no neutral entity is placed.
        if (GameFlags.Check(state, BattleCompletedFlagsStart + battle))
        {
            return;
        }

        // Entities fill from combatant 159 down: three entities take 159, 158 and 157, array slots
        // 63, 62 and 61.
        int entry = LastEnemy;
        foreach (var (entityBattle, x, y) in entities)
        {
            if (entityBattle != battle)
            {
                continue;
            }

            Combatant combatant = state.Combatants[32 + (entry - EnemiesStart)];
            combatant.HpMax = 0;
            combatant.Hp = 0;
            combatant.Status = StatusEffects.None;
            // Bit 8 is added to whatever activation the slot already had.
            combatant.Activation |= 8;
            combatant.X = x;
            combatant.Y = y;
            entry--;
        }
    }

    /// <summary>The current battle's setup; outside a battle with a known setup there is none.</summary>
    private static BattleSetup SetupOf(BattleState state, EnemySpawnData data)
    {
        if (state.Battle is not { } battle || battle < 0 || battle >= data.Setups.Length)
        {
            throw new NotSupportedException(
                $"enemy setup outside a battle with a known spriteset (battle {state.Battle?.ToString() ?? "none"})");
        }

        return data.Setups[battle];
    }
}
