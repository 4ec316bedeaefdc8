/*
 * Plays a round through the pad, moving, attacking and watching the enemy's turn, and checks that
 * the view shows a resolved turn only as it is ticked and ignores commands until then.
 */
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Host.Battle;
using static SF2.Tests.Core.TinyBattle;

namespace SF2.Tests.Host.Battle;

public class BattleTurnTests
{
    [Fact]
    public void ThePlayersCommandsMoveAttackAndTheEnemysTurnPassesBackToThePlayer()
    {
        var state = BattleKit.State();
        var pad = BattleKit.Pad(state);
        var view = pad.View;
        Assert.Equal((ViewStage.Steer, Ally), (view.Stage, view.Actor));

        pad.Press(Command.Right, Command.Right, Command.Confirm);
        Assert.Equal((ViewStage.Menu, MenuMode.Action), (view.Stage, view.MenuMode));
        pad.Press(Command.Up, Command.Confirm);
        Assert.Equal(ViewStage.Target, view.Stage);
        // The expected damage is worked out on a copy with ally 0 already beside the foe, before
        // the attack changes the real state.
        var beside = BattleStateCopy.Clone(state);
        beside.Combatants[0].X = FoeAt.X - 1;
        int damage = PhysicalAttack.CalculateDamage(beside, BattleKit.Data().Physical, Ally, Foe);
        pad.Press(Command.Confirm);

        Assert.Equal((FoeAt.X - 1, FoeAt.Y), (view.State.Combatants[0].X, view.State.Combatants[0].Y));
        Assert.Equal(30 - damage, view.State.Combatants[32].Hp);
        // The enemy, standing still under the kit's default policy, takes one turn, and round 2
        // hands the steer back to ally 0.
        Assert.Equal(1, view.AiTurnsShown);
        Assert.Equal((ViewStage.Steer, Ally, 2), (view.Stage, view.Actor, pad.Session.Round));
    }

    [Fact]
    public void TheResolvedTurnIsShownOnlyAsItIsWatchedAndNoCommandLandsMeanwhile()
    {
        var pad = BattleKit.Pad(BattleKit.State());
        var view = pad.View;
        pad.Press(Command.Right, Command.Right, Command.Confirm, Command.Up, Command.Confirm);
        // Confirming on the view directly, not through the pad, skips Watch, so the turn stays
        // unplayed.
        view.Confirm(FoeAt.X, FoeAt.Y);

        Assert.True(pad.Session.State.Combatants[32].Hp < 30);
        Assert.True(view.Busy);
        // The session has already applied the hit, but the view still shows the foe's 30 HP.
        Assert.Equal(30, view.State.Combatants[32].Hp);
        Assert.Equal(ViewStage.Observe, view.Stage);
        Assert.False(view.CanWalk(FoeAt.X - 2, FoeAt.Y));
        // This confirm arrives while the view is observing and must change nothing.
        view.Confirm(FoeAt.X - 1, FoeAt.Y);

        pad.Watch();
        Assert.Equal(pad.Session.State.Combatants[32].Hp, view.State.Combatants[32].Hp);
        Assert.Equal(ViewStage.Steer, view.Stage);
    }
}
