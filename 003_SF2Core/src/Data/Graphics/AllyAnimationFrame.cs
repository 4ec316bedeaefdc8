/*
 * One ally battle animation frame: sprite, timing, offset, and the weapon's frame, layer and
 * position.
 */
namespace SF2.Core.Data.Graphics;

using System.ComponentModel.DataAnnotations;

public readonly record struct AllyAnimationFrame(
    int Sprite,
    int Duration,
    int X,
    int Y,
    int WeaponFrame,
    int WeaponLayer,
    int WeaponX,
    int WeaponY)
{
    public const int KeepFrame = 0xF;
}
