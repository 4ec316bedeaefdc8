using System.Collections.Immutable;
using SF2.Core.Battle.Rules;
using SF2.Core.Script;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// What actually happened during a battle, as an ordered stream the session records as it resolves. The
/// presentation layer renders these instead of guessing at state transitions; a driver that renders nothing
/// can ignore them.
/// </summary>
public abstract record BattleEvent;

/// <summary>A new round began, with its turn order and the combatants activated for it.</summary>
public sealed record RoundStarted(int Round, IReadOnlyList<int> TurnOrder, IReadOnlyList<int> Activated)
    : BattleEvent;

/// <summary>An enemy combatant spawned.</summary>
public sealed record EnemySpawned(int Combatant) : BattleEvent;

/// <summary>A region cutscene played at its trigger (BATTLE_RUN_CUTSCENE).</summary>
public sealed record RegionCutsceneStarted(int Region, int Flag) : BattleEvent;

/// <summary>The pre-battle cutscene played (BATTLE_RUN_PRE_BATTLE_CUTSCENE).</summary>
public sealed record BattleStartCutsceneStarted(int Flag) : BattleEvent;

/// <summary>The defeated leader's announcement played (BATTLE_RUN_DEATH_CUTSCENE).</summary>
public sealed record DefeatTextStarted : BattleEvent;

/// <summary>A cutscene asked the host to play a step.</summary>
public sealed record CutsceneEvent(ScriptEvent Event) : BattleEvent;
