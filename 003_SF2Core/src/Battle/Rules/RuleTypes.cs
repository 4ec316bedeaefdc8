/*
 * Rule enums plus a delegate that takes a state, a target square and maximum and minimum ranges,
 * and returns an AI position or null.
 */
namespace SF2.Core.Battle.Rules;

public delegate AiPosition? AttackPositionFinder(BattleState state, int targetX, int targetY, int maxRange, int minRange);

public enum ClassPriorityPolicy
{
    Refuse,
    LowestPriority,
}

public enum CriticalAilment
{
    Poison,
    Sleep,
    Stun,
    Muddle,
    Slow,
    AbsorbMp,
    Silence,
}

public enum EquipKind
{
    Weapon,
    Ring,
}

public enum EquipResult
{
    Equipped,
    Unchanged,
    BlockedByCurse,
    EquippedCursed,
    NothingEquipped,
}
