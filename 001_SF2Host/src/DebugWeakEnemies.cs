using SF2.Core.Battle;

namespace SF2.Host;

/// <summary>The harness's weak enemies (--debug-weak-enemies): every enemy on the field has 1 HP.</summary>
public static class DebugWeakEnemies
{
    /// <summary>Sets every active enemy's HP to 1.</summary>
    public static void Weaken(BattleState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        foreach (Combatant enemy in state.Combatants.Where(c => c.Side == Side.Enemy && c.IsActive))
            enemy.Hp = 1;
    }
}
