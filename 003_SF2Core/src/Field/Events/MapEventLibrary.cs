using SF2.Core.Data;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Services;
using SF2.Core.Game;
using SF2.Core.Script;

namespace SF2.Core.Field.Events;

/// <summary>
/// Everything map events draw on that does not change between calls: the map
/// setups, the handler programs, the scripts and the actscripts. Binds them to a
/// game state to make a <see cref="MapEventEnvironment"/>.
/// </summary>
public sealed class MapEventLibrary
{
    public MapEventLibrary(
        MapSetupTables setups,
        MapEventProgramSet programs,
        ScriptSet scripts,
        Func<ScriptLabel, ScriptLabel> scriptEntry,
        ActscriptLibrary actscripts,
        Func<uint, ActPointer?>? actscriptAt = null)
    {
        // Every dependency except the actscript-by-address lookup is required.
        ArgumentNullException.ThrowIfNull(setups);
        ArgumentNullException.ThrowIfNull(programs);
        ArgumentNullException.ThrowIfNull(scripts);
        ArgumentNullException.ThrowIfNull(scriptEntry);
        ArgumentNullException.ThrowIfNull(actscripts);
        Setups = setups;
        Programs = programs;
        Scripts = scripts;
        ScriptEntry = scriptEntry;
        Actscripts = actscripts;
        ActscriptAt = actscriptAt;
    }

    public MapSetupTables Setups { get; }

    public MapEventProgramSet Programs { get; }

    public ScriptSet Scripts { get; }

    public Func<ScriptLabel, ScriptLabel> ScriptEntry { get; }

    public ActscriptLibrary Actscripts { get; }

    public Func<uint, ActPointer?>? ActscriptAt { get; }

    /// <summary>
    /// The environment for the state's current map setup. A caller's actscript
    /// lookup is consulted after the library's own.
    /// </summary>
    public MapEventEnvironment Environment(
        GameState state,
        BattleData? battle = null,
        ServiceTables? services = null,
        Func<int, int>? allyMapSprite = null,
        FollowerScripts? followerScripts = null,
        Func<uint, ActPointer?>? actscriptAt = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The flags are copied into a set once, so each flag test Setups.Current makes is a hash
        // lookup instead of a list scan.
        var setFlags = state.Saved.SetFlags.ToHashSet();
        var setup = Setups.Current(state.Saved.Map, setFlags.Contains);

        var own = ActscriptAt;
        // If either lookup is null, the other is used as it stands. If both exist, the library's
        // own lookup answers first, and the caller's is asked only when the library's returns null
        // for that address.
        Func<uint, ActPointer?>? lookup = actscriptAt is null
            ? own
            : own is null
                ? actscriptAt
                : address => own(address) ?? actscriptAt(address);

        return new MapEventEnvironment(
            setup, Programs, Scripts, ScriptEntry, Actscripts,
            battle, services, allyMapSprite, null, followerScripts, lookup);
    }
}
