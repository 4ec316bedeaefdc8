using Godot;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Services;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Host;
using SF2.Tests.Host.Screens;
using static SF2.Tests.Host.Field.TinyField;

namespace SF2.Tests.Host.Field;

/// <summary>The story's field menu as GameScreen opens it over a session, worked with the player's keys.</summary>
[Collection(nameof(StandIn))]
public class StoryMenuTests
{
    const int Detox = 2;

    /// <summary>The party's tables with the spells HEAL (entry 0) and DETOX.</summary>
    static readonly BattleData Data = new(Party.Data.Items,
        new SpellData([Spell(0, 3), Spell(Detox, 4)], [],
            [.. Enumerable.Range(0, 64).Select(i => $"SPELL{i}")], [], []),
        Party.Data.Classes, [], Party.Data.Allies);

    static SpellDefinition Spell(int entry, byte cost) =>
        new(entry, new SpellEntry((byte)entry), cost, 0, default, 1, 0, 0, 0);

    /// <summary>TinyField's map, allies 0 and 1, ally 1 poisoned, played by a GameScreen as the story runs it.</summary>
    static (SceneTree Tree, GameSession Session) Story(GameState state)
    {
        state.Saved.Combatants[1].Status = StatusEffects.None with { Poison = true };
        var events = Events();
        var tables = new ServiceTables([], [], [Antidote], [], Data.Classes.Promotions, [], [], []);
        var menu = new FieldMenuData(Data, tables, null!, [], [], new AreaDescriptionSection(0, []), events);
        var session = GameSession.Resume(state, new GameSessionData(Party.Marathon().Battle, TinyField.Data(Sections(), events, menu)));
        SceneTree tree = Play(session, Data);
        HostKeys.Press(tree, Key.Z);                     // A: the field menu
        Assert.IsType<DiamondMenuQuestion>(session.Pending);
        return (tree, session);
    }

    /// <summary>A GameScreen that plays <paramref name="session"/> as the story runs it, on blank content over <paramref name="data"/>.</summary>
    internal static SceneTree Play(GameSession session, BattleData data)
    {
        SceneTree tree = HostKeys.Tree();
        var screen = new GameScreen();
        tree.Root.AddChild(screen);
        screen.BeginNewGame(BlankContent.Make(data), new Shader(), session, Path.Combine(StandIn.Folder(), "story.json"), null, false, false);
        return tree;
    }

    [Fact]
    public void MagicCastsThePickedSpell()
    {
        GameState state = State();
        Combatant caster = state.Saved.Combatants[0];
        caster.Spells[0] = new SpellSlot(Detox, 1);
        (caster.Mp, caster.MpMax) = (10, 10);
        var (tree, session) = Story(state);

        // MAGIC, the hero, his first spell; on whom: ally 1; B closes the menu.
        HostKeys.Press(tree, Key.Left, Key.C, Key.C, Key.C, Key.Down, Key.C, Key.X);

        Assert.False(session.State.Saved.Combatants[1].Status.Poison);
        Assert.Equal(10 - 4, session.State.Saved.Combatants[0].Mp);      // DETOX's own cost, not HEAL's
        tree.Finish();
    }

    [Fact]
    public void UseTakesThePickedItemSlot()
    {
        GameState state = State();
        Give(state, 0, Herb, Antidote);
        var (tree, session) = Story(state);

        // ITEM, USE, the hero, his second slot; on whom: ally 1; B twice closes the menu.
        HostKeys.Press(tree, Key.Right, Key.C, Key.Up, Key.C, Key.C, Key.Left, Key.C, Key.Down, Key.C, Key.X, Key.X);

        Assert.False(session.State.Saved.Combatants[1].Status.Poison);
        Assert.Equal([Herb], Held(session.State, 0));
        tree.Finish();
    }
}
