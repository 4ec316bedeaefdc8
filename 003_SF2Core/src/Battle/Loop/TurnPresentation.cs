/*
 * Groups one turn's actor, AI flag, three battle-state snapshots, walk path, log count and events.
 */
using System.Collections.Generic;

namespace SF2.Core.Battle.Loop;

public sealed record TurnPresentation(
    int Actor,
    bool IsAi,
    BattleState Start,
    BattleState Moved,
    BattleState End,
    IReadOnlyList<GridPoint> Walk,
    int LogCount,
    IReadOnlyList<BattleEvent> Events);
