namespace SF2.Core.Data.Battles;

public enum MoveOrderKind
{
    None,
    FollowAlly,
    FollowEnemy,
    MoveToAiPoint,
    /// <summary>Bit 0x40 set: guard an area.</summary>
    AreaGuard,
    /// <summary>Bit 0x80 set without 0x40: move to the coordinates the order names.</summary>
    MoveToCoordinates,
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
