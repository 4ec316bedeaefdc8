/*
 * Enums and one interface shared by the battle loop; BattleSession builds its action menu from
 * ActionKind and reports a BattlePhase while it waits.
 */
namespace SF2.Core.Battle.Loop;

/// <summary>
/// BattleSession.ActionMenu returns one MenuEntry per member in this order, and Stay is the only
/// entry that is always enabled.
/// </summary>
public enum ActionKind
{
    Attack,
    Magic,
    Item,
    Stay,
}

public enum AfterBattleScript
{
    NotApplicable,
    AlreadyCompleted,
    NotRun,
    Ran,
}

public enum AttackKind
{
    First,
    Second,
    Counter,
    Explosion,
    Laser,
}

public enum BattleOutcome
{
    Victory,
    Defeat,
    Egress,
}

/// <summary>
/// While no decision is pending, CurrentActor is -1 and every actor-bound session call throws,
/// naming the phase.
/// </summary>
public enum BattlePhase
{
    NotStarted,
    AwaitingPlayer,
    AwaitingAi,
    Finished,
}

public enum EgressMethod
{
    Spell,
    AngelWing,
}

public enum EnemyPolicy
{
    RefuseUntilAiPorted,
    StayUntilAiPorted,
}

public enum HighlightKind
{
    Move,
    Range,
    Target,
}

public interface ILevelUp
{
    void LevelUp(BattleState state, int combatant);
}

public enum InactionReason
{
    Cursed,
    Stunned,
    Muddled,
    Silenced,
}

public enum ItemLoss
{
    UsedUp,
    Broke,
    Destroyed,
    /// <summary>The item stays with its user.</summary>
    Kept,
}

public enum MenuMode
{
    None,
    Action,
    Spell,
    Item,
    Trade,
}

public enum SkipReason
{
    Dead,
    CannotAct,
    /// <summary>No reason: the skip is not described.</summary>
    None,
}
