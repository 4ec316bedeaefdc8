namespace SF2.Core.Game;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;
using SF2.Core.Data.Maps;
using SF2.Core.Field.Rules;
using SF2.Core.Script;

/// <summary>A battle the field position starts: its number, the map it is fought on, and the
/// area of that map it covers.</summary>
public sealed record BattleTrigger(int Battle, int Map, BattleArea Area);

/// <summary>A battle entered from the field: its number, the game as the battle starts, and the
/// script events the start produced.</summary>
public sealed record BattleEntry(int Battle, GameState Game, IReadOnlyList<ScriptEvent>? ScriptEvents = null);

/// <summary>The game after leaving a battle, and where the field resumes.</summary>
public sealed record BattleReturn(GameState Game, MapPlacement Placement);

/// <summary>
/// Moves play between the field and a battle: finds the battle a field position starts, enters
/// it, and brings the battle's state back to the field.
/// </summary>
public static class BattleBridge
{
    /// <summary>The battle number held while no battle is running.</summary>
    public const int NotCurrentlyInBattle = 0xFF;

    /// <summary>
    /// The battle that the position on the map starts, or <c>null</c> when it starts none.
    /// </summary>
    public static BattleTrigger? Trigger(
        GameState game,
        int map,
        int x,
        int y,
        BattleSessionData data,
        MapGlobalData maps)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(maps);
        // IsDefaultOrEmpty catches both an unset ImmutableArray and an empty table, so neither
        // reaches the lookup below.
        if (data.MapCoordinates.IsDefaultOrEmpty)
        {
            throw new ArgumentException(
                "BattleBridge.Trigger needs table_BattleMapCoordinates (import it with BattleSessionDataImporter).",
                nameof(data));
        }

        var saved = game.Saved;
        // The map is switched first, and the battle check runs against the map SwitchMap returns
        // rather than the map argument itself.
        var activeMap = MapEntry.SwitchMap(saved, map, maps);
        var coordinates = MapEntry.CheckBattle(saved, activeMap, x, y, data.MapCoordinates);
        if (coordinates is null)
        {
            // A position that starts no battle returns null instead of throwing.
            return null;
        }

        return new BattleTrigger(
            coordinates.Battle,
            coordinates.Map,
            new BattleArea(coordinates.X, coordinates.Y, coordinates.Width, coordinates.Height));
    }

    /// <summary>
    /// Enters the battle that the position on the map starts, or returns <c>null</c> when it
    /// starts none.
    /// </summary>
    public static BattleEntry? Enter(
        GameState game,
        int map,
        int x,
        int y,
        BattleSessionData data,
        MapGlobalData maps,
        BattleScriptsData? scripts = null,
        bool skipBeforeBattleScript = false)
    {
        // The argument checks run inside Trigger, so Enter throws for the same null or empty
        // inputs.
        var trigger = Trigger(game, map, x, y, data, maps);
        if (trigger is null)
        {
            return null;
        }

        // Collects the script events the start raises; the entry carries this list even when it
        // stays empty.
        var events = new List<ScriptEvent>();
        var started = BattleStart.FromGame(game, trigger.Battle, data, scripts, skipBeforeBattleScript, events, false);
        return new BattleEntry(trigger.Battle, started, events);
    }

    /// <summary>
    /// Leaves a battle: a copy of the game carrying a copy of the battle's state, out of battle
    /// and on the placement's map.
    /// </summary>
    public static BattleReturn Leave(GameState game, BattleState battle, MapPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentNullException.ThrowIfNull(battle);
        ArgumentNullException.ThrowIfNull(placement);
        // Only the result is changed below; game and battle are not assigned here.
        var result = GameStateCopy.Clone(game);
        result.Saved = BattleStateCopy.Clone(battle);
        // A null Battle marks the state as out of battle. The map comes from the placement, so the
        // field resumes there.
        result.Saved.Battle = null;
        result.Saved.Map = placement.Map;
        return new BattleReturn(result, placement);
    }

    /// <summary>Heals the living and immortal allies on entering a map.</summary>
    public static void HealAtMapEntry(GameState game, ImmutableArray<ItemDefinition> items)
    {
        ArgumentNullException.ThrowIfNull(game);
        AllyStart.HealLivingAndImmortalAllies(game.Saved, items);
    }
}
