/*
 * Same X, Y shape as ActSetPosition, but tagged with the SetSpeed kind instead.
 */
namespace SF2.Core.Script;

public sealed record ActSetSpeed
    (int X,
     int Y
    ) : ActCommand((int)ActCommandKind.SetSpeed);
