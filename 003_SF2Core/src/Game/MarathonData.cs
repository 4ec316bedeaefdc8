using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Services;
using SF2.Core.Game.Marathon;

namespace SF2.Core.Game;

/// <summary>Marathon's per-run data: the runner's battle snapshot plus the authored schedule model.</summary>
/// <param name="Battle">The runner's battle data (snapshot + commit slot).</param>
/// <param name="Schedule">The authored schedule, or null when marathon hasn't been seeded yet.</param>
/// <param name="Tables">The service-table index backing the delegation routes.</param>
/// <param name="BattleOptions">The assembled battle options threaded to the delegated battle sessions.</param>
public sealed record MarathonData(BattleSessionData Battle, MarathonSchedule Schedule = null, ServiceTables Tables = null, BattleSessionOptions BattleOptions = null);
