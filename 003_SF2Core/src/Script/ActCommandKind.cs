namespace SF2.Core.Script;

/// <summary>The opcode of an actscript command: the word the command starts with.</summary>
public enum ActCommandKind
{
    /// <summary>Command 08: <see cref="ActControlCaravan"/>.</summary>
    ControlCaravan = 0x08,

    /// <summary>Command 09: <see cref="ActMoveFacingRelative"/>.</summary>
    MoveFacingRelative = 0x09,

    /// <summary>Command 0A: <see cref="ActUpdateSprite"/>.</summary>
    UpdateSprite = 0x0A,

    /// <summary>Command 0B: <see cref="ActSetSpriteSize"/>.</summary>
    SetSpriteSize = 0x0B,

    /// <summary>Command 0C: <see cref="ActSetPosition"/>.</summary>
    SetPosition = 0x0C,

    /// <summary>Command 0D: <see cref="ActClonePosition"/>.</summary>
    ClonePosition = 0x0D,

    /// <summary>Command 0E: <see cref="ActMoveEntityFacingRelative"/>.</summary>
    MoveEntityFacingRelative = 0x0E,

    /// <summary>Command 0F: <see cref="ActWaitOtherDestination"/>.</summary>
    WaitOtherDestination = 0x0F,

    /// <summary>Command 10: <see cref="ActSetSpeed"/>.</summary>
    SetSpeed = 0x10,
}
