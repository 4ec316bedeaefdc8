using SF2.Core.Data.Graphics;
using SF2.Core.Grass;

namespace SF2.Core.Graphics;

/// <summary>
/// The animation of one scripted neutral, as <c>nbsEntityScriptGroup</c>,
/// <c>nbsEntityWalkingScript</c> and the submerged branch of <c>nbsMoveEntityObject</c>
/// run it. One counter of its own, so two neutrals on the same plan need not be in step.
/// </summary>
public sealed class NeutralEntityState
{
	/// <summary>Ticks between two turns of a submerged neutral.</summary>
	const int WhirlWait = 10;

	/// <summary>
	/// <c>IDLE_TO_BATTLE_MODE_SCRIPT</c>: one frame for 15 ticks, the other for the rest,
	/// round to 30.
	/// </summary>
	const int AnimationMax = 30;

	/// <summary>
	/// <c>DurWaterEntityIdle</c>, as (up, right, down, left): the whirl's own values, not
	/// the stand-sprite directions.
	/// </summary>
	static readonly int[] WhirlFacings = [0, 1, 2, 3];

	readonly NeutralEntityPose _pose;
	int _counter;

	// A submerged neutral also turns through its facings, one every ten ticks. The first
	// turn is made on the first tick.
	int _whirlTimer;
	/// <summary>
	/// Because the step starts at -1, the first Tick turns to WhirlFacings[0] at once.
	/// </summary>
	int _whirlStep = -1;

	public NeutralEntityState(NeutralBattleEntity entity, int counter)
	{
		_pose = entity.Pose;
		Facing = entity.Facing;
		// The counter passed in sets the phase, so neighbours can be out of step. A value above 30
		// wraps to 0 on the first tick.
		_counter = counter;

		// The two patterns with no stand-still frame: walks along both engine paths and
		// never animates, whatever its counter says.
		if (_pose is NeutralEntityPose.LyingLeft or NeutralEntityPose.WhirlsInWater)
			_counter = -1;
	}

	public int Facing { get; private set; }

	/// <summary>Lies along a hedge rather than standing: drawn stretched over two cells.</summary>
	public bool Lying => _pose == NeutralEntityPose.LyingLeft;

	/// <summary>
	/// Waist-deep in water: hidden behind the platform but for the head, and turning on
	/// the spot the whole time.
	/// </summary>
	public bool Immersed => _pose == NeutralEntityPose.WhirlsInWater;

	/// <summary>
	/// Which of the two frames shows: the first while the counter is under 15, the second
	/// after.
	/// </summary>
	public int Frame => _counter < 15 ? 0 : 1;

	public void Tick()
	{
		if (Immersed)
		{
			// A fresh whirl restarts on the cell with its first facing.
			if (_whirlStep < 0 || _whirlTimer >= WhirlWait)
			{
				// After the timer resets, it is incremented on the same tick, so turns come every
				// 10 ticks: on tick 1, then 11, then 21.
				_whirlStep = (_whirlStep + 1) % WhirlFacings.Length;
				Facing = WhirlFacings[_whirlStep];
				_whirlTimer = 0;
			}
			_whirlTimer++;
		}

		if (_counter == -1)
			return;

		_counter += Immersed ? 3 : 1;
		// The counter stays between 0 and 30. Frame 0 shows for 0-14 and frame 1 for 15-30.
		if (_counter > AnimationMax)
			_counter = 0;
	}
}
