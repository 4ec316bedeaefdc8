using SF2.Core.Battle.Loop;
using SF2.Host.Battle;
using static SF2.Tests.Core.TinyBattle;

namespace SF2.Tests.Host.Battle;

public class BattleBranchTests
{
    /// <summary>Cancel on the target step goes back to the menu the targeting came from: the action
    /// menu for an attack, the item menu for a give.</summary>
    [Theory]
    [InlineData(false, MenuMode.Action)]
    [InlineData(true, MenuMode.Item)]
    public void CancelOnTheTargetStepBacksOutToItsMenuAndNothingHappens(bool give, MenuMode back)
    {
        var state = BattleKit.State();
        BattleKit.Carry(state, BattleKit.Herb);
        BattleKit.Neighbour(state, FoeAt.X - 1, FoeAt.Y - 1);
        var pad = BattleKit.Pad(state);
        var view = pad.View;
        pad.Press(Command.Right, Command.Right, Command.Confirm);
        if (give)
        {
            pad.Press(Command.Right, Command.Confirm);
            Assert.True(view.OpenGive());
            view.BeginGive(0);
        }
        else pad.Press(Command.Up, Command.Confirm);
        Assert.Equal(ViewStage.Target, view.Stage);

        pad.Press(Command.Cancel);

        Assert.Equal((ViewStage.Menu, back, Ally), (view.Stage, view.MenuMode, view.Actor));
        Assert.Equal((30, BattleKit.Herb, 1), (view.State.Combatants[32].Hp, view.State.Combatants[0].Items[0].Item, pad.Session.Round));
    }

    /// <summary>The actor's sprite stops short of a wall and of the enemy's cell, which the move range
    /// leaves out; confirming such a cell straight away is refused.</summary>
    [Theory]
    [InlineData(Command.Down, 1, 2, 3, 2, 2)]
    [InlineData(Command.Right, 3, 5, 2, 4, 2)]
    public void TheMoveRangeLeavesBlockedCellsOutAndTheSpriteStopsShortOfThem(
        Command toward, int presses, int x, int y, int stopX, int stopY)
    {
        var pad = BattleKit.Pad(BattleKit.State());
        var view = pad.View;
        Assert.DoesNotContain(view.Highlights, h => (h.X, h.Y) == (x, y));

        pad.Press(Enumerable.Repeat(toward, presses).ToArray());

        Assert.Equal((stopX, stopY), pad.Cell);
        view.Confirm(x, y);
        Assert.Equal((ViewStage.Steer, "It cannot move there."), (view.Stage, view.Log[^1]));
    }

    [Fact]
    public void WhileTheFieldMenuIsOpenNoCommandReachesTheBattle()
    {
        var pad = BattleKit.Pad(BattleKit.State());
        var view = pad.View;
        pad.Field.Open();
        Assert.Equal(ViewStage.Observe, view.Stage);
        Assert.Empty(view.Highlights);
        Assert.False(view.CanWalk(AllyAt.X + 1, AllyAt.Y));

        view.Confirm(AllyAt.X + 1, AllyAt.Y);
        Assert.Equal(FieldMode.Menu, pad.Field.Mode);
        view.Cancel();
        view.Cancel();

        Assert.False(pad.Field.Active);
        Assert.Equal((ViewStage.Steer, Ally, AllyAt.X), (view.Stage, view.Actor, view.State.Combatants[0].X));
    }
}
