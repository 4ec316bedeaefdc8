using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data;

namespace SF2.Core.Game.Rules;

/// <summary>
/// Ally force membership changes, ported from Battle_LeaveForce (BATTLE.ASM) and
/// Battle_PromoteCharacter / ResetCharacter (DATASEG.ASM).
/// </summary>
public static class Force
{
    // The member's flag is cleared and the member is taken off the battlefield.
    public static void LeaveForce(BattleState state, int ally)
    {
        // Only the low byte picks the flag and the member; example: 0x105 means 5.
        GameFlags.Clear(state, ally & 0xFF);

        // X of -1 is the off-field marker.
        BattlefieldGrid.CombatantAt(state, ally & 0xFF).X = -1;
    }

    // The class data is reloaded, then the stats are recomputed.
    public static void Promote(BattleState state, int ally, BattleData data)
    {
        AllyStart.LoadAllyClassData(state, ally, data);

        // This must follow the reload so the totals come from the new class data.
        DerivedStats.UpdateCombatantStats(state, ally, data.Items);
    }
}
