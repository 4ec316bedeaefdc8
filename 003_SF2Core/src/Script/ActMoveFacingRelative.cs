/*
 * Command record with Rotation and Distance, tagged with the MoveFacingRelative kind.
 */
namespace SF2.Core.Script;

public sealed record ActMoveFacingRelative
    (int Rotation,
     int Distance
    ) : ActCommand((int)ActCommandKind.MoveFacingRelative);
