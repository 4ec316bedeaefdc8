using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Battles;
using SF2.Core.Script;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// One combatant's enemy-script replay (DecideOpponentAction), through the same script kernel as the player.
/// </summary>
public static class AiTurnResolver
{
    /// <summary>
    /// Null tables and empty arrays, used only by IsAiControlled, which reads no session data.
    /// </summary>
    private static readonly BattleSessionData EmptyData = new(
        null!, null!,
        System.Collections.Immutable.ImmutableArray<BattleSetup>.Empty,
        System.Collections.Immutable.ImmutableArray<EnemyItemDrop>.Empty,
        System.Collections.Immutable.ImmutableArray<int>.Empty);

    /// <summary>
    /// Whether a combatant is AI-controlled right now, for deciding which queued actions to route through the
    /// resolver. The player script and the enemy disposition table never replay, so nothing reads them.
    /// </summary>
    public static bool IsAiControlled(BattleState state, int actor)
    {
        // A throwaway machine. Only the auto-battle and control-opponent options reach it, with no
        // policy or level-up.
        var machine = new BattleMachine(state, EmptyData, OptionsOf(state));
        return machine.IsAiControlled(actor);
    }

    public static IReadOnlyList<BattleEvent> Resolve(BattleState state, BattleSessionData data,
        IAiTurnPolicy policy, ILevelUp levelUp, int actor)
    {
        var machine = new BattleMachine(state, data, OptionsOf(state, policy, levelUp));

        // The dead-list buffer starts empty every turn, so none is carried over from a menu action.
        state.Scratch.DeadCombatants = Array.Empty<byte>();
        machine.PlayAiTurn(actor);
        // These are only the events recorded by this machine for this one turn.
        return machine.Events;
    }

    private static BattleSessionOptions OptionsOf(BattleState state, IAiTurnPolicy? policy = null,
        ILevelUp? levelUp = null) => new(LevelUp: levelUp, Ai: policy,
            AutoBattle: state.Options.AutoBattle, ControlOpponent: state.Options.ControlOpponent);
}
