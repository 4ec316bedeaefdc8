/*
 * One enemy animation frame: sprite, duration and X/Y offset.
 */
namespace SF2.Core.Data.Graphics;

public readonly record struct EnemyAnimationFrame(
    int Sprite,
    int Duration,
    int X,
    int Y)
{
}
