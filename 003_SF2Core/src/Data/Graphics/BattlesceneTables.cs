/*
 * Immutable records hold lookup tables for battle scene graphics. Ally choices carry a class, a
 * sprite and a palette, enemy choices carry a sprite and a palette, and the remaining tables are
 * plain integer lists for backgrounds and static sprites.
 */
using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

public sealed record BattlesceneTables(
    ImmutableArray<AllySpriteChoice> Allies,
    ImmutableArray<EnemySpriteChoice> Enemies,
    ImmutableArray<WeaponChoice> Weapons,
    ImmutableArray<int> CustomBackgrounds,
    ImmutableArray<int> TerrainBackgrounds,
    ImmutableArray<int> StaticAllySprites,
    ImmutableArray<int> StaticEnemySprites)
{
    public const int FirstWeaponItem = 26;
    public const int LastWeaponItem = 109;
    /// <summary>
    /// 30 allies with 3 classes each give 90 class combinations.
    /// </summary>
    public const int AlliesCount = 30;
    public const int ClassesPerAlly = 3;
    public const int TerrainBackground = 255;
    public const int VersusZeonBackground = 27;
    public const int NoWeapon = 255;
}

/// <summary>
/// These fields are plain ints, and the records apply no range checks.
/// </summary>
public readonly record struct AllySpriteChoice(int Class, int Sprite, int Palette);
public readonly record struct EnemySpriteChoice(int Sprite, int Palette);
