namespace SF2.Core.Data.Graphics;

/// <summary>
/// One status effect's sprite: sixteen by eight indices, first row first.
/// </summary>
public sealed record StatusEffectIcon(StatusEffectKind Kind, IndexedImage Image)
{
    /// <summary>
    /// Sixteen by eight is 128 indices, which is the length its IndexedImage must have.
    /// </summary>
    public const int Width = 16;
    public const int Height = 8;
}
