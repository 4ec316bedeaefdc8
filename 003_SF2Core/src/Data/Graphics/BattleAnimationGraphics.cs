using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// A weapon pick as a sprite number and palette number, held as an immutable value type, so copies
/// never share state. Two choices are equal only when both Sprite and Palette match. A default or
/// uninitialised WeaponChoice holds 0 for both fields, so it cannot be told apart from an explicit
/// choice of sprite 0 with palette 0.
/// </summary>
public readonly record struct WeaponChoice(int Sprite, int Palette);

/// <summary>
/// A single hardware sprite from a fixed battle/visual animation sprite table.
///
/// All field values are in pixel units except <see cref="FirstTile"/>, which is
/// a raw Genesis VRAM tile index INCLUDING the 0xA000 priority/palette bits.
/// The renderer must strip the flag bits with (FirstTile &amp; 0x07FF) before
/// adding to the animation tile-set base index.
/// </summary>
public sealed record StatusPiece(int Y, int X, int Width, int Height, int FirstTile);

/// <summary>
/// The visual-animation sprite graphics shared by the enemy and ally status overlays.
/// References two of the six VRAM plane buffers at VRAM $9800.
///
/// SF2 only stores TWO distinct silence pieces (ally and enemy — different positions),
/// not one per corner. Both corners of the same faction share the same table and
/// differ only by the facing-flip rule described in <see cref="StatusView"/>.
/// </summary>
public sealed record StatusAnimationGraphics(
    TileSet Tiles,
    /// <summary>1 piece, 3 tiles (16x16), referenced by both Top and Bottom corners of the same faction.</summary>
    StatusPiece Silence,
    /// <summary>3 pieces, 7 tiles — logically ONE object that sinks with the Top corner and floats with the Bottom corner.</summary>
    ImmutableArray<StatusPiece> Stars,
    /// <summary>9 pieces, 25 tiles. Shared verbatim by all four corners.</summary>
    ImmutableArray<StatusPiece> Zzz)
{
    /// <summary>19 sprites, 39 tiles total (with 25 shared by the Zzz ring).</summary>
    public const int TileCount = 39;
    /// <summary>Hardware offset applied to every Silence piece: screen_x = base_x − 8.</summary>
    public const int SilenceX = -8;
    /// <summary>Hardware offset applied to every Silence piece: screen_y = base_y − 8.</summary>
    public const int SilenceY = -8;
    /// <summary>Every Stars piece is offset by exactly (−12, −32) relative to the backing object's base.</summary>
    public const int StarsX = -12;
    /// <summary>Every Stars piece is offset by exactly (−12, −32) relative to the backing object's base.</summary>
    public const int StarsY = -32;
}
