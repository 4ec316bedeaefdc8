using SF2.Core;

namespace SF2.Core.Battle.Rules;

/// <summary>
/// Survival positions for the battle at Galam Castle (battle 5), applied when the battle ends.
///
/// Behavior:
///   1. If Bowie (combatant 0) is already dead, nothing is done.
///   2. If the first enemy (combatant 128) is still alive, nothing is done.
///   3. Every ally 0-29 and every enemy 128-157 is moved off the field (X = -1), and each of those
///      enemies gets hp 0.
///   4. Slots 158-159 get X = 0.
///   5. The placements below are applied. A dead combatant keeps its cleared record, unless it is
///      the first enemy.
/// </summary>
public static class LeaderDeathPositions
{
    private const int BattleGalamCastle = 5;
    private const int Bowie = 0;
    private const int FirstEnemy = 128;
    private const int AllyCount = 30;   // ally slots moved off the field
    private const int OffField = -1;
    private const int EnemyBit = 128;   // turns an ally index into the matching enemy slot
    private const int FirstSlotAfterLoop = 158;
    private const int LastSlotAfterLoop = 159;

    /// <summary>Applies the battle-end positions described on this type.</summary>
    public static void Apply(BattleState state)
    {
        // All three conditions must hold: Bowie alive, the first enemy dead, and battle 5.
        // Otherwise nothing is changed.
        if (Slot(state, Bowie).Hp == 0) { return; }
        if (Slot(state, LeaderDeathPositions.FirstEnemy).Hp != 0) { return; }
        if (state.Battle != LeaderDeathPositions.BattleGalamCastle) { return; }

        for (int ally = 0; ally < LeaderDeathPositions.AllyCount; ally++)
        {
            Slot(state, ally).X = LeaderDeathPositions.OffField;
            // Ally indices here are below 128, so the OR adds 128. Ally 5 maps to enemy 133, and
            // ally 29 maps to 157.
            Combatant enemy = Slot(state, ally | LeaderDeathPositions.EnemyBit);
            enemy.X = LeaderDeathPositions.OffField;
            enemy.Hp = 0;
        }
        // Slots 158 and 159 lie past the cleared enemy range. They get X = 0, not the off-field
        // value, and keep their hp.
        for (int slot = LeaderDeathPositions.FirstSlotAfterLoop;
             slot <= LeaderDeathPositions.LastSlotAfterLoop;
             slot++)
        {
            Slot(state, slot).X = 0;
        }
        // These placements run after the clearing loops, so they override X = -1. Bowie passed the
        // hp check above, so his entry is always placed.
        foreach (LeaderDeathPositions.Placement entry in LeaderDeathPositions.Battle5)
        {
            Combatant slot = Slot(state, entry.Combatant);
            // The first enemy's hp is 0 by now, so this exception lets it be placed anyway. Ally 5
            // is placed only if still alive.
            if (slot.Hp == 0 && entry.Combatant != LeaderDeathPositions.FirstEnemy)
            {
                continue; // dead and not the first enemy → leave the cleared record alone
            }
            slot.X = entry.X;
            slot.Y = entry.Y;
        }
    }

    private static Combatant Slot(BattleState state, int index) => BattlefieldGrid.CombatantAt(state, index);

    private readonly record struct Placement(int Combatant, int X, int Y);

    private static readonly Placement[] Battle5 =
    [
        new(Combatant: 0,   X: 16, Y: 4),    // Bowie
        new(Combatant: 5,   X: 17, Y: 4),
        new(Combatant: 128, X: 17, Y: 2),
    ];
}
