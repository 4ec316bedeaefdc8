/*
 * Command record carrying one Size value, tagged with the SetSpriteSize kind.
 */
namespace SF2.Core.Script;

public sealed record ActSetSpriteSize
    (int Size
    ) : ActCommand((int)ActCommandKind.SetSpriteSize);
