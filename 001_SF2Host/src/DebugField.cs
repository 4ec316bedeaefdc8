using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Host.Marathon;

namespace SF2.Host;

/// <summary>
/// The harness's field start: the party on a map cell facing a way, its entities laid out by the
/// map's setup and the map's layout and area loaded — the same steps a map entry takes, without
/// the entry's scripts.
/// </summary>
public static class DebugField
{
    /// <summary>
    /// A new game's state (the opening's party, gold and settings) with the game flags
    /// <paramref name="flags"/> set, standing on <paramref name="map"/> at
    /// (<paramref name="x"/>,<paramref name="y"/>) facing <paramref name="facing"/>.
    /// </summary>
    public static GameState Build(RomContent content, int map, int x, int y, int facing, IReadOnlyCollection<int> flags)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(flags);
        GameState state = MarathonHost.Empty(content.SessionData(), 1, StoryHost.StartSeed);
        NewGame.Run(state, content.BattleData);
        // The flags are set after the new game's reset, which clears them.
        state.Saved.SetFlags = flags.Distinct().Order().ToArray();
        Load(state, content, map, x, y, facing);
        return state;
    }

    /// <summary>
    /// Puts <paramref name="state"/> on <paramref name="map"/>: the map's setup entities declared
    /// around the player at (<paramref name="x"/>,<paramref name="y"/>) facing
    /// <paramref name="facing"/>, then the map's layout, roof and the area under the player.
    /// </summary>
    public static void Load(GameState state, RomContent content, int map, int x, int y, int facing)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(content);
        // The map number comes first: the setup the entities are read from is the map's.
        state.Saved.Map = map;
        state.Saved.Battle = null;
        state.Field ??= new FieldState();
        state.Field.PendingEvent = null;
        FieldScriptWorld world = content.NewFieldScriptWorld(state, content.FieldEntityActscripts);
        ((IEntityListWorld)world).LoadMapSetupEntities(x, y, facing);
        // The area is the one under the player's cell, as a map entry picks it.
        world.LoadMap(map, x, y);
    }
}
