using SF2.Core.Battle;
using SF2.Core.Battle.Rules;

namespace SF2.Core.Game.Rules;

/// <summary>
/// Gold changes, ported from IncreaseGold and DecreaseGold (SUPPLIES.ASM).
/// </summary>
public static class Gold
{
    public static uint IncreaseGold(BattleState state, uint amount)
    {
        return ItemsAndRewards.IncreaseGold(state, amount);
    }

    // Subtracting more than the purse clears it.
    public static uint DecreaseGold(BattleState state, uint amount)
    {
        // Compared first because uint subtraction would wrap; example: 50 - 80 would become
        // 4294967266.
        state.Gold = amount > state.Gold ? 0 : state.Gold - amount;
        return state.Gold;
    }
}
