namespace SF2.Core.Script;

/// <summary>What one step of an entity's action string does.</summary>
public enum EntityActionKind
{
    MoveRight,
    MoveUp,
    MoveLeft,
    MoveDown,
    MoveUpRight,
    MoveUpLeft,
    MoveDownLeft,
    MoveDownRight,
    FaceRight,
    FaceUp,
    FaceLeft,
    FaceDown,
    Wait,
    Jump,
    JumpRight,
    JumpLeft,
}
