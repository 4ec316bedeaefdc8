/*
 * Tests the shop and church services. Each test builds a new game from Party, drives the service
 * routine through a ServiceRun with a fixed list of answers, and checks the gold, items, statuses,
 * flags and lines in the run's log. The helpers at the top build the answers the screens expect:
 * diamond menu picks, shelf positions, member and item slot picks, and yes or no. The run works on
 * its own copy of the state, so the starting game is left as it was. The church test also writes
 * the run's state with MarathonHost between answers, as the host does on a save request.
 */
using SF2.Core.Battle;
using SF2.Core.Field.Services;
using SF2.Core.Game;
using SF2.Host.Marathon;

namespace SF2.Tests.Host.Screens;

[Collection(nameof(StandIn))]
public class ServiceTests
{
    /// <summary>
    /// Cancel is a diamond menu answer with no choice, which leaves the service.
    /// </summary>
    static readonly Answer Cancel = new DiamondMenuAnswer(null), Yes = new YesNoAnswer(true), No = new YesNoAnswer(false);
    static Answer Pick(DiamondChoice choice) => new DiamondMenuAnswer(choice);
    static Answer Shelf(int? position) => new ShopScreenAnswer(position);
    /// <summary>
    /// With a slot, the pick names one of the member's items, as selling needs; a null member
    /// leaves the list.
    /// </summary>
    static Answer Member(int? member, int? slot = null) => new MembersListAnswer(member, slot);

    /// <summary>
    /// Every shop test uses shop 0, which sells the herb and the sword.
    /// </summary>
    static ServiceRun Shop(GameState game, params Answer[] answers) =>
        Party.Run(SF2.Core.Field.Services.Shop.Menu(Party.Data, Party.Tables.Shops[0]), game, answers);

    [Fact]
    public void AShopSellsWithEnoughGoldRefusesWithoutAndBuysBack()
    {
        GameState game = Party.NewGame();   // 60 gold, the hero's hands empty

        // Trace from 60 gold: the sword at 100 is refused, the herb at 10 leaves 50, and selling
        // the herb back brings 7.
        var run = Shop(game,
            Pick(DiamondChoice.Up),
            Shelf(1), Yes,                  // the sword: 100 gold
            Shelf(0), Yes, Member(0),       // the herb: 10 gold, to the hero
            Shelf(null),
            Pick(DiamondChoice.Left),
            Member(0, 0), Yes,              // sold back at three quarters
            Member(null),
            Cancel);

        Assert.True(run.Finished);
        // 7 is three quarters of the herb's 10, rounded down from 7.5, so the gold ends at 57.
        Assert.Equal(60u - 10 + 7, run.State.Saved.Gold);
        // With the herb sold, every one of the hero's slots is empty again.
        Assert.All(run.State.Saved.Combatants[0].Items, slot => Assert.Equal(Party.Nothing, slot.Item));
        int[] lines = Party.Lines(run.Log);
        Assert.Equal(1, lines.Count(line => line == SF2.Core.Field.Services.Shop.YouNeedMoreMoney));
        Assert.Contains(SF2.Core.Field.Services.Shop.HereYaGo, lines);
        // The price offer carries the amount as its Number.
        Assert.Equal(7, run.Log.OfType<MessageShown>().Single(m => m.Line == SF2.Core.Field.Services.Shop.PriceOffer).Number);
        Assert.Equal(60u, game.Saved.Gold);   // the run works on its own copy
    }

    [Theory]
    [InlineData(Party.Key, false, SF2.Core.Field.Services.Shop.CantBuyThat)]
    [InlineData(Party.CursedRing, true, SF2.Core.Field.Services.Shop.ThatsCursed)]
    [InlineData(Party.CursedRing, false, SF2.Core.Field.Services.Shop.IGotIt)]
    public void ASaleIsRefusedForAnUnsellableOrAWornCursedItem(int item, bool worn, int line)
    {
        // The key is unsellable; the cursed ring is a cursed ring worth 40.
        GameState game = Party.NewGame();
        Party.Hold(game, 0, (item, worn));
        // Only the unworn ring sells, for three quarters of 40, so 30 is added to the 60.
        bool sold = line == SF2.Core.Field.Services.Shop.IGotIt;

        // An unsellable item is refused before the offer, so it takes no yes.
        Answer[] offer = item == Party.Key ? [] : [Yes];
        var run = Shop(game, [Pick(DiamondChoice.Left), Member(0, 0), .. offer, Member(null), Cancel]);

        Assert.Contains(line, Party.Lines(run.Log));
        // A refused item stays in slot 0.
        Assert.Equal(sold ? Party.Nothing : item, run.State.Saved.Combatants[0].Items[0].Item);
        Assert.Equal(60u + (sold ? 30u : 0u), run.State.Saved.Gold);
    }

    [Fact]
    public void ARareItemSoldGoesToTheDealsAndIsBoughtBackFromThem()
    {
        GameState game = Party.NewGame();
        Party.Hold(game, 0, (Party.Gem, false));

        // The gem is rare, so selling it for 30 puts it among the deals, which the Down pick
        // opens.
        var run = Shop(game,
            Pick(DiamondChoice.Left), Member(0, 0), Yes, Member(null),
            Pick(DiamondChoice.Down));

        // The deals list exactly the gem just sold.
        Assert.Equal([Party.Gem], Assert.IsType<ShopScreenQuestion>(run.Pending).Items);
        run.Answer(Shelf(0));
        run.Answer(Yes);
        run.Answer(Member(0));
        Assert.Equal(SF2.Core.Field.Services.Shop.OutOfStock, Party.Lines(run.Log)[^1]);
        Assert.Equal(Party.Gem, run.State.Saved.Combatants[0].Items[0].Item);
        // Buying back costs the full 40: 60 + 30 - 40 = 50, and with the gem gone the deals are
        // out of stock.
        Assert.Equal(60u + 30 - 40, run.State.Saved.Gold);
    }

    [Fact]
    public void TheChurchRaisesAFallenMemberCuresPoisonAndSavesTheGame()
    {
        string path = Path.Combine(StandIn.Folder(), "camp-save.json");
        GameState game = Party.NewGame();
        game.Saved.Combatants[0].Status = StatusEffects.None with { Poison = true };
        // Hold joins ally 1 to the force with no items; level 3 and no HP make it fallen.
        Combatant fallen = Party.Hold(game, 1);
        (fallen.Level, fallen.Hp) = (3, 0);
        // The map set here should become the egress map once the game is recorded.
        game.Saved.Map = 5;

        var run = Party.Run(Church.Menu(Party.Data), game,
            Pick(DiamondChoice.Up), Yes, Yes,      // raise for 3 x 10, another desire
            Pick(DiamondChoice.Left), Yes, Yes,    // cure the poison for 10
            Pick(DiamondChoice.Down), Yes);        // record the adventure
        // The service screen hands a save request to the host, which writes the game (the camp's Save).
        Assert.Single(run.Log.OfType<SaveRequested>());
        // The state is written at the save request, so the file already holds the raise, the cure
        // and the egress map.
        MarathonHost.Write(path, run.State, 0);
        run.Answer(Yes);                           // and continue: the church is left

        Assert.True(run.Finished);
        GameState saved = MarathonHost.Read(path).State;
        Assert.Equal(60u - 30 - 10, saved.Saved.Gold);
        // The raised member is back at 12 HP, the max that Party's growth gives.
        Assert.Equal(12, saved.Saved.Combatants[1].Hp);
        Assert.False(saved.Saved.Combatants[0].Status.Poison);
        Assert.Contains(399, saved.Saved.SetFlags);
        Assert.Equal(5, saved.EgressMap);            // the church's map is where a defeat returns
    }

    /// <summary>
    /// Class 0 is Party's regular base class, so level 4 costs 4 x 10 = 40. Class 12 is outside it
    /// and costs 40 + 200 = 240.
    /// </summary>
    [Theory]
    [InlineData(0, 4, 40)]          // a regular base class: ten a level
    [InlineData(12, 4, 240)]        // any other class: 200 more
    public void RaisingCostsTenALevelAndMoreOutsideTheRegularBaseClasses(int @class, int level, long cost)
    {
        GameState game = Party.NewGame();
        Combatant fallen = Party.Hold(game, 1);
        (fallen.Class, fallen.Level, fallen.Hp) = (@class, level, 0);

        var run = Party.Run(Church.Menu(Party.Data), game, Pick(DiamondChoice.Up));

        // The soul-recall line carries the cost as its Number.
        Assert.Equal(cost, run.Log.OfType<MessageShown>().Single(m => m.Line == Church.RecallTheSoul).Number);
    }

    [Fact]
    public void ShortOfGoldTheChurchRaisesTheNextFallenButStopsCuringPoison()
    {
        GameState game = Party.NewGame();
        game.Saved.Gold = 5;
        Combatant dear = Party.Hold(game, 1), cheap = Party.Hold(game, 2);
        (dear.Level, dear.Hp, cheap.Level, cheap.Hp) = (9, 0, 0, 0);
        foreach (int ally in new[] { 0, 1 }) game.Saved.Combatants[ally].Status = StatusEffects.None with { Poison = true };

        var run = Party.Run(Church.Menu(Party.Data), game,
            Pick(DiamondChoice.Up), Yes, Yes, Yes,     // 90: refused; 0: raised; another desire
            Pick(DiamondChoice.Left), Yes);            // 10: refused, and the pass ends

        Assert.Equal(0, run.State.Saved.Combatants[1].Hp);
        // The cheap member is raised, so its HP is above zero.
        Assert.True(run.State.Saved.Combatants[2].Hp > 0);
        int[] lines = Party.Lines(run.Log);
        // Only one poisoned member is offered: the refused cure of 10 ends the pass before the
        // second.
        Assert.Equal(1, lines.Count(line => line == Church.IsPoisoned));
        // Two refusals: the 90 raise and the 10 cure.
        Assert.Equal(2, lines.Count(line => line == Church.CantAffordIt));
        Assert.IsType<YesNoQuestion>(run.Pending);     // another desire?
    }
}
