/*
 * Runs a BattleSession over the tiny battle with a fixed seed. The session starts with the quicker
 * ally awaiting the player. An attack from beside the foe moves the ally and takes off exactly
 * what PhysicalAttack.CalculateDamage gives for the same state. A move onto a blocked square, or
 * an attack on an out-of-reach foe, throws ArgumentException and leaves the phase, the actor and
 * the positions as they were.
 */
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using static SF2.Tests.Core.TinyBattle;

namespace SF2.Tests.Core;

public class BattleSessionTests
{
    /// <summary>A seed whose draws give a single hit: no dodge, no second attack, no counter.</summary>
    const ushort Seed = 1234;

    [Fact]
    public void AnAllysAttackTakesTheRulesDamageOffTheEnemyAndTheTurnPassesOn()
    {
        var data = Data();
        var state = State(Seed);
        // 20 attack on 14 defence, on a forest (land effect 1): 6 * 230 / 256 = 5, below the
        // variance's reach.
        int damage = PhysicalAttack.CalculateDamage(state, data.Physical, Ally, Foe);
        var session = new BattleSession(state, data, new BattleSessionOptions());
        session.Start();
        Assert.Equal((BattlePhase.AwaitingPlayer, Ally), (session.Phase, session.CurrentActor));

        // (4,2) is one square left of the foe at (5,2): two plains from the ally's (2,2), so cost
        // 4 within the budget of twice move 4.
        var beside = new GridPoint(FoeAt.X - 1, FoeAt.Y);
        Assert.Equal([Foe], session.AttackTargets(beside));
        // Keeps the state the session held before the attack; the test expects that object to
        // still show the foe's 30 HP afterwards.
        var before = session.State;
        session.Perform(new AttackAction(beside, Foe));

        Assert.Equal(30 - damage, session.State.Combatants[32].Hp);
        Assert.Equal((beside.X, beside.Y), (session.State.Combatants[0].X, session.State.Combatants[0].Y));
        Assert.Equal(30, before.Combatants[32].Hp);
        // With the ally's turn done, the slow foe (agility 5) is next, so the session waits for
        // the AI.
        Assert.Equal((BattlePhase.AwaitingAi, Foe), (session.Phase, session.CurrentActor));
    }

    [Theory]
    [InlineData(2, 3)] // a wall
    [InlineData(5, 2)] // the enemy's square, within the move's budget
    public void AMoveOntoABlockedSquareIsRefused(int x, int y)
    {
        var session = new BattleSession(State(Seed), Data(), new BattleSessionOptions());
        session.Start();
        var blocked = new GridPoint(x, y);

        // (2,1) is a plain one step up from the ally; checking it shows the list is not simply
        // empty.
        Assert.Contains(new GridPoint(2, 1), session.LegalDestinations());
        Assert.DoesNotContain(blocked, session.LegalDestinations());
        Assert.Throws<ArgumentException>(() => session.Perform(new StayAction(blocked)));
        Assert.Equal((BattlePhase.AwaitingPlayer, Ally), (session.Phase, session.CurrentActor));
        Assert.Equal(AllyAt.X, session.State.Combatants[0].X);
    }

    [Fact]
    public void AnAttackOnAnEnemyOutOfReachIsRefused()
    {
        var session = new BattleSession(State(Seed), Data(), new BattleSessionOptions());
        session.Start();

        // The foe stands three squares from AllyAt, so standing still leaves no target.
        Assert.Empty(session.AttackTargets(AllyAt));
        Assert.Throws<ArgumentException>(() => session.Perform(new AttackAction(AllyAt, Foe)));
        Assert.Equal(30, session.State.Combatants[32].Hp);
    }
}
