using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Game;
using SF2.Host.Camp;

namespace SF2.Tests.Host.Screens;

public class CampTests
{
    static readonly Answer Back = new DiamondMenuAnswer(null);
    static Answer Pick(DiamondChoice choice) => new DiamondMenuAnswer(choice);

    /// <summary>The camp before the first battle, the hero holding <paramref name="held"/>, the
    /// caravan's depot open (caravan menu LEFT).</summary>
    static MarathonSession Depot(byte[] stored, params (int Item, bool Worn)[] held)
    {
        GameState game = Party.NewGame();
        Party.Hold(game, 0, held);
        game.Saved.CaravanItems = stored;
        var camp = MarathonSession.Begin(game, Party.Marathon());
        camp.Do(new OpenCaravan());
        camp.Answer(Pick(DiamondChoice.Left));
        return camp;
    }

    static IReadOnlyList<GameEvent> Answers(MarathonSession camp, params Answer[] answers) =>
        [.. answers.SelectMany(camp.Answer)];

    [Fact]
    public void TheDepotStoresAnItemAndGivesItOut()
    {
        MarathonSession camp = Depot([], (Party.Herb, false), (Party.Sword, true));

        Answers(camp, Pick(DiamondChoice.Left), new MembersListAnswer(0, 1), new MembersListAnswer(null));
        Assert.Equal([Party.Sword], camp.State.Saved.CaravanItems.Select(i => (int)i));
        Assert.Equal([Party.Herb, Party.Nothing], camp.State.Saved.Combatants[0].Items.Take(2).Select(s => s.Item));

        Answers(camp, Pick(DiamondChoice.Right), new ShopScreenAnswer(0), new MembersListAnswer(0));   // the depot is empty again: back to its menu
        Answers(camp, Back, Back);   // out of the depot, out of the caravan

        Assert.Equal(GameMode.Camp, camp.Mode);
        Assert.Empty(camp.State.Saved.CaravanItems);
        Assert.Equal([Party.Herb, Party.Sword], camp.State.Saved.Combatants[0].Items.Take(2).Select(s => s.Item));
        Assert.False(camp.State.Saved.Combatants[0].Items[1].Equipped);
    }

    [Theory]
    [InlineData(64, false, 81)]     // a full depot takes nothing more
    [InlineData(0, true, 30)]       // a worn cursed item stays on its wearer
    public void TheDepotRefusesADepositWhenFullOrCursed(int stored, bool worn, int line)
    {
        MarathonSession camp = Depot(new byte[stored], (Party.CursedRing, worn));

        var told = Answers(camp, [Pick(DiamondChoice.Left), .. stored == 0 ? [new MembersListAnswer(0, 0)] : Array.Empty<Answer>()]);

        Assert.Contains(line, Party.Lines(told));
        Assert.Equal(stored, camp.State.Saved.CaravanItems.Length);
        Assert.Equal(Party.CursedRing, camp.State.Saved.Combatants[0].Items[0].Item);
    }

    [Fact]
    public void TakingOutToFullHandsSwapsTheChosenItemIntoTheDepot()
    {
        MarathonSession camp = Depot([Party.Gem], (Party.Herb, false), (Party.Herb, false), (Party.Sword, false), (Party.Herb, false));

        Answers(camp, Pick(DiamondChoice.Right), new ShopScreenAnswer(0), new MembersListAnswer(0, 2));

        Assert.Equal([Party.Sword], camp.State.Saved.CaravanItems.Select(i => (int)i));
        Assert.Contains(Party.Gem, camp.State.Saved.Combatants[0].Items.Select(s => s.Item));
        Assert.DoesNotContain(Party.Sword, camp.State.Saved.Combatants[0].Items.Select(s => s.Item));
    }

    /// <summary>The camp that <c>--camp 1</c> opens: battle 0 has no enemy (level 1), battle 1 one enemy of level 5.</summary>
    [Fact]
    public void TheCampsPresetPartyIsBuiltForTheBattleItServes()
    {
        var none = new PlacementBehavior(MoveOrder.None, 0, MoveOrder.None, 0, 0);
        EnemyDefinition foe = new(0, 0, 0, 5, 10, 0, 5, 5, 5, 4, 0, 0, [], [], 0, 0, 0);
        var data = Party.Marathon().Battle with
        {
            Setups = [new BattleSetup(0, [], [], [], []), new BattleSetup(1, [], [new EnemyPlacement(0, 3, 3, 0, new ItemSlot(Party.Nothing, false, false, false, false), none)], [], [])],
            EnemyDefinitions = [foe],
            RandomBattles = [],
            NeutralEntities = [],
            Terrains = [.. Enumerable.Range(0, 2).Select(b => new BattleTerrain(b, [.. new byte[BattleTerrain.CellCount]]))],
            MapCoordinates = [.. Enumerable.Range(0, 2).Select(b => new BattleMapCoordinates(b, 0, 0, 0, 10, 10, null, null))],
        };

        BattleState camp = CampModel.Start(data, 1, seed: 0x1234, scenario: null);

        Assert.Equal(5, camp.Combatants[0].Level);
    }
}
