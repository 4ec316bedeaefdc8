/*
 * Command record holding Entity, Rotation and Distance, tagged with the MoveEntityFacingRelative
 * kind.
 */
namespace SF2.Core.Script;

public sealed record ActMoveEntityFacingRelative
    (int Entity,
     int Rotation,
     int Distance
    ) : ActCommand((int)ActCommandKind.MoveEntityFacingRelative);
