using SF2.Core.Battle;

namespace SF2.Host;

/// <summary>
/// The harness's debug skirmish (--debug-skirmish): three of the battle's enemies moved onto free
/// cells next to the allies, so a fight starts on the first turn.
/// </summary>
public static class DebugSkirmish
{
    /// <summary>How many enemies are brought next to the allies.</summary>
    private const int Enemies = 3;

    /// <summary>
    /// Moves the first three active enemies to free cells beside the active allies: right, down,
    /// left and up of each ally in turn, inside the battle area.
    /// </summary>
    public static void Place(BattleState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Combatant[] enemies = state.Combatants.Where(c => c.Side == Side.Enemy && c.IsActive).Take(Enemies).ToArray();
        Combatant[] allies = state.Combatants.Where(c => c.Side == Side.Ally && c.IsActive).ToArray();
        int placed = 0;
        foreach (Combatant ally in allies)
            foreach ((int dx, int dy) in new[] { (1, 0), (0, 1), (-1, 0), (0, -1) })
            {
                if (placed == enemies.Length) return;
                int x = ally.X + dx, y = ally.Y + dy;
                if (x < 0 || y < 0 || x >= state.Area.Width || y >= state.Area.Height) continue;
                if (state.Combatants.Any(c => c.IsActive && c.X == x && c.Y == y)) continue;
                enemies[placed].X = x;
                enemies[placed].Y = y;
                placed++;
            }
    }
}
