namespace SF2.Core.Script;

/// <summary>
/// What one step of an entity's action string does. The value is the step's op byte (its low
/// four bits), which the decoder casts and the encoder writes back; the facings and the jumps are
/// consecutive, because the compiler counts from <see cref="FaceRight"/> and <see cref="Jump"/>.
/// </summary>
public enum EntityActionKind
{
    /// <summary>Moves right by the amount.</summary>
    MoveRight = 0,

    /// <summary>Moves up by the amount.</summary>
    MoveUp = 1,

    /// <summary>Moves left by the amount.</summary>
    MoveLeft = 2,

    /// <summary>Moves down by the amount.</summary>
    MoveDown = 3,

    /// <summary>Moves up and right by the amount.</summary>
    MoveUpRight = 4,

    /// <summary>Moves up and left by the amount.</summary>
    MoveUpLeft = 5,

    /// <summary>Moves down and left by the amount.</summary>
    MoveDownLeft = 6,

    /// <summary>Moves down and right by the amount.</summary>
    MoveDownRight = 7,

    /// <summary>Faces right (facing 0) and waits the amount.</summary>
    FaceRight = 8,

    /// <summary>Faces up (facing 1) and waits the amount.</summary>
    FaceUp = 9,

    /// <summary>Faces left (facing 2) and waits the amount.</summary>
    FaceLeft = 10,

    /// <summary>Faces down (facing 3) and waits the amount.</summary>
    FaceDown = 11,

    /// <summary>Waits the amount.</summary>
    Wait = 12,

    /// <summary>Runs the library's jump script.</summary>
    Jump = 13,

    /// <summary>Runs the library's jump-right script.</summary>
    JumpRight = 14,

    /// <summary>Runs the library's jump-left script.</summary>
    JumpLeft = 15,
}
