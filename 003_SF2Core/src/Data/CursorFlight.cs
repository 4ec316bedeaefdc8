/*
 * Flies the cursor between two cells by seeding an EntityMotion and stepping it one tick at a
 * time. The constructor converts cells to 384-unit block positions and enables acceleration and
 * deceleration on both axes. It starts each moving axis at speed 64 toward its target, so a flight
 * from (0,0) to (2,0) gets DestX 768, TravelX 768, VelocityX 64 and VelocityY 0. Tick then changes
 * the acceleration factor once, after the first step, according to the kind. Frames replays a
 * whole flight on a fresh instance to count its ticks.
 */
using SF2.Core.Data.Graphics;

namespace SF2.Core.Data;

/// <summary>
/// The cursor's flight from one cell to another under the entity motion law.
/// </summary>
public sealed class CursorFlight
{
    private readonly CursorFlightKind _kind;

    private readonly EntityMotion _motion = new();

    private bool _first = true;

    public CursorFlight((int X, int Y) from, (int X, int Y) to, CursorFlightKind kind)
    {
        _kind = kind;

        const int Block = EntityMotion.Block;
        const int Speed = 64;

        _motion.X = from.X * Block;
        _motion.Y = from.Y * Block;
        _motion.DestX = to.X * Block;
        _motion.DestY = to.Y * Block;
        // ToUnitAfterLoad starts with a factor of 0 and gets 1 after its first tick; ToTarget
        // starts at 1 and drops to 0 after its first tick; any other kind keeps 1 throughout.
        _motion.AccelX = _motion.AccelY = kind == CursorFlightKind.ToUnitAfterLoad ? 0 : 1;
        _motion.Flags = EntityMotion.AccelerateX | EntityMotion.AccelerateY | EntityMotion.DecelerateX | EntityMotion.DecelerateY;
        _motion.TravelX = Math.Abs(_motion.DestX - _motion.X);
        _motion.TravelY = Math.Abs(_motion.DestY - _motion.Y);
        _motion.VelocityX = _motion.DestX == _motion.X ? 0 : _motion.DestX > _motion.X ? Speed : -Speed;
        _motion.VelocityY = _motion.DestY == _motion.Y ? 0 : _motion.DestY > _motion.Y ? Speed : -Speed;
    }

    public (int X, int Y) Position => (_motion.X, _motion.Y);

    public bool IsMoving => _motion.IsMoving;

    /// <summary>One motion tick; after the first, the acceleration is settled by the flight's kind.</summary>
    public void Tick()
    {
        _motion.Step();

        if (_first && _kind == CursorFlightKind.ToTarget)
        {
            _motion.AccelX = _motion.AccelY = 0;
        }
        else if (_first && _kind == CursorFlightKind.ToUnitAfterLoad)
        {
            _motion.AccelX = _motion.AccelY = 1;
        }

        _first = false;
    }

    /// <summary>The ticks a flight takes, at most a thousand.</summary>
    public static int Frames((int X, int Y) from, (int X, int Y) to, CursorFlightKind kind)
    {
        var flight = new CursorFlight(from, to, kind);
        var frames = 0;

        // The cap ends the count at 1000 for a flight that never lands.
        while (flight.IsMoving && frames < 1000)
        {
            flight.Tick();
            frames++;
        }

        return frames;
    }
}
