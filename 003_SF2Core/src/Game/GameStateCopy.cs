using SF2.Core.Battle.Loop;
using SF2.Core.Field;

namespace SF2.Core.Game;

/// <summary>
/// Copies a <see cref="GameState"/>: the session advances a copy of what it was
/// given, so a game can be abandoned without the caller's own state moving.
/// </summary>
public static class GameStateCopy
{
    /// <summary>An independent copy of the state, for a session run against a copy of a state.</summary>
    public static GameState Clone(GameState s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Arrays are rebuilt with a spread so that a copy's lists can change without the
        // original's. Saved and Field go through their own copy helpers.
        return new GameState
        {
            Saved = BattleStateCopy.Clone(s.Saved),
            PlayerType = s.PlayerType,
            EgressMap = s.EgressMap,
            Raft = s.Raft,
            MessageSpeed = s.MessageSpeed,
            NoBattleMessages = s.NoBattleMessages,
            SuspendedBattleSeconds = s.SuspendedBattleSeconds,
            SpecialBattleRecord = s.SpecialBattleRecord,
            MithrilOrders = [.. s.MithrilOrders],
            StepCounter = s.StepCounter,
            Marathon = s.Marathon is null ? null : Clone(s.Marathon),
            Field = s.Field is null ? null : FieldState.Copy(s.Field),
        };
    }

    /// <summary>
    /// The session edits Retries, NextBattle and LastOutcome of a clone's progress in place, so the
    /// progress must be a new object and not the original's.
    /// </summary>
    private static MarathonProgress Clone(MarathonProgress m) => new()
    {
        Schedule = m.Schedule,
        NextBattle = m.NextBattle,
        Won = [.. m.Won],
        Skipped = [.. m.Skipped],
        Joined = [.. m.Joined],
        Retries = m.Retries,
        LastOutcome = m.LastOutcome,
    };
}
