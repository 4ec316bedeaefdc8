using System.Collections.Immutable;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Setup;

/// <summary>
/// The test force a battle started from the start data fights with: every
/// ally joins, Bowie's stats are raised, then the party is healed and placed
/// for one setup's layout.
/// </summary>
public static class BattleTestForce
{
    /// <summary>People Area index 0, Bowie.</summary>
    public const int Bowie = 0;

    /// <summary>Bowie's flat field stats for the test force.</summary>
    public const int BowieStat = 99;

    /// <summary>The seed for a new game.</summary>
    public const ushort NewGameSeed = 0;

    public static void PrepareStart(BattleState state, BattleData data, BattleSetup setup)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(setup);
        // This also makes Bowie join; the loop below adds slots 1 to 29.
        AllyStart.CreateCombatants(state, data);
        foreach (int ally in JoinedAllies)
        {
            // Once the party holds FORCE_MAX_SIZE members, later allies join the force without
            // entering the battle party.
            AllyStart.JoinForce(state, ally);
        }

        // Raised before the heal, so the heal's stat update starts from the raised values and full
        // HP is 99.
        OverrideBowieStats(state);
        AllyStart.HealLivingAndImmortalAllies(state, data.Items);
        AllyStart.PlaceBattleParty(state, setup);
    }

    public static void OverrideBowieStats(BattleState state)
    {
        Combatant bowie = state.Combatants[Bowie];
        bowie.Agility = bowie.Agility with { Base = BowieStat, Current = BowieStat };
        bowie.Attack = bowie.Attack with { Base = BowieStat, Current = BowieStat };
        bowie.Defense = bowie.Defense with { Base = BowieStat, Current = BowieStat };
        bowie.HpMax = BowieStat;
        bowie.Hp = BowieStat;
    }

    /// <summary>
    /// Every ally slot but Bowie's, 1 through 29.
    /// </summary>
    public static ImmutableArray<int> JoinedAllies { get; }
        = [.. Enumerable.Range(1, 29)];
}
