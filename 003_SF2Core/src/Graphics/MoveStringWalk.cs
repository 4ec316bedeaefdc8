using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Core.Graphics;

/// <summary>
/// Walks a party sprite along a cell path, as <c>WalkMoveString</c> at <c>Move.asm</c>:
/// eight steps per cell, gravity down to a 24-tick terminal velocity and straight onto a
/// 16-tick ground stop at the end, the whole cell's delta added to the destination up
/// front, and one sound roll in however many ticks the drop has left. A one-cell step
/// drops four ticks in, so its ground stop runs out of ticks the second time it is
/// visited and the game dims and brightens anyway. Both kinds of shadow pass through
/// untouched.
/// </summary>
public sealed class MoveStringWalk
{
	// The occupancy toggle watches bits 1-7, the eight ticks a four-pixel step takes.
	const int WalkingSpeed = 8;
	const int WalkingAcceleration = 8;
	const int StandingSpeed = 32;

	readonly int[] _directions;
	int _next;

	int _speed;
	int _acceleration;
	bool _scriptPending;

	// Destination and mid-step offsets both advance whole cells at a time.
	readonly EntityMotion _motion = new();

	public MoveStringWalk(IReadOnlyList<(int x, int y)> cells, WalkScript script)
	{
		// There is one direction for each pair of neighbouring cells. An empty list fails here,
		// before cells[0] is read. A single cell gives no steps, so Begin at once marks the walk
		// Finished.
		_directions = new int[cells.Count - 1];
		for (int i = 1; i < cells.Count; i++)
			_directions[i - 1] = Direction(cells[i].x - cells[i - 1].x, cells[i].y - cells[i - 1].y);

		// A cell is 384 units, so cell (2,3) starts at (768,1152) with the destination equal to
		// the position.
		_motion.DestX = _motion.X = cells[0].x * 384;
		_motion.DestY = _motion.Y = cells[0].y * 384;

		// Standing still drops 32 ticks out of the 256-tick box. Walking drops eight: the
		// fall is four pixels and spread evenly over the step. The travel opcodes are
		// counted on always; the sprite's own are switched off afterwards.
		if (script != WalkScript.Walking)
		{
			_speed = StandingSpeed;
			_acceleration = 0;
		}
		else
		{
			_speed = WalkingSpeed;
			_acceleration = WalkingAcceleration;
		}
		// Only Standing switches to walking speed on the first tick. Any other script that is not
		// Walking keeps the standing speed for the whole walk.
		_scriptPending = script == WalkScript.Standing;

		_motion.AccelX = _motion.AccelY = _acceleration;
		LandEffectCell = (cells[0].x, cells[0].y);

		Begin();
	}

	public int X => _motion.X;

	public int Y => _motion.Y;

	public int DestX => _motion.DestX;

	public int DestY => _motion.DestY;

	public bool Finished { get; private set; }

	public int Facing { get; private set; }

	public int AnimationAdvance => _motion.AnimationAdvance;

	/// <summary>
	/// The cell the walker was in when the current step began, which is the one the
	/// landing effect shows under. <c>DetermineModeAndColour</c> takes the cell from the
	/// programme counter, and the game counts one step short while the sprite is in the
	/// air — the destination one only takes its value on the first jump of the gravity
	/// script, which a normal step spends at zero.
	/// </summary>
	public (int x, int y) LandEffectCell { get; private set; }

	/// <summary>The script the characters stand down with: the one that wins the party a battle.</summary>
	public static WalkScript After => WalkScript.Walking;

	public void Tick(bool lag = false)
	{
		// A lag tick does nothing at all: the motion is not stepped and no new cell is started.
		if (Finished || lag)
			return;

		_motion.Step();

		// A standing party drops a long way with a little sound. The first jump of its
		// script resets the ramp back down to walking speed before put-away counts the
		// ground, and the walking script's extra tail then drops the hidden sprite four
		// more ticks.
		if (_scriptPending)
		{
			// This runs after the first Step, so the acceleration changes at once. The new speed
			// is only used when the next step begins.
			_scriptPending = false;
			_speed = WalkingSpeed;
			_acceleration = WalkingAcceleration;
			_motion.AccelX = _motion.AccelY = _acceleration;
		}

		// Each step starts as soon as the previous one stops moving, so the cells chain with no
		// idle tick between them.
		if (!_motion.IsMoving)
			Begin();
	}

	void Begin()
	{
		if (_next >= _directions.Length)
		{
			// A move string ends on the cell it is headed for, so its gravity script runs
			// the ground stop to term and the sprite finishes exactly on it. Pixel falls
			// sound only while the sprite is on screen; the party behind the box on the
			// final cells is hidden and scripted quietly.
			Finished = true;
			return;
		}

		// The cell the sprite has reached: its user's position at the time the effect is
		// drawn, which is the one before the step still pending.
		LandEffectCell = (_motion.X / 384, _motion.Y / 384);

		int direction = _directions[_next];
		// A full cell either side of the step: the walking sprite of a three-frame move
		// string depends on the direction of the step it is on.
		int back = _next == 0 ? -1 : _directions[_next - 1];
		int forward = _next + 1 < _directions.Length ? _directions[_next + 1] : -1;
		_next++;
		Facing = direction;

		// Directions are 0 right, 1 up, 2 left and 3 down. Y grows downwards, so up is -384.
		int dx = direction switch { 0 => 1, 2 => -1, _ => 0 } * 384;
		int dy = direction switch { 1 => -1, 3 => 1, _ => 0 } * 384;
		_motion.DestX += dx;
		_motion.DestY += dy;
		_motion.TravelX = Math.Abs(dx);
		_motion.TravelY = Math.Abs(dy);

		// The flags are cleared for every step. Bits 1 and 2 make 3 for acceleration, and bits 4
		// and 8 make 12 for landing.
		_motion.Flags = 0;
		// A straight run keeps the velocity from the step before, so only the first step of a run
		// ramps up. A turn both lands and accelerates again.
		if (direction != back)
		{
			// The opening fall: eight ticks to a pixel off each axis that moves, ramping
			// towards whatever the terminal velocity is by then.
			_motion.VelocityX = dx == 0 ? 0 : (dx > 0 ? _speed : -_speed);
			_motion.VelocityY = dy == 0 ? 0 : (dy > 0 ? _speed : -_speed);
			_motion.Flags |= 3; // Accelerate on both axes.
		}
		if (direction != forward)
			_motion.Flags |= 12; // Land on both axes.
	}

	/// <summary>
	/// Consecutive cells must differ by exactly one on one axis. A diagonal step, a jump or a
	/// repeated cell throws.
	/// </summary>
	static int Direction(int dx, int dy) => Math.Abs(dx) + Math.Abs(dy) == 1
		? dx > 0 ? 0 : dy < 0 ? 1 : dx < 0 ? 2 : 3
		: throw new NotSupportedException($"A move string step is to a neighbouring cell, not ({dx}, {dy}).");
}
