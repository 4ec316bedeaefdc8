using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using static SF2.Tests.Core.TinyBattle;

namespace SF2.Tests.Core;

public class BattleRulesTests
{
    /// <summary>The tiny battle with the two fighters' stats and squares set, and a battlescene frame.</summary>
    static BattleState Duel(int attack, int defense, byte terrain = Plain, int attackerMoveType = 0,
        int targetMoveType = 0)
    {
        BattleState state = State(0);
        Combatant ally = state.Combatants[0], foe = state.Combatants[32];
        ally.Attack = new Stat(attack, attack);
        ally.MoveType = attackerMoveType;
        foe.Defense = new Stat(defense, defense);
        foe.MoveType = targetMoveType;
        state.Scratch.Terrain[Cell(FoeAt)] = terrain;
        state.Battlescene = new BattlesceneFrame();
        return state;
    }

    [Theory]
    [InlineData(30, 10, Plain, 0, 0, 20)]
    [InlineData(30, 10, Forest, 0, 0, 17)]   // 20 * 230 / 256
    [InlineData(30, 10, Hill, 0, 0, 16)]     // 20 * 205 / 256
    [InlineData(10, 10, Plain, 0, 0, 1)]     // attack not above defence
    [InlineData(30, 10, Forest, 8, 5, 21)]   // an archer on a flyer: +25%
    [InlineData(30, 10, Forest, 0, 5, 17)]   // a flyer hit by anyone else
    public void DamageIsAttackOverDefenceCutByTheTargetsLandEffect(
        int attack, int defense, byte terrain, int attackerMoveType, int targetMoveType, int expected)
    {
        var state = Duel(attack, defense, terrain, attackerMoveType, targetMoveType);

        Assert.Equal(expected, PhysicalAttack.CalculateDamage(state, Data().Physical, Ally, Foe));
    }

    [Theory]
    [InlineData(0, 0, 20, false, false)]  // a row that never fires
    [InlineData(1, 1, 30, true, false)]   // one in one, +damage >> 1
    [InlineData(9, 1, 30, false, true)]   // settings 9 and up inflict an ailment instead
    public void ACriticalAddsItsRowsShareAndSettingsFromNineInflictAnAilment(
        int setting, byte oneIn, int expected, bool critical, bool ailment)
    {
        var state = Duel(30, 10);
        state.Combatants[0].Prowess = new Stat(setting, setting);
        var rows = Enumerable.Range(0, 16).Select(s => new CriticalHitDefinition(s, 0, 0)).ToArray();
        rows[setting] = new CriticalHitDefinition(setting, oneIn, 1);
        var tables = Data().Physical with { CriticalHits = [.. rows] };
        var rng = state.Rng;

        Assert.Equal(expected, PhysicalAttack.DetermineCriticalHit(state, tables, Ally, Foe, 20));
        Assert.Equal(critical, state.Battlescene!.CriticalHit != 0);
        Assert.Equal(ailment, state.Battlescene.InflictAilment != 0);
        // A row that never fires takes no draw.
        Assert.Equal(oneIn == 0, rng == state.Rng);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void ASleepingTargetNeverDodgesAndTakesNoDraw(bool asleep, bool dodged)
    {
        // Seed 0's first draw from 32 is 0: a dodge for an awake target.
        var state = Duel(30, 10);
        state.Combatants[32].Status = StatusEffects.None with { Sleep = asleep ? 1 : 0 };

        PhysicalAttack.DetermineDodge(state, Ally, Foe);

        Assert.Equal(dodged, state.Battlescene!.Dodge != 0);
        Assert.Equal(asleep, state.Rng.Main == 0);
    }

    [Theory]
    [InlineData(0, 30, 24, false)]
    [InlineData(2, 30, 27, false)]  // a counterattack halves the damage
    [InlineData(0, 4, 0, true)]     // HP never goes below 0, and the target dies
    public void InflictedDamageComesOffTheTargetsHp(int attackType, int hp, int left, bool dies)
    {
        var state = Duel(30, 10);
        state.Combatants[32].Hp = hp;
        state.Scratch.BattlesceneAttackType = attackType;

        PhysicalAttack.InflictDamage(state, Data().Physical, Ally, Foe, 6, targetCounter: 0);

        Assert.Equal(left, state.Combatants[32].Hp);
        Assert.Equal(dies, state.Battlescene!.TargetDies != 0);
    }

    [Theory]
    [InlineData(3, 4, 3, true)]    // three plains: exactly the budget of twice the move
    [InlineData(3, 5, 3, false)]   // one plain over the budget
    [InlineData(2, 3, 3, false)]   // the wall
    [InlineData(6, 2, 5, false)]   // behind the enemy: its square is no way through
    public void TheMoveRangeSpendsTwiceTheMoveOverTheTerrainAndNotThroughOpponents(
        int x, int y, int move, bool reachable)
    {
        var state = State(0);
        state.Combatants[0].Move = new Stat(move, move);

        BattlefieldMovement.BuildMovementRangeGrid(state, Ally, LandEffects());

        Assert.Equal(reachable, state.Scratch.MovableGrid[Cell(new GridPoint(x, y))] != 0xFF);
        // The opponents' squares are marked only for the flood.
        Assert.Equal(Forest, state.Scratch.Terrain[Cell(FoeAt)]);
    }

    [Theory]
    [InlineData(new int[0], 100)]       // normal keeps the table's attack
    [InlineData(new[] { 78 }, 125)]     // hard: a quarter more
    [InlineData(new[] { 78, 79 }, 156)] // ouch, like super: a quarter more, twice
    public void AnEnemysAttackGrowsAQuarterForEachStepOfDifficultyUpToTwo(int[] flags, int attack)
    {
        var state = State(0);
        state.SetFlags = flags;
        Combatant foe = state.Combatants[32];   // its item and spell slots are all empty
        var enemy = new EnemyDefinition(0, 0, 0, 1, 30, 0, 100, 10, 5, 3, 0, 0, [.. foe.Items],
            [.. foe.Spells], 0, 0, 0);
        var behavior = new PlacementBehavior(MoveOrder.None, 15, MoveOrder.None, 15, 0);

        EnemySpawns.InitializeEnemyStats(state, new EnemySpawnData([], [enemy], [], []), Foe,
            new EnemyPlacement(0, FoeAt.X, FoeAt.Y, 0, foe.Items[0], behavior));

        Assert.Equal(attack, foe.Attack.Base);
    }

    [Fact]
    public void AnEnemysTargetPricingLeavesNoAllyMarkedAsAnObstacle()
    {
        var state = State(0);
        state.Combatants[0].X = 40;   // out of the enemy's reach, so nothing is priced
        state.Scratch.AiTargeting = new AiTargetingScratch { AttackTargets = new byte[48], AttackMovement = new byte[48] };
        var data = new TargetingData(Data().Battle, LandEffects(), null!, null!);

        Targeting.PrioritizeTargetsForAttackAiCommand(state, data, Foe);

        Assert.Equal(0, state.Scratch.AiTargeting.AttackTargetCount);
        Assert.Equal(Plain, state.Scratch.Terrain[Cell(new GridPoint(40, AllyAt.Y))]);
    }

    [Fact]
    public void TheTurnOrderSkipsTheFallenAndGivesTheSwiftTwoTurnsHighestFirst()
    {
        var state = State(0);
        state.Combatants[0].Agility = new Stat(20, 20);
        state.Combatants[1] = Fighter(1, 3, 3, hp: 5, agility: 200);   // 200 & 127 = 72, and 60 again
        state.Combatants[2] = Fighter(2, -1, -1, hp: 5, agility: 100); // off the field
        state.Combatants[33] = Fighter(129, 7, 7, hp: 0, agility: 100); // fallen

        TurnOrder.Generate(state);

        Assert.Equal([1, 1, Ally, Foe], state.TurnOrder.Select(t => t.Combatant));
        Assert.Equal(0, state.CurrentTurn);
    }
}
