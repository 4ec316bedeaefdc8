using SF2.Core.Data.Battles;
using SF2.Core.Script;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// battlecutsceneroutinesclean.asm.
/// </summary>
public static class BattleCutsceneRoutines
{
    /// <summary>Jaro's combatant index as a force member.</summary>
    public const int Jaro = 23;

    /// <summary>enemy 15, as <c>csub_JaroJoinForce</c> names it.</summary>
    public const int JaroAsEnemy = 0x8F;

    /// <summary>
    /// <c>csub_JaroJoinForce</c> (<c>battlecutsceneroutinesclean.asm:61-72,
    /// :124-127</c>).
    ///
    /// Jaro takes the enemy's place on the field: the enemy is emptied and
    /// moved off to -1, Jaro stands where it stood, and he joins the force and
    /// the battle party.
    /// </summary>
    public static IReadOnlyList<ScriptEvent> JaroJoinsForce(BattleState state)
    {
        var enemy = BattlefieldGrid.CombatantAt(state, JaroAsEnemy);
        var jaro = BattlefieldGrid.CombatantAt(state, Jaro);
        // The position is checked first because an enemy already at -1 would hand -1 to Jaro.
        if (enemy.X < 0 || enemy.Y < 0)
            throw new NotSupportedException(
                $"csub_JaroJoinForce with enemy 15 (combatant {JaroAsEnemy}) already off the field, " +
                $"at ({enemy.X},{enemy.Y}): its position reads as -1 and the leftover reaches " +
                "JoinForce / JoinBattleParty (battleparty.asm:61-72, :124-127); not modelled");

        // Capture the tile before the enemy is moved off, or Jaro would be placed at -1.
        var x = enemy.X;
        var y = enemy.Y;
        // HP zero and -1 take the enemy off the field before Jaro stands on its tile.
        enemy.Hp = 0;
        enemy.X = -1;
        enemy.Y = -1;
        jaro.X = x;
        jaro.Y = y;

        ForceMembership.JoinForce(state, Jaro);
        ForceMembership.JoinBattleParty(state, Jaro);

        return [ new EntityTakenOver(Jaro, JaroAsEnemy) ];
    }
}
