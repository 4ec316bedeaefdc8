using SF2.Core.Battle.Rules;
using SF2.Core.Data.Battles;
using SF2.Core.Script;

namespace SF2.Core.Battle.Loop;

/// <summary>
/// Resolves the acting combatant's queued action by running its battlescene script.
/// </summary>
public static class ActionResolver
{
    public static IReadOnlyList<BattleEvent> Resolve(BattleState state, BattleSessionData data,
        ILevelUp levelUp, int actor)
    {
        // No AI policy is passed, so the queued action resolves as it stands.
        var machine = new BattleMachine(state, data, new BattleSessionOptions(LevelUp: levelUp));

        machine.WriteBattlesceneScript(actor);
        return machine.Events;
    }
}

/// <summary>
/// One combatant's attack on an already chosen target: the queued action becomes an attack on it and
/// resolves like any other action.
/// </summary>
public static class AttackResolver
{
    private const int ActionAttack = 0;

    public static IReadOnlyList<BattleEvent> Resolve(BattleState state, BattleSessionData data,
        ILevelUp levelUp, int actor, int target)
    {
        var action = state.Scratch.Action;
        // The new target goes in the first target field and the old target moves to the next one.
        // The item slot is kept.
        state.Scratch.Action = new BattleAction(ActionAttack, target, action.Target,
            action.ItemSlot);
        // The attack then resolves through the same battlescene path as any other queued action.
        return ActionResolver.Resolve(state, data, levelUp, actor);
    }
}
