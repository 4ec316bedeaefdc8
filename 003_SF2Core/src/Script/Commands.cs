/*
 * Declares script command records that carry their operands as positional, init-only properties
 * and pass a fixed number to the ScriptCommand base constructor.
 */
namespace SF2.Core.Script;

public sealed record class AddDefeatedAlly(int Ally) : ScriptCommand(31);

public sealed record class UpdateDefeatedAllies() : ScriptCommand(32);

public sealed record class ReviveAlly(int Ally) : ScriptCommand(33);

public sealed record class JoinBattleParty(int Entity) : ScriptCommand(81);

/// <summary>
/// AiControlled is the only boolean operand among these commands.
/// </summary>
public sealed record class JoinForceAi(int Entity, bool AiControlled) : ScriptCommand(84);

public sealed record class ResetCharacterBattleStats() : ScriptCommand(85);

public sealed record class AddFollower(int Entity) : ScriptCommand(86);

/// <summary>
/// Implements ISkippedForDeadAlly and carries DeadCheckedEntity alongside the followed entity and
/// place.
/// </summary>
public sealed record class FollowEntity(int Entity, int Followed, int Place, int DeadCheckedEntity)
    : ScriptCommand(44), ISkippedForDeadAlly;

/// <summary>
/// Move the given entity right above the <paramref name="Other"/> entity.
/// </summary>
public sealed record class MoveEntityAboveEntity(int Entity, int Other) : ScriptCommand(49);
