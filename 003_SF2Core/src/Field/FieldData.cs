using SF2.Core.Battle.Loop;
using SF2.Core.Field.Events;
using SF2.Core.Field.Rules;
using SF2.Core.Game;

namespace SF2.Core.Field;

/// <summary>
/// Field map and script data for the field loop: maps reached through the travel table, battles through the
/// session cells, menus through the field menu section, and actscript events through the map event environment.
/// </summary>
/// <param name="FollowerScripts">The follower script tables; null in a context that has none.</param>
public sealed record FieldData(
    FieldMapData Maps,
    BattleSessionData Battle,
    Func<GameState, FieldMenuData> Menu,
    Func<GameState, MapEventEnvironment> Events,
    Func<GameState, FieldScriptWorld> World,
    FollowerScripts? FollowerScripts = null);
