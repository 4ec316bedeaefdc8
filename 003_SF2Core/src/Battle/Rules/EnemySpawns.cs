using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Enemy spawning, as specified by SF2DISASM <c>code/init/spawnenemies.asm</c>: rebuilding the battle's target list from
/// the enemies whose activation allows a respawn, and reinitialising those enemies' stats from the formation data.
/// </summary>
public static class EnemySpawns
{
    private const int EnemiesStart = 128;
    private const int EnemyCount = 32;
    private const int AllyCount = 30;

    private const int InitializationMask = 0x0F00;
    private const int Respawn = 0x0100;
    private const int Hidden = 0x0200;
    private const int RespawnHidden = 0x0300;
    // The two spawn activation flags: the first region's, then both.
    private const int PrimaryActive = 1;
    private const int SecondaryActive = 2;
    // The priority kept across a respawn's activation write.
    private const int PriorityMask = 0xF000;

    private const int NoRegion = 15;
    private const int RegionFlagsStart = 90;
    private const int BattleCompletedFlagsStart = 500;
    private const int FlagDifficulty1 = 78;
    private const int FlagDifficulty2 = 79;
    private const int DifficultySuper = 2;

    private const int ItemNothing = 0x7F;
    private const int ItemEquipped = 0x80;
    private const int ItemIndexAndBrokenMask = 0x807F;
    private const int EntryIndexMask = 0x7F;

    /// <summary>
    /// <c>PopulateTargetsListWithSpawningEnemies</c>: the battle's target list becomes the enemies that respawn with this
    /// battle, and their stats are reinitialised from the formation table.
    /// </summary>
    /// <remarks>
    /// Each of the 32 enemies whose initialisation field is respawning (<c>$0100</c>), hidden (<c>$0200</c>) or
    /// respawning-hidden (<c>$0300</c>) is checked; one that respawns and whose starting position is free is reinitialised
    /// and added to the list.
    /// </remarks>
    public static void PopulateTargetsListWithSpawningEnemies(BattleState state, EnemySpawnData data)
    {
        var targets = new List<byte>();

        for (var slot = 0; slot < EnemyCount; slot++)
        {
            var index = EnemiesStart + slot;
            var combatant = state.Combatants[EnemyCount + slot];
            // Only the respawn (0x0100), hidden (0x0200) and respawn-hidden (0x0300) values of
            // this nibble lead anywhere; any other nonzero value, such as 0x0400, is skipped.
            var initialization = combatant.Activation & InitializationMask;
            if (initialization == 0)
            {
                continue;
            }

            bool respawns;
            if (initialization == Hidden)
            {
                // .Hidden: the enemy must come back from its regions and have no maximum HP.
                respawns = UpdateEnemyActivationIfDead(state, combatant) && combatant.HpMax == 0;
            }
            else if (initialization == Respawn)
            {
                // .Respawn.
                respawns = combatant.Hp == 0;
            }
            else if (initialization == RespawnHidden)
            {
                // .RespawnHidden: the region check alone, whatever its maximum HP.
                respawns = UpdateEnemyActivationIfDead(state, combatant);
            }
            else
            {
                continue;
            }

            // The activation is read after the region check may have set its flags, so those flags
            // survive the reset.
            if (respawns && ResetSpawningEnemyStats(state, data, index, combatant.Activation))
            {
                targets.Add((byte)index);
            }
        }

        // The list is replaced even when no enemy respawns, leaving it empty.
        state.Scratch.Targets = targets.ToArray();
    }

    /// <summary>
    /// <c>UpdateEnemyActivationIfDead</c>: a dead enemy whose first or second region flag is set is activated (the second
    /// region activates both flags), and true is returned.
    /// </summary>
    private static bool UpdateEnemyActivationIfDead(BattleState state, Combatant combatant)
    {
        // A living enemy is never reactivated, whatever its region flags.
        if (combatant.Hp != 0)
        {
            return false;
        }

        // A missing region reads as no region ($0F).
        var region1 = combatant.Region1 ?? NoRegion;
        var region2 = combatant.Region2 ?? NoRegion;
        // Region 15 is never tested as a flag. Region 3 tests flag 93.
        if (region1 != NoRegion && CheckFlag(state, RegionFlagsStart + region1))
        {
            combatant.Activation |= PrimaryActive;
            return true;
        }

        if (region2 != NoRegion && CheckFlag(state, RegionFlagsStart + region2))
        {
            combatant.Activation |= PrimaryActive | SecondaryActive;
            return true;
        }

        return false;
    }

    /// <summary>
    /// <c>ResetSpawningEnemyStats</c>: a respawning enemy is initialised from its formation position, or, the position
    /// being occupied or missing, is cleared entirely (no maximum HP, no HP, no X).
    /// </summary>
    private static bool ResetSpawningEnemyStats(BattleState state, EnemySpawnData data, int index, int activation)
    {
        var combatant = state.Combatants[EnemyCount + (index - EnemiesStart)];
        var formations = SetupOf(state, data).Enemies;
        // Enemy index 130 is slot 2 and uses formation entry 2; slots past the end of the table
        // are cleared instead.
        var formation = index & EntryIndexMask;
        if (formation < formations.Length)
        {
            var placement = formations[formation];
            if (!IsEnemyStartingPositionOccupied(state, placement.X, placement.Y))
            {
                InitializeEnemyStats(state, data, index, placement);
                // This restores the activation captured before the reset, replacing the one
                // InitializeEnemyStats wrote from the placement.
                combatant.Activation = activation & 0xFFFF;
                return true;
            }
        }

        combatant.HpMax = 0;
        combatant.Hp = 0;
        combatant.X = -1;
        return false;
    }

    private static bool IsEnemyStartingPositionOccupied(BattleState state, int x, int y)
    {
        // Every ally and enemy position counts, whatever its activation.
        for (var ally = 0; ally < AllyCount; ally++)
        {
            var combatant = state.Combatants[ally];
            if (combatant.X == x && combatant.Y == y)
            {
                return true;
            }
        }

        for (var slot = 0; slot < EnemyCount; slot++)
        {
            var combatant = state.Combatants[EnemyCount + slot];
            if (combatant.X == x && combatant.Y == y)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// <c>InitializeEnemyStats</c>: the enemy's record fields straight from its <see cref="EnemyDefinition"/> row, then its
    /// derived stats (<see cref="DerivedStats" />). HP and MP start full.
    /// </summary>
    public static void InitializeEnemyStats(
        BattleState state,
        EnemySpawnData data,
        int index,
        EnemyPlacement placement)
    {
        var combatant = state.Combatants[EnemyCount + (index - EnemiesStart)];

        // A completed random battle would upgrade the enemy before its record is written.
        var enemyIndex = UpgradeRandomBattleEnemies(state, data, placement.EnemyIndex);

        if (data.Enemies.IsDefaultOrEmpty)
        {
            throw new NotSupportedException(
                $"enemy {index} would spawn, but the enemy definitions were not imported (BattleSessionData.EnemyDefinitions)");
        }

        // The unsigned comparison rejects a negative index as well as one past the end.
        bool definition = (uint)enemyIndex < (uint)data.Enemies.Length;
        if (!definition)
        {
            throw new NotSupportedException(
                $"enemy definition {enemyIndex}: the table has {data.Enemies.Length} entries");
        }

        var enemy = data.Enemies[enemyIndex];

        // An initial status is not modelled.
        if (enemy.InitialStatus != 0)
        {
            throw new NotSupportedException(
                $"enemy definition {enemyIndex} starts with status ${enemy.InitialStatus:X4}: the copy of an initial status word is not modelled");
        }

        combatant.SpellPower = (int)enemy.SpellPower;
        combatant.Level = enemy.Level;
        combatant.HpMax = enemy.MaxHp;
        combatant.Hp = 0;
        combatant.MpMax = enemy.MaxMp;
        combatant.Mp = 0;
        combatant.Attack = new Stat((int)enemy.Attack, 0);
        combatant.Defense = new Stat((int)enemy.Defense, 0);
        combatant.Agility = new Stat((int)enemy.Agility, 0);
        combatant.Move = new Stat((int)enemy.Move, 0);
        combatant.Resistance = new Stat((int)enemy.Resistance, 0);
        combatant.Prowess = new Stat((int)enemy.Prowess, 0);

        // Every spell and item slot is copied into the record, the empty ones included.
        combatant.Items = enemy.Items.AsSpan().ToArray();
        combatant.Spells = enemy.Spells.AsSpan().ToArray();
        combatant.Status = StatusEffects.None;
        combatant.Exp = 0;
        combatant.MoveType = enemy.MoveType;
        combatant.AiCommandSet = 0;

        combatant.PrimaryOrder = 0;
        combatant.SecondaryOrder = 0;
        combatant.Activation = enemy.AiBitfield;
        combatant.Region1 = 0;
        combatant.Region2 = 0;

        // HP and MP start full.
        combatant.Hp = combatant.HpMax;
        combatant.Mp = combatant.MpMax;

        combatant.X = (sbyte)placement.X;
        combatant.Y = (sbyte)placement.Y;
        // Only the low four bits are kept, so a region of 15 later reads as no region.
        combatant.AiCommandSet = placement.AiCommandSet & 15;
        combatant.EnemyType = enemyIndex;

        // The targeting behaviour of the placement.
        combatant.Region1 = placement.Behavior.PrimaryRegion & 15;
        combatant.Region2 = placement.Behavior.SecondaryRegion & 15;
        combatant.PrimaryOrder = (int)placement.Behavior.PrimaryOrder.Raw;
        combatant.SecondaryOrder = (int)placement.Behavior.SecondaryOrder.Raw;

        InitializeEnemyItems(combatant, ItemEntry.Word(placement.Item));

        // The activation keeps its priority across the write.
        combatant.Activation = (combatant.Activation & PriorityMask) | placement.Behavior.InitialActivation;

        // The attack is adjusted before the derived stats are recomputed, so they are built on the
        // adjusted base.
        AdjustEnemyBaseAttForDifficulty(state, combatant);
        DerivedStats.UpdateCombatantStats(state, index, data.Items);
    }

    /// <summary>
    /// The item loop: the starting item goes into the first empty item slot, unequipped; an equipped item with no free
    /// slot is not supported.
    /// </summary>
    private static void InitializeEnemyItems(Combatant combatant, int word)
    {
        // No starting item: there is nothing to store.
        if (word == ItemNothing)
        {
            return;
        }

        for (var slot = 0; slot < combatant.Items.Length; slot++)
        {
            // A slot holding item 0x7F counts as empty, and only the first one is filled.
            if (combatant.Items[slot].Item != ItemNothing)
            {
                continue;
            }

            // The equipped bit 0x80 is dropped, so the item is stored unequipped. 0x80A5 gives
            // entry 0x8025: index 0x25, and bit 15 set in the slot's last flag.
            var entry = word & ItemIndexAndBrokenMask;
            combatant.Items[slot] = new ItemSlot(
                entry & EntryIndexMask,
                false,
                false,
                false,
                (entry & 0x8000) != 0);
            return;
        }

        // Equipping a starting item onto an enemy with no free slot is not modelled.
        if ((word & ItemEquipped) != 0)
        {
            throw new NotSupportedException(
                $"InitializeEnemyItems: item word ${word:X4} is flagged as equipped and the enemy has no free slot (EquipItemBySlot on an enemy is not ported)");
        }
    }

    /// <summary>
    /// <c>AdjustEnemyBaseAttForDifficulty</c>: above normal difficulty the attack gains a quarter, and from super difficulty
    /// up a further quarter, every step on the <c>5n >> 2</c> formula kept to a byte.
    /// </summary>
    private static void AdjustEnemyBaseAttForDifficulty(BattleState state, Combatant combatant)
    {
        var attack = combatant.Attack.Base;
        // C# binds * before >> before &. Base 100 stays 100 on normal, gives 125 on hard, and 156
        // on super and ouch. Base 220 gives 275, which the byte mask makes 19.
        var difficulty = Difficulty(state);
        if (difficulty > 0)
            attack = attack * 5 >> 2 & 0xFF;
        if (difficulty >= DifficultySuper)
        {
            attack = attack * 5 >> 2 & 0xFF;
        }

        combatant.Attack = combatant.Attack with { Base = attack };
    }

    /// <summary>
    /// <c>Difficulty</c>: the two difficulty option flags as a number, flag 78 counting 1 and flag 79 counting 2.
    /// </summary>
    private static int Difficulty(BattleState state)
        => (CheckFlag(state, FlagDifficulty1) ? 1 : 0) + (CheckFlag(state, FlagDifficulty2) ? 2 : 0);

    /// <summary>
    /// The random-battle upgrader: an enemy of a completed random battle would be upgraded, which is not ported and is a
    /// named exception; any other battle keeps the enemy.
    /// </summary>
    private static int UpgradeRandomBattleEnemies(BattleState state, EnemySpawnData data, int enemy)
    {
        if (!state.Battle.HasValue)
        {
            throw new NotSupportedException("enemy initialisation outside a battle");
        }

        var battle = state.Battle.GetValueOrDefault();
        bool random = data.RandomBattles.Contains(battle);
        if (!random)
        {
            return enemy;
        }

        // The battle must already be complete (flag 500 + battle).
        if (!CheckFlag(state, BattleCompletedFlagsStart + battle))
        {
            return enemy;
        }

        throw new NotSupportedException(
            "UpgradeRandomBattleEnemies: battle " + battle + " is a completed random battle and enemy " + enemy +
            " would be upgraded (SF2DISASM code/gameflow/battle/battleloop/upgradeenemies.asm:133-310 is not ported)");
    }

    /// <summary>
    /// <c>SpawnEnemy</c>: only an enemy combatant index can be spawned; any other index is a named exception.
    /// </summary>
    public static void SpawnEnemy(BattleState state, int combatant)
    {
        // Indices 128 to 159 pass. Nothing else is done for them.
        if (combatant is < EnemiesStart or >= EnemiesStart + EnemyCount)
        {
            throw new NotSupportedException($"SpawnEnemy of combatant {combatant}: not an enemy slot");
        }
    }

    /// <summary>
    /// The formation setup of the battle being spawned for (the enemies formation table indexed by the current battle).
    /// </summary>
    private static BattleSetup SetupOf(BattleState state, EnemySpawnData data)
    {
        // The battle must lie between 0 and one less than the setup count, or no formation can be
        // read.
        if (!state.Battle.HasValue || state.Battle.GetValueOrDefault() < 0
            || state.Battle.GetValueOrDefault() >= data.Setups.Length)
        {
            throw new NotSupportedException(
                "enemy spawning outside a battle with a known spriteset (battle " + (state.Battle?.ToString() ?? "none") + ")");
        }

        return data.Setups[state.Battle.GetValueOrDefault()];
    }

    /// <summary>
    /// <c>CheckFlag</c>: whether the flag is among the set flags.
    /// </summary>
    private static bool CheckFlag(BattleState state, int flag)
        => Array.IndexOf(state.SetFlags, flag) >= 0;
}
