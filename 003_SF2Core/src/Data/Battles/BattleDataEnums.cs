namespace SF2.Core.Data.Battles;

public enum MoveOrderKind
{
    None,
    FollowAlly,
    FollowEnemy,
    MoveToAiPoint,
}

/// <summary>
/// Members are bits and combine, so Respawn | Hidden is 3.
/// </summary>
[Flags]
public enum SpawnFlags
{
    None = 0,
    Respawn = 1,
    Hidden = 2,
}
