using SF2.Core.Data;
using SF2.Core.Data.MapSetups;
using SF2.Core.Data.Services;
using SF2.Core.Script;

namespace SF2.Core.Field.Events;

/// <summary>The single value <see cref="MapEventInterpreter"/> reads
/// instead of a bag of loose arguments: every script/data source one
/// event run is allowed to consult.
/// <para>
/// Assembled once per run by the loader's wiring (and once per
/// immediate battle, and by tests) and handed to the interpreter as
/// its only non-<see cref="MapEventState"/> input. It is deliberately
/// mutation-free and carries no story flags: flags are live mutable
/// world state and live on <see cref="SF2.Core.Runtime.GameState"/>,
/// which the interpreter mutates as it goes (LORVIVIO-0087 §3.7c).
/// </para>
/// </summary>
/// <remarks>
/// The optional members default to null so a seam that never reaches
/// them (a pure map-event test, a battle that decides no AI and no
/// ally character) can still build a complete environment without
/// constructing that table. Each null choice is the same honest
/// degradation the member documents on its own:
/// <list type="bullet">
/// <item><description><c>Battle</c> — a battle start it cannot serve
/// becomes the recorded <see cref="UnportedMapEventInstruction"/>
/// stop rather than a free, instant win (LORVIVIO-0088 §3.8a).</description></item>
/// <item><description><c>AllyMapSprite</c> — a battle's AI verdict
/// then carries no companion sprite, which is exactly right for the
/// battles that actually read the table and never asked for the
/// company (LORVIVIO-0088 §3.8c).</description></item>
/// <item><description><c>Maps</c> and <c>FollowerScripts</c> — a
/// field reseat or a recorded follower defeat becomes the same
/// recorded stop it is everywhere else (LORVIVIO-0088 §3.7-a/§3.7-b).</description></item>
/// <item><description><c>ActscriptAt</c> — the visible-window
/// activation gate (LORVIVIO-0088 §3.7-d). The default null satisfies no
/// address, so no cutscene ever activates and the ungated sequencing
/// LORVIVIO-0087 single-stepped is recovered exactly, for every
/// environment that never asked the question.</description></item>
/// </list>
/// </remarks>
public sealed record MapEventEnvironment(
    MapSetup Setup,
    MapEventProgramSet Programs,
    ScriptSet Scripts,
    Func<ScriptLabel, ScriptLabel> ScriptEntry,
    ActscriptLibrary Actscripts,
    BattleData? Battle = null,
    ServiceTables? Services = null,
    Func<int, int>? AllyMapSprite = null,
    FieldMapData? Maps = null,
    FollowerScripts? FollowerScripts = null,
    Func<uint, ActPointer?>? ActscriptAt = null);
