using System;

namespace SF2.Host;

/// <summary>
/// How the pacer converts the display's refresh into game frames.
/// </summary>
public enum PacingMode
{
	/// <summary>Measure the display: vsync, every Nth tick, or accumulate.</summary>
	Auto,

	/// <summary>One game frame per display refresh, whatever its rate.</summary>
	Vsync,

	/// <summary>One game frame per frame period of real time.</summary>
	Accumulate,

	/// <summary>One game frame per physics tick; the game clock steps it, not the pacer.</summary>
	Physics,
}

/// <summary>
/// The sustained behaviour a refresh rate tunes the pacer to.
/// </summary>
public enum PacingBehaviour
{
	/// <summary>Rates near 60 Hz: every tick takes one game frame.</summary>
	Vsync,

	/// <summary>Rates near two to four times 60 Hz: one game frame, every Nth tick.</summary>
	Every,

	/// <summary>Other rates: real-time accumulation.</summary>
	Accumulate,
}

/// <summary>
/// Paces the game clock to sixty frames a second.
/// <para>
/// A refresh near 60 Hz runs one frame per tick; a refresh near an exact
/// multiple of 60 Hz runs one frame every Nth tick; any other rate, or no
/// reported rate, accumulates real time. The rate is measured while
/// running and the behaviour revisited.
/// </para>
/// </summary>
public sealed class Pacing
{
	/// <summary>The frame period the clock follows: 60 Hz.</summary>
	public const double FramePeriod = 1.0 / 60;

	/// <summary>
	/// The most frames one refresh runs on the accumulating path.
	/// </summary>
	public const int MaxFramesPerRefresh = 2;

	/// <summary>
	/// How far, as a fraction, a rate may sit from 60 Hz or an exact
	/// multiple of it to be paced by vsync or every Nth tick.
	/// </summary>
	public const double RateWindow = 0.0013;

	/// <summary>
	/// The wider window an established vsync or every-Nth behaviour keeps
	/// its rate within.
	/// </summary>
	public const double LeaveWindow = 0.0025;

	/// <summary>How many refresh deltas the rate is measured over.</summary>
	public const int Window = 31;

	/// <summary>The deltas needed before a rate is measured.</summary>
	public const int MinSamples = 8;

	/// <summary>
	/// How far the slow tenth of the deltas may exceed the fast tenth for the
	/// reading to count as steady.
	/// </summary>
	public const double SteadySpread = 1.25;

	/// <summary>
	/// Ring of the last Window positive refresh deltas. _sorted is scratch space for its sorted
	/// copy and is reused, so measuring allocates nothing.
	/// </summary>
	private readonly double[] _deltas = new double[Window];
	private readonly double[] _sorted = new double[Window];
	private readonly PacingMode _requested;
	private int _next;
	private int _count;
	private int _since;
	private int _every = 1;
	private PacingBehaviour _behaviour;
	private int _counter;
	/// <summary>
	/// Real time in seconds not yet spent on a game frame, used only on the accumulating path.
	/// </summary>
	private double _carry;
	private double _measured;

	/// <summary>
	/// A pacer for a requested mode. The automatic mode classifies the
	/// reported rate before the first frame.
	/// </summary>
	public Pacing(PacingMode mode, double reportedHz)
	{
		_requested = mode;
		_behaviour = mode switch
		{
			PacingMode.Vsync => PacingBehaviour.Vsync,
			PacingMode.Accumulate => PacingBehaviour.Accumulate,
			_ => Classify(reportedHz, out _every),
		};
	}

	/// <summary>The behaviour the clock settled on.</summary>
	public PacingBehaviour Behaviour => _behaviour;

	/// <summary>The divisor in force: one game frame per this many ticks.</summary>
	public int Every => _every;

	/// <summary>The sustained rate the clock has measured, or 0 before it has one.</summary>
	public double MeasuredHz => _measured;

	/// <summary>How often the behaviour has been revisited (for the diagnostics).</summary>
	public long Reclassifications { get; private set; }

	/// <summary>Game frames a long stretch dropped rather than ran back to back.</summary>
	public long Dropped { get; private set; }

	/// <summary>True when a fixed mode was requested.</summary>
	public bool Fixed => _requested is PacingMode.Vsync or PacingMode.Accumulate;

	/// <summary>Decides the sustained behaviour from a reported refresh rate.</summary>
	public static PacingBehaviour Classify(double refreshHz, out int every)
	{
		every = 1;
		// The test is negated so that NaN falls to accumulation along with zero and negative
		// rates.
		if (!(refreshHz > 0))
			return PacingBehaviour.Accumulate;
		// The window is relative: 60 × 0.0013 admits 59.922 to 60.078 Hz, so 59.94 Hz runs as
		// vsync.
		if (Within(refreshHz, 60, RateWindow))
			return PacingBehaviour.Vsync;
		var multiple = refreshHz / 60;
		var nearest = Math.Round(multiple);
		// 120 Hz runs every 2nd tick, and so does 119.88 Hz, because 1.998 is within 2 × 0.0013 of
		// 2. 144 Hz gives 2.4 and accumulates.
		if (nearest is >= 2 and <= 4 && Within(multiple, nearest, RateWindow))
		{
			every = (int)nearest;
			return PacingBehaviour.Every;
		}
		return PacingBehaviour.Accumulate;
	}

	private static bool Within(double value, double target, double window = RateWindow) =>
		Math.Abs(value - target) <= Math.Abs(target) * window;

	/// <summary>
	/// How many game frames this refresh should run: 0, 1 or 2.
	/// </summary>
	public int Advance(double delta)
	{
		if (!Fixed && delta > 0)
		{
			Observe(delta);
			// _since only counts once MinSamples deltas exist, so the first reclassification falls
			// on the 38th positive delta.
			if (_count >= MinSamples && ++_since >= Window)
				Reclassify();
		}
		// This runs after any reclassification above, so a new behaviour applies from this
		// refresh. With every 2, the counter fires on the 2nd, 4th and later ticks.
		return _behaviour switch
		{
			PacingBehaviour.Vsync => 1,
			PacingBehaviour.Every => ++_counter % _every == 0 ? 1 : 0,
			_ => Accumulating(delta),
		};
	}

	private int Accumulating(double delta)
	{
		_carry += delta;
		if (_carry < FramePeriod)
			return 0;
		// A carry of 0 plus a 0.040 s delta is 2.4 periods: two frames run and 0.0067 s is
		// carried.
		var frames = (int)(_carry / FramePeriod);
		// A 0.1 s stall is six periods: two run and four count as dropped. The carry is cleared,
		// so a stall never becomes a burst of catch-up frames.
		if (frames > MaxFramesPerRefresh)
		{
			Dropped += frames - MaxFramesPerRefresh;
			frames = MaxFramesPerRefresh;
			_carry = 0;
		}
		else
			_carry -= frames * FramePeriod;
		return frames;
	}

	private void Observe(double delta)
	{
		_deltas[_next] = delta;
		_next = (_next + 1) % Window;
		if (_count < Window)
			_count++;
		if (_count < MinSamples)
			return;
		// Writes start at slot 0, so until the ring fills, the first _count slots are exactly the
		// filled ones.
		Array.Copy(_deltas, _sorted, _count);
		Array.Sort(_sorted, 0, _count);
		// The median delta is not moved by a few late refreshes; a median of 1/144 s reads as 144
		// Hz.
		_measured = 1 / _sorted[_count / 2];
	}

	/// <summary>
	/// Relies on _sorted from the Observe call just before it in Advance. _count is always Window
	/// here, so low and high are indices 3 and 27.
	/// </summary>
	private void Reclassify()
	{
		_since = 0;
		Reclassifications++;
		// Steady means the 27th sorted delta is at most 1.25 times the 3rd; with a 16.6 ms low,
		// that allows up to 20.8 ms.
		var low = _sorted[_count / 10];
		var high = _sorted[_count * 9 / 10];
		// An unsteady reading falls back to accumulation
		var steady = low > 0 && high <= low * SteadySpread;
		var every = 1;
		var behaviour = steady ? Classify(_measured, out every) : PacingBehaviour.Accumulate;
		// Once entered, vsync and every-Nth hold their rate within LeaveWindow
		if (steady && behaviour == PacingBehaviour.Accumulate)
		{
			// Leaving takes a drift past 0.25%: vsync holds from 59.85 to 60.15 Hz where entering
			// needed 59.922 to 60.078, so a rate near the edge does not flip back and forth.
			if (_behaviour == PacingBehaviour.Vsync && Within(_measured, 60, LeaveWindow))
			{
				behaviour = PacingBehaviour.Vsync;
				every = 1;
			}
			else if (_behaviour == PacingBehaviour.Every
				&& Within(_measured / _every, 60, LeaveWindow))
			{
				behaviour = PacingBehaviour.Every;
				every = _every;
			}
		}
		// An unchanged behaviour keeps _counter and _carry, so its phase is undisturbed. A change
		// clears both, so every-Nth waits N ticks and no stale time spills over.
		if (behaviour == _behaviour && (behaviour != PacingBehaviour.Every || every == _every))
			return;
		_behaviour = behaviour;
		_every = every;
		_counter = 0;
		_carry = 0;
	}

	/// <summary>One line, for the diagnostics.</summary>
	public string Describe() => _behaviour switch
	{
		PacingBehaviour.Vsync => "vsync: one game frame per refresh",
		PacingBehaviour.Every =>
			$"every {_every} refreshes: one game frame each {_every} refreshes",
		_ => $"accumulate: 60 Hz on real time (measured {_measured:F2} Hz)",
	};
}
