using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Services;
using SF2.Core.Field;
using SF2.Core.Field.Events;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Game.Rules;
using SF2.Core.Script;

namespace SF2.Tests.Host.Field;

/// <summary>
/// A 20x20 open map with the player (slot 0) at (10,10) facing down, two joined allies and the
/// tables the field calls read; each test writes the cells, warps and events it needs.
/// </summary>
internal static class TinyField
{
    public const int X = 10, Y = 10;

    /// <summary>Item 3 (the antidote) is the one item usable on the field.</summary>
    public const int Antidote = 3, Herb = 9;

    public static GameState State()
    {
        var field = new FieldState { Area = new FieldArea(0, 0, 19, 19, 0, 0, 0, 0, false) };
        field.Entities[0] = Entity(X, Y, facing: 3) with
        {
            Script = new EntityActscript(EntityActscriptKind.PlayerControl, null!),
        };
        var combatants = new Combatant[32];
        for (int i = 0; i < combatants.Length; i++)
            combatants[i] = new Combatant
            {
                Index = i,
                Side = Side.Ally,
                Name = $"ally {i}",
                Class = 0,
                Level = 1,
                HpMax = 10,
                Hp = 10,
                Items = [.. Enumerable.Repeat(new ItemSlot(127, false, false, false, false), 4)],
                Spells = [.. Enumerable.Repeat(new SpellSlot(63, 1), 4)],
            };
        return new GameState
        {
            Field = field,
            Saved = new BattleState { Map = 3, SetFlags = [0, 1], Combatants = combatants },
        };
    }

    /// <summary>A present, obstructable entity.</summary>
    public static FieldEntity Entity(int x, int y, int facing = 3) =>
        new(true, x, y, facing, 0, 0,
            new EntityCollision(true, true, true),
            new EntityLook(0, false, false, false, false, true, false),
            new EntityActscript(EntityActscriptKind.Idle, null!));

    public static void Cell(GameState state, int x, int y, MapCellPassage passage, MapCellTrigger trigger = MapCellTrigger.None) =>
        state.Field!.Layout[y * 64 + x] = new MapCellInfo(0, passage, trigger);

    public static MapSections Sections(params MapWarpEvent[] warps) =>
        new([], [], [], [.. warps], []);

    /// <summary>The field's data: only what a step, a talk and a search read; the rest is never reached.</summary>
    public static FieldData Data(MapSections sections, MapEventEnvironment? events = null, FieldMenuData? menu = null)
    {
        var maps = new FieldMapData(_ => sections, null!, null!, null!, null!, null!);
        events ??= Events();
        menu ??= Menu([], events);
        return new FieldData(maps, null!, _ => menu, _ => events,
            state => new FieldScriptWorld(state, events.Actscripts));
    }

    /// <summary>A map setup with these entity events; handler 0 says line 999, handler 1 runs the script that shows line 120.</summary>
    public static MapEventEnvironment Events(EntityEventTable? entityEvents = null)
    {
        entityEvents ??= new EntityEventTable([], new DefaultMapSetupEntityEvent(default, new MapEventHandlerRef(0)));
        MapEventProgram Program(int id, params MapEventInstruction[] lines) =>
            new(id, [.. lines.Select(line => new MapEventLine([], line))]);
        var programs = new MapEventProgramSet(
        [
            Program(0, new MapEventShowText(999), new MapEventReturn()),
            Program(1, new MapEventRunScript(new ScriptLabel(0)), new MapEventReturn()),
        ]);
        var scripts = new ScriptSet(
            [new ScriptSegment(0, [
                new ScriptLine([new ScriptLabel(0)], new SetTextIndex(120)),
                new ScriptLine([], new SingleTextbox(0xFF, 0xFF)),
                new ScriptLine([], new End()),
            ])],
            [],
            new Dictionary<string, ScriptLabel>());
        var setup = new MapSetup([], entityEvents, new ZoneEventTable([], new MapEventHandlerRef(0)),
            new AreaDescriptionSection(0, []), new ItemEventTable([], new MapEventHandlerRef(0)), new MapEventHandlerRef(0));
        return new MapEventEnvironment(setup, programs, scripts, label => label, Actscripts());
    }

    /// <summary>The field menu's tables: plain items 0..15, the antidote usable on the field.</summary>
    public static FieldMenuData Menu(ImmutableArray<ChestBlock> chests, MapEventEnvironment events)
    {
        ImmutableArray<ItemDefinition> items = [.. Enumerable.Range(0, 16).Select(i =>
            new ItemDefinition(i, $"item {i}", 0, 0, 0, 10, default, new SpellEntry(0), []))];
        var battle = new BattleData(items, null!, null!, [], []);
        var tables = new ServiceTables([], [], [Antidote], [], null!, [], [], []);
        return new FieldMenuData(battle, tables, null!, chests, [], new AreaDescriptionSection(0, []), events);
    }

    /// <summary>A library of one looping line, which every well-known label names.</summary>
    public static ActscriptLibrary Actscripts()
    {
        var loop = new ActLabel(0);
        var program = new ActscriptProgram([new ActLine([loop], new ActBranch(loop))]);
        return new ActscriptLibrary(program, new Dictionary<ActscriptRef, ActLabel>(),
            new Dictionary<(int, int), ActLabel>(), new Dictionary<WalkPathRef, WalkPath>(),
            new ActscriptWellKnown(loop, loop, loop, loop, loop));
    }

    /// <summary>The item numbers a member holds, empty slots left out.</summary>
    public static int[] Held(GameState state, int member) =>
        [.. state.Saved.Combatants[member].Items.Select(slot => slot.Item).Where(item => item != 127)];

    public static void Give(GameState state, int member, params int[] items)
    {
        foreach (int item in items)
            Inventory.AddItem(state.Saved, member, item);
    }
}
