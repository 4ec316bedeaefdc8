/*
 * Wraps an ActEntity and a physics flag, forwarding each property to the entity or its Motion
 * values; it adds no logic beyond the stored flag.
 */
using SF2.Core.Script;

namespace SF2.Core.Field;

/// <summary>
/// Read-only view of a field actor. The <see cref="PhysicsKnown"/> flag tells whether the motion values
/// come from a known simulation state.
/// </summary>
public readonly struct ActorView
{
    /// <summary>
    /// The physicsKnown flag is stored as given; the view does not check it against the entity.
    /// </summary>
    public ActorView(ActEntity entity, bool physicsKnown)
    {
        _entity = entity;
        _physicsKnown = physicsKnown;
    }

    private readonly ActEntity _entity;
    private readonly bool _physicsKnown;

    public bool Present => _entity.Present;

    public int X => _entity.Motion.X;

    public int Y => _entity.Motion.Y;

    public int DestX => _entity.Motion.DestX;

    public int DestY => _entity.Motion.DestY;

    public int TravelX => _entity.Motion.TravelX;

    public int TravelY => _entity.Motion.TravelY;

    public int VelocityX => _entity.Motion.VelocityX;

    public int VelocityY => _entity.Motion.VelocityY;

    /// <summary>
    /// Speeds come from the entity itself, while position, destination, travel, velocity and
    /// acceleration come from its Motion.
    /// </summary>
    public int SpeedX => _entity.SpeedX;

    public int SpeedY => _entity.SpeedY;

    public int AccelX => _entity.Motion.AccelX;

    public int AccelY => _entity.Motion.AccelY;

    /// <summary>
    /// FlagsA is the Motion flag word; FlagsB and LoadedFlagsB are separate words read from the
    /// entity.
    /// </summary>
    public int FlagsA => _entity.Motion.Flags;

    public int FlagsB => _entity.FlagsB;

    public int LoadedFlagsB => _entity.LoadedFlagsB;

    public int Facing => _entity.Facing;

    public int Layer => _entity.Layer;

    public int EntityNumber => _entity.EntityNumber;

    public int MapSprite => _entity.MapSprite;

    public int AnimationCounter => _entity.AnimationCounter;

    public int WaitTimer => _entity.WaitTimer;

    public ActPointer? Script => _entity.Script;

    public bool IsMoving => _entity.Motion.IsMoving;

    public bool PhysicsKnown => _physicsKnown;
}
