/*
 * Moves a point toward a destination in 16-bit units, one Step per tick. Step asks Acceleration
 * for each axis's speed change and lets Accelerate apply it toward the destination. It then moves
 * each axis whose travel is nonzero, truncates the result to a signed 16-bit word, and snaps an
 * axis onto its destination once it reaches or passes it, zeroing that axis's travel. Callers set
 * position, destination, travel, velocity, factors and flags directly before stepping.
 */
namespace SF2.Core.Data;

/// <summary>
/// The 16-bit entity motion law: positions on a 384-wide fractional block, with acceleration
/// and deceleration enabled per axis in the flags.
/// </summary>
public sealed class EntityMotion
{
    /// <summary>One block in fractional units.</summary>
    public const int Block = 384;

    public const int AccelerateX = 1;

    public const int AccelerateY = 2;

    public const int DecelerateX = 4;

    public const int DecelerateY = 8;

    public int X { get; set; }

    public int Y { get; set; }

    public int DestX { get; set; }

    public int DestY { get; set; }

    public int TravelX { get; set; }

    public int TravelY { get; set; }

    public int VelocityX { get; set; }

    public int VelocityY { get; set; }

    public int AccelX { get; set; }

    public int AccelY { get; set; }

    public int Flags { get; set; }

    /// <summary>The animation advance from the just-updated speed sum.</summary>
    public int AnimationAdvance { get; private set; }

    /// <summary>Moving until the destination is reached.</summary>
    public bool IsMoving => X != DestX || Y != DestY;

    /// <summary>
    /// One tick: acceleration, the position update, then snapping to the destination once it is
    /// reached or overshot.
    /// </summary>
    public void Step()
    {
        AnimationAdvance = 0;

        if (!IsMoving)
        {
            return;
        }

        var directionX = DestX - X;
        var directionY = DestY - Y;

        var changeX = Acceleration(X, DestX, TravelX, AccelX, AccelerateX, DecelerateX);
        var changeY = Acceleration(Y, DestY, TravelY, AccelY, AccelerateY, DecelerateY);

        VelocityX = Accelerate(VelocityX, X, DestX, changeX);
        VelocityY = Accelerate(VelocityY, Y, DestY, changeY);

        // An axis with zero travel stays put even when its velocity is nonzero.
        if (TravelX != 0)
        {
            X = Word(X + VelocityX);
        }

        if (TravelY != 0)
        {
            Y = Word(Y + VelocityY);
        }

        // A speed of 64 on one axis, for example, gives an advance of 64 >> 5 = 2.
        AnimationAdvance = (Math.Abs(VelocityX) + Math.Abs(VelocityY)) >> 5;

        // Overshoot is spotted when the sign of the remaining distance differs from the direction
        // taken before the move.
        if (Word(DestX - X) == 0 || SignDiffers(Word(DestX - X), directionX))
        {
            X = DestX;
            TravelX = 0;
        }

        if (Word(DestY - Y) == 0 || SignDiffers(Word(DestY - Y), directionY))
        {
            Y = DestY;
            TravelY = 0;
        }
    }

    private int Acceleration(int pos, int dest, int travel, int factor, int accelerates, int decelerates)
    {
        var error = Math.Abs(pos - dest);

        if (error == 0)
        {
            return 0;
        }

        // full is three quarters of the travel and acceleration one quarter. With travel 384, full
        // is 1152 >> 2 = 288 and acceleration is 96, so speed grows while 288 or more remain and
        // shrinks once fewer than 96 remain. The deceleration test comes second, so it wins if
        // both hold.
        var full = ((travel << 2) - travel) & 0xffff;
        full >>= 2;

        var acceleration = (travel & 0xffff) >> 2;

        var change = 0;

        if ((Flags & accelerates) != 0 && error >= full)
        {
            change = factor;
        }

        if ((Flags & decelerates) != 0 && error < acceleration)
        {
            change = -factor;
        }

        return change;
    }

    private static int Accelerate(int velocity, int pos, int dest, int change)
    {
        if (pos == dest)
        {
            return velocity;
        }

        // The change is added when heading toward a larger coordinate and subtracted otherwise, so
        // a positive factor speeds up either direction. A result of zero keeps the old velocity,
        // so deceleration cannot stop the entity short of its destination.
        var updated = Word(pos < dest ? velocity + change : velocity - change);

        return updated == 0 ? velocity : updated;
    }

    private static bool SignDiffers(int a, int b) => (a < 0) != (b < 0);

    private static int Word(int value) => (short)value;
}
