namespace SF2.Core.Script;

/// <summary>The opcode of a map script command: its slot in the 90-slot command table.</summary>
public enum ScriptCommandType
{
    /// <summary>Command 23: sets an entity's direction (<see cref="Script.SetFacing"/>).</summary>
    SetFacing = 0x23,

    /// <summary>Command 24: the entity the camera follows (<see cref="Script.SetCameraTarget"/>).</summary>
    SetCameraTarget = 0x24,

    /// <summary>Command 25: copies one entity onto another (<see cref="Script.CloneEntity"/>).</summary>
    CloneEntity = 0x25,

    /// <summary>Command 26: an entity nods (<see cref="Script.NodHead"/>).</summary>
    NodHead = 0x26,

    /// <summary>Command 27: an entity shakes its head (<see cref="Script.ShakeHead"/>).</summary>
    ShakeHead = 0x27,

    /// <summary>Command 28: puts an entity beside the player (<see cref="Script.MoveEntityNextToPlayer"/>).</summary>
    MoveEntityNextToPlayer = 0x28,

    /// <summary>Command 29: sends an entity to a cell (<see cref="Script.SetEntityDestination"/>).</summary>
    SetEntityDestination = 0x29,

    /// <summary>Command 2A: an entity shivers (<see cref="Script.EntityShiver"/>).</summary>
    EntityShiver = 0x2A,
}
