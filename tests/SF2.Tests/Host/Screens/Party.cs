using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data;
using SF2.Core.Data.Battles;
using SF2.Core.Data.Services;
using SF2.Core.Game;
using SF2.Core.Game.Marathon;

namespace SF2.Tests.Host.Screens;

/// <summary>
/// The tables a new game, a shop, a church and the caravan read, built small: 30 allies of one
/// class (SDMN, the one regular base class), 128 items of which five are real.
/// </summary>
internal static class Party
{
    public const int Herb = 0, Sword = 1, CursedRing = 2, Gem = 3, Key = 4, Nothing = 127;
    public const int HerbPrice = 10, SwordPrice = 100;

    public static readonly BattleData Data = Build();

    /// <summary>One shop selling the herb and the sword.</summary>
    public static readonly ServiceTables Tables = new(
        [new ShopInventory(0, [Herb, Sword])], [], [], [],
        Data.Classes.Promotions, [], [], []);

    static BattleData Build()
    {
        ImmutableArray<EquipEffect> none = [new(EquipEffectCode.None, 0), new(EquipEffectCode.None, 0)];
        ItemDefinition Item(int index, string name, ushort price, ItemTypeFlags type, uint equip = 0) =>
            new(index, name, equip, 1, 1, price, type, SpellEntry.Nothing, none);
        var items = Enumerable.Range(0, 128).Select(i => Item(i, $"item {i}", 0, ItemTypeFlags.None)).ToArray();
        items[Herb] = Item(Herb, "Herb", HerbPrice, ItemTypeFlags.Consumable);
        items[Sword] = Item(Sword, "Sword", SwordPrice, ItemTypeFlags.Weapon, equip: 1);
        items[CursedRing] = Item(CursedRing, "Cursed Ring", 40, ItemTypeFlags.Ring | ItemTypeFlags.Cursed, equip: 1);
        items[Gem] = Item(Gem, "Gem", 40, ItemTypeFlags.Rare);
        items[Key] = Item(Key, "Key", 40, ItemTypeFlags.Unsellable);
        ClassDefinition sdmn = new(0, "SDMN", ClassType.Base, 5, new Resistance(0), MoveType.Regular, 0, new Prowess(0));
        PromotionData promotions = new([0], [12], [], [], []);
        var classes = new ClassData([sdmn], [new CriticalHitDefinition(0, 0, 0)], promotions, []);
        StatGrowth Grows(byte start) => new(GrowthCurveKind.None, start, start);
        ClassGrowth growth = new(0, Grows(12), Grows(0), Grows(6), Grows(4), Grows(5), []);
        ImmutableArray<StartingItem> empty = [.. Enumerable.Repeat(new StartingItem(Nothing), 4)];
        var allies = Enumerable.Range(0, 30)
            .Select(i => new AllyDefinition(i, $"ALLY{i}", new AllyStartData(0, 1, empty), new AllyGrowth([growth])))
            .ToImmutableArray();
        var spells = new SpellData([], [], [], [], []);
        return new BattleData([.. items], spells, classes, [], allies);
    }

    /// <summary>A state before the new game: 30 ally and 32 enemy slots, nothing set.</summary>
    public static GameState Blank() => new()
    {
        Saved = new BattleState
        {
            Combatants = [.. Enumerable.Range(0, 64).Select(slot => new Combatant { Index = slot < 32 ? slot : 96 + slot, X = -1, Y = -1 })],
            Rng = new RngState(0x1234, 0),
        },
    };

    /// <summary>A new game's state as the witch's screens leave it (the hero named, difficulty 0).</summary>
    public static GameState NewGame(string hero = "BOWIE")
    {
        var run = new ServiceRun(SF2.Core.Game.NewGame.WitchNewGameScreens(Data), Blank());
        run.Start();
        run.Answer(new NameAllyAnswer(hero));
        run.Answer(new WitchMenuAnswer(0));
        return run.State;
    }

    /// <summary>The marathon's data over these tables, on the vanilla schedule.</summary>
    public static MarathonData Marathon() => new(
        new BattleSessionData(new SF2.Core.Battle.Rules.PhysicalAttackTables([.. Data.Items], [], Land(), [], [0]),
            Data, [], [], []),
        MarathonSchedule.Vanilla, Tables);

    static LandEffectTable Land() =>
        new([.. Enumerable.Repeat(new LandEffectMoveCost(0x02), LandEffectTable.MoveTypes * LandEffectTable.TerrainTypes)]);

    /// <summary>Gives <paramref name="ally"/> (joined to the force) these items, worn where asked.</summary>
    public static Combatant Hold(GameState game, int ally, params (int Item, bool Worn)[] items)
    {
        SF2.Core.Battle.Rules.ForceMembership.JoinForce(game.Saved, ally);
        Combatant member = game.Saved.Combatants[ally];
        member.Items = [.. items.Select(i => new ItemSlot(i.Item, i.Worn, false, false, false))
            .Concat(Enumerable.Repeat(new ItemSlot(Nothing, false, false, false, false), 4 - items.Length))];
        return member;
    }

    /// <summary>The lines a service told, in order.</summary>
    public static int[] Lines(IEnumerable<GameEvent> events) => [.. events.OfType<MessageShown>().Select(m => m.Line)];

    /// <summary>Runs a service's answers in order and returns its run.</summary>
    public static ServiceRun Run(ServiceRoutine routine, GameState state, params Answer[] answers)
    {
        var run = new ServiceRun(routine, state);
        run.Start();
        foreach (Answer answer in answers) run.Answer(answer);
        return run;
    }
}
