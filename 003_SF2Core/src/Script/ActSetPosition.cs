/*
 * Command record holding X and Y, passing the SetPosition kind as int to ActCommand.
 */
namespace SF2.Core.Script;

public sealed record ActSetPosition
    (int X,
     int Y
    ) : ActCommand((int)ActCommandKind.SetPosition);
