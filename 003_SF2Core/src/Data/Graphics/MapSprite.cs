namespace SF2.Core.Data.Graphics;

/// <summary>
/// A pair of walk-animation frames, each a 24x24 sheet.
/// </summary>
public sealed record MapSpriteFrames(IndexedImage Frame1, IndexedImage Frame2)
{
    /// <summary>
    /// MapSpriteEffects builds Size x Size frames and writes 23 as the last row and column.
    /// </summary>
    public const int Size = 24;
}

/// <summary>
/// A map's walk sprite: its up, side and down frames.
/// </summary>
public sealed record MapSprite(int Index, MapSpriteFrames Up, MapSpriteFrames Side, MapSpriteFrames Down)
{
    public const int MaxIndex = 236;

    public const int SpecialsStart = 240;
}
