/*
 * Plays whole turns through a BattleKit pad by pressing commands, then checks the session's
 * outcome, the view's prompt and stage, and the state the battle leaves. Beating the last enemy
 * gives victory and credits BattleKit.Gold and experience to the ally. The leader falling gives
 * defeat even with a second ally standing, and the force's gold is halved. Egress ends the battle
 * and takes its MP cost from the caster.
 */
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Host.Battle;
using static SF2.Tests.Core.TinyBattle;

namespace SF2.Tests.Host.Battle;

public class BattleEndTests
{
    [Fact]
    public void DefeatingTheLastEnemyGivesVictoryWithItsGoldAndExperience()
    {
        var state = BattleKit.State();
        // Attack 60 against the foe's defence 14 is meant to finish its 30 HP in one hit.
        state.Combatants[0].Attack = new Stat(60, 60);
        var pad = BattleKit.Pad(state);

        pad.Press(Command.Right, Command.Right, Command.Confirm, Command.Up, Command.Confirm, Command.Confirm);

        var view = pad.View;
        Assert.Equal(BattleOutcome.Victory, pad.Session.Result);
        // Once the battle is over, no actor is selected (-1) and the view only observes.
        Assert.Equal(("Victory!", ViewStage.Observe, -1), (view.Prompt, view.Stage, view.Actor));
        var gained = pad.Session.Log.OfType<ExpGained>().Single();
        Assert.Equal((Ally, BattleKit.Gold), (gained.Combatant, gained.Gold));
        Assert.True(gained.Exp > 0);
        // The gold and experience are checked on the state as well as in the log.
        Assert.Equal(((uint)BattleKit.Gold, gained.Exp), (view.State.Gold, view.State.Combatants[0].Exp));
    }

    [Fact]
    public void TheLeaderDefeatedGivesDefeatThoughAnotherAllyStands()
    {
        var state = BattleKit.State();
        // A second ally stands at (2,1), just above the leader, and is not attacked.
        BattleKit.Neighbour(state, AllyAt.X, AllyAt.Y - 1);
        var foe = state.Combatants[32];
        (foe.X, foe.Attack, state.Gold) = (AllyAt.X + 1, new Stat(60, 60), 101);
        var pad = BattleKit.Pad(state, new BattleKit.Strike());

        pad.Press(Command.Confirm, Command.Down, Command.Confirm);

        var view = pad.View;
        Assert.Equal(BattleOutcome.Defeat, pad.Session.Result);
        Assert.Equal(("Defeat...", ViewStage.Observe), (view.Prompt, view.Stage));
        // The second ally is still at full HP, so the defeat comes from the leader alone.
        Assert.Equal(20, view.State.Combatants[1].Hp);
        // 101 halved and rounded down is 50.
        Assert.Equal(50u, view.State.Gold);
    }

    [Fact]
    public void EgressLeavesTheBattleAndCostsItsMp()
    {
        var state = BattleKit.State();
        // The caster knows Egress at level 1 and has 10 MP.
        BattleKit.Know(state, BattleKit.Egress, level: 1, mp: 10);
        var pad = BattleKit.Pad(state);
        var view = pad.View;
        pad.Press(Command.Confirm, Command.Left, Command.Confirm);
        view.ChooseSpellAtLevel(0, 1);
        Assert.Equal(ViewStage.Target, view.Stage);

        pad.Press(Command.Confirm);

        Assert.Equal(BattleOutcome.Egress, pad.Session.Result);
        Assert.Equal("The force escapes from the battle.", view.Prompt);
        // Only the spell's cost comes off the caster's 10 MP.
        Assert.Equal(10 - BattleKit.EgressMp, view.State.Combatants[0].Mp);
    }
}
