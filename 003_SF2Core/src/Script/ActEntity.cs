/*
 * Holds one scripted entity's state: position in a shared motion record, speeds, flag words,
 * facing, layer, sprite, timers and script pointer, plus the bit masks for testing those flags.
 */
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Core.Script;

public sealed class ActEntity
{
    /// <summary>
    /// All four coordinates start at EmptyPosition, so a new entity reads as not Present until X is
    /// set below it.
    /// </summary>
    public EntityMotion Motion { get; } = new EntityMotion
    {
        X = EmptyPosition,
        Y = EmptyPosition,
        DestX = EmptyPosition,
        DestY = EmptyPosition
    };

    public int X => Motion.X;
    public int Y => Motion.Y;

    /// <summary>
    /// The short cast reads X as a signed 16-bit value: 0x6FFF is present, 0x7000 is not, and
    /// 0x8000 turns negative, so it counts as present.
    /// </summary>
    public bool Present => (short)Motion.X < EmptyPosition;

    public int SpeedX { get; set; }
    public int SpeedY { get; set; }

    public int FlagsB { get; set; }
    public int LoadedFlagsB { get; set; }
    public int Facing { get; set; }
    public int Layer { get; set; }

    public int EntityNumber { get; set; }
    public int MapSprite { get; set; }

    public int AnimationCounter { get; set; }
    public int WaitTimer { get; set; }

    public ActPointer? Script { get; set; }

    public const int EmptyPosition = 0b0111_0000_0000_0000;

    public const int OrientationMask = 0b011;

    public const int Ghost = 0b100;
    public const int Resize = 0b1000;
    public const int DoubleAnimationSpeed = 0b1_0000;
    public const int Immersed = 0b10_0000;
    public const int AutoFacing = 0b100_0000;
    public const int Blinking = 0b1000_0000;

    /// <summary>
    /// These masks reuse bits from the group above, so 0b1_0000 means FlagA4 or
    /// DoubleAnimationSpeed depending on which group is being tested.
    /// </summary>
    public const int FlagA4 = 0b1_0000;
    public const int EntityCollidable = 0b10_0000;
    public const int MapCollidable = 0b100_0000;
    public const int Obstructable = 0b1000_0000;

    public bool AutoFacingOn => (FlagsB & AutoFacing) != 0;

}
