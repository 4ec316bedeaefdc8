/*
 * Chooses a combatant's turn by replaying its enemy script through AiTurn, then classifies the
 * action the script left in the battle scratch. Both entry points first make sure the shared
 * targeting buffers exist; Decide starts and executes the script, while the incapacitated path
 * only starts it.
 */
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Loop;

/// <summary>One combatant's enemy-script replay (DecideOpponentAction) through the shared script kernel.</summary>
public sealed class AiTurnPolicy(AiTurnData data) : IAiTurnPolicy
{
    private const int TargetSlots = 48;

    private static void EnsureTargetingScratch(BattleState state)
    {
        var scratch = state.Scratch;
        // The nine 48-byte target, movement and priority buffers are allocated only once per
        // battle state and are then reused by every later turn.
        scratch.AiTargeting ??= new AiTargetingScratch
        {
            AttackTargets = new byte[TargetSlots],
            SpellTargets = new byte[TargetSlots],
            ItemTargets = new byte[TargetSlots],
            AttackMovement = new byte[TargetSlots],
            SpellMovement = new byte[TargetSlots],
            ItemMovement = new byte[TargetSlots],
            AttackPriorities = new byte[TargetSlots],
            SpellPriorities = new byte[TargetSlots],
            ItemPriorities = new byte[TargetSlots],
        };
    }

    private const int ActionAttack = 0;
    private const int ActionCastSpell = 1;
    private const int ActionUseItem = 2;
    private const int ActionStay = 3;
    private const int ActionBurstRock = 4;
    private const int ActionMuddled = 5;
    private const int ActionPrismLaser = 6;

    public bool RunsWhenIncapacitated => true;

    public void DecideForIncapacitated(BattleState state, int actor, BattleSessionData session,
        ClassPriorityPolicy classPriority)
    {
        EnsureTargetingScratch(state);
        AiTurn.StartAiControl(state, data, actor, classPriority);
    }

    public TurnAction Decide(BattleState state, int actor, BattleSessionData session,
        ClassPriorityPolicy classPriority)
    {
        EnsureTargetingScratch(state);
        AiTurn.StartAiControl(state, data, actor, classPriority);
        AiTurn.ExecuteAiControl(state, data, actor);

        // The position is read after ExecuteAiControl, so it is where the combatant stands once
        // its script has run.
        var combatant = BattlefieldGrid.CombatantAt(state, actor);
        var position = new GridPoint(combatant.X, combatant.Y);
        var action = state.Scratch.Action;
        // Only Stay yields its own result; the six other known types become AiDecidedAction with
        // the details left in Scratch.Action, and an unknown type throws.
        return action.Type switch
        {
            ActionStay => new StayAction(position),
            ActionAttack or ActionCastSpell or ActionUseItem or ActionBurstRock or ActionMuddled or ActionPrismLaser
                => new AiDecidedAction(position),
            _ => throw new NotSupportedException(
                $"the AI of combatant {actor} left battle action type {action.Type}"),
        };
    }
}
