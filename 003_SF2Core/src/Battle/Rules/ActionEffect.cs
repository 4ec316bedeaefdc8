/*
 * Routes the current battle action, read from the state's scratch, to the matching routine: an
 * ordinary attack, a spell cast, an item use, or one of two hits whose power is a fixed constant.
 */
using SF2.Core.Battle.Rules;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// launchbattleaction.asm:89's dispatch of the current battle action: attack,
/// spell, item, and the two fixed-damage actions.
/// </summary>
public static class ActionEffect
{
    private const int ActionAttack = 0;
    private const int ActionCastSpell = 1;
    private const int ActionUseItem = 2;

    /// <summary>launchbattleaction.asm:89: the table's <c>BATTLE_ACTION_BURST_ROCK 4</c> cell, fixed damage <c>18</c>.</summary>
    private const int ActionBurstRock = 4;

    /// <summary>launchbattleaction.asm:89: the table's <c>BATTLE_ACTION_PRISM_LASER 6</c> cell, fixed damage <c>16</c>.</summary>
    private const int ActionPrismLaser = 6;

    public const int BurstRockPower = 18;
    public const int PrismLaserPower = 16;

    /// <summary>
    /// The actor, target, targetCounter and the optional reactions collection go unchanged to
    /// whichever routine handles the action.
    /// </summary>
    public static void Apply(
        BattleState state,
        SpellTables tables,
        int actor,
        int target,
        int targetCounter,
        ICollection<ScriptReaction>? reactions = null)
    {
        // Any other type code, such as 3 or 5, matches no case, so nothing happens and no
        // reactions are added.
        switch (state.Scratch.Action.Type)
        {
            case ActionAttack:
                PhysicalAttack.Attack(state, tables.Physical, actor, target, targetCounter, reactions);
                break;
            case ActionCastSpell:
                Spells.CastSpell(state, tables, actor, target, targetCounter, reactions);
                break;
            case ActionUseItem:
                Spells.UseItem(state, tables, actor, target, targetCounter, reactions);
                break;
            // Instead of running the ordinary attack, this passes the fixed power constant
            // straight to InflictDamage.
            case ActionBurstRock:
                PhysicalAttack.InflictDamage(
                    state, tables.Physical, actor, target, BurstRockPower, targetCounter, reactions);
                break;
            case ActionPrismLaser:
                PhysicalAttack.InflictDamage(
                    state, tables.Physical, actor, target, PrismLaserPower, targetCounter, reactions);
                break;
        }
    }
}
