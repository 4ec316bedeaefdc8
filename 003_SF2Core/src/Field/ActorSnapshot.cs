/*
 * Records an actor's script pointer, wait timer, position, destination, travel, velocity, speed,
 * acceleration and flags together.
 */
using SF2.Core.Script;

namespace SF2.Core.Field;

public sealed record ActorSnapshot(
    ActPointer? Script,
    int WaitTimer,
    int X,
    int Y,
    int DestX,
    int DestY,
    int TravelX,
    int TravelY,
    int VelocityX,
    int VelocityY,
    int SpeedX,
    int SpeedY,
    int AccelX,
    int AccelY,
    int FlagsA);
