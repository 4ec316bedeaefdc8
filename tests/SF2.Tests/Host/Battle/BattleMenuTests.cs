/*
 * Drives the battle's menus through the pad: a spell level refused for want of MP, an item handed
 * to or traded with the neighbour above, and a weapon equipped. Each test fits the kit's state
 * with BattleKit's helpers before the pad opens a session over it, then picks action-menu rows by
 * direction, where Left opened the spells and Right the items.
 */
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Host.Battle;
using static SF2.Tests.Core.TinyBattle;

namespace SF2.Tests.Host.Battle;

public class BattleMenuTests
{
    /// <summary>Level 2 of the fire spell costs more than the caster's 4 MP; level 1 does not.</summary>
    [Theory]
    [InlineData(2, false)]
    [InlineData(1, true)]
    public void ASpellLevelWhoseMpTheCasterLacksIsRefused(int level, bool affordable)
    {
        var state = BattleKit.State();
        BattleKit.Know(state, BattleKit.Fire, level: 2, mp: 4);
        var pad = BattleKit.Pad(state);
        var view = pad.View;
        // Two steps right, Confirm on that cell, then Left picks row 1 of the action menu, the
        // spell list.
        pad.Press(Command.Right, Command.Right, Command.Confirm, Command.Left, Command.Confirm);
        Assert.Equal(MenuMode.Spell, view.MenuMode);

        // The caster has 4 MP, so level 2 (5 MP) is refused and level 1 (2 MP) goes on to
        // targeting.
        view.ChooseSpellAtLevel(0, level);

        if (affordable)
        {
            Assert.Equal(ViewStage.Target, view.Stage);
            return;
        }
        Assert.Equal((ViewStage.Menu, MenuMode.Spell), (view.Stage, view.MenuMode));
        Assert.Equal("More MP needed.", view.Log[^1]);
        // A refusal spends nothing and passes no turn: ally 0 keeps acting in the first round.
        Assert.Equal((4, Ally, 1), (view.State.Combatants[0].Mp, view.Actor, pad.Session.Round));
    }

    [Fact]
    public void AnItemGivenToANeighbourChangesHandsAndEndsTheTurn()
    {
        var state = BattleKit.State();
        BattleKit.Carry(state, BattleKit.Herb);
        BattleKit.Neighbour(state, AllyAt.X, AllyAt.Y - 1);
        var pad = BattleKit.Pad(state);
        var view = pad.View;
        // Confirm without a step opens the menu on the starting cell; Right picks row 2, the
        // items.
        pad.Press(Command.Confirm, Command.Right, Command.Confirm);
        Assert.Equal(MenuMode.Item, view.MenuMode);

        Assert.True(view.OpenGive());
        view.BeginGive(0);
        // The target stage confirms the first marked target, here the neighbour one cell up.
        pad.Press(Command.Confirm);

        Assert.Equal(BattleKit.Herb, view.State.Combatants[1].Items[0].Item);
        // The emptied slot holds item 127, the Nothing entry.
        Assert.Equal(127, view.State.Combatants[0].Items[0].Item);
        // Giving ends ally 0's turn, and combatant 1 is the next to steer.
        Assert.Equal((ViewStage.Steer, 1), (view.Stage, view.Actor));
    }

    [Fact]
    public void AGiveToANeighbourWithFourItemsTradesForTheOneChosen()
    {
        var state = BattleKit.State();
        BattleKit.Carry(state, BattleKit.Herb);
        var neighbour = BattleKit.Neighbour(state, AllyAt.X, AllyAt.Y - 1);
        neighbour.Items = [.. new[] { BattleKit.Sword, BattleKit.Herb, BattleKit.Herb, BattleKit.Herb }
            .Select(item => new ItemSlot(item, false, false, false, false))];
        var pad = BattleKit.Pad(state);
        var view = pad.View;
        pad.Press(Command.Confirm, Command.Right, Command.Confirm);
        view.BeginGive(0);
        pad.Press(Command.Confirm);
        Assert.Equal((ViewStage.Menu, MenuMode.Trade), (view.Stage, view.MenuMode));

        // Up picks row 0 of the trade list, the neighbour's sword, which goes to ally 0 in
        // exchange for the herb.
        pad.Press(Command.Up, Command.Confirm);

        Assert.Equal(BattleKit.Sword, view.State.Combatants[0].Items[0].Item);
        Assert.Equal(4, view.State.Combatants[1].Items.Count(i => i.Item == BattleKit.Herb));
    }

    [Fact]
    public void EquippingAWeaponRaisesAttackAndKeepsTheTurn()
    {
        var state = BattleKit.State();
        BattleKit.Carry(state, BattleKit.Sword);
        var pad = BattleKit.Pad(state);
        var view = pad.View;
        pad.Press(Command.Confirm, Command.Right, Command.Confirm);
        Assert.Contains(view.EquipOptions(EquipKind.Weapon), o => o.Slot == 0);

        view.Equip(EquipKind.Weapon, 0);

        Assert.True(view.State.Combatants[0].Items[0].Equipped);
        // The sword's IncreaseAtt effect takes ally 0's attack from 20 to 25.
        Assert.Equal(20 + BattleKit.SwordAttack, view.State.Combatants[0].Attack.Current);
        // Equipping keeps the item menu open with ally 0 still acting.
        Assert.Equal((ViewStage.Menu, MenuMode.Item, Ally), (view.Stage, view.MenuMode, view.Actor));
    }
}
