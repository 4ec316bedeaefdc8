using System;
using System.Collections.Generic;
using SF2.Core.Data.Graphics;
using SF2.Host.Battle;

namespace SF2.Host;

/// <summary>
/// Turns each poll's raw buttons into a held state and a current state. Current is the held state
/// on a change and on repeats, and none otherwise.
/// </summary>
public sealed class Pad
{
	/// <summary>
	/// Polls an unchanged hold waits before it starts repeating.
	/// </summary>
	public const int RepeatDelay = 24;

	/// <summary>Polls between repeats once the delay has run out.</summary>
	public const int RepeatPeriod = 6;

	/// <summary>
	/// The direction buttons.
	/// </summary>
	public const PadButtons Directions = PadButtons.Up | PadButtons.Down | PadButtons.Left | PadButtons.Right;

	/// <summary>
	/// The buttons a wait accepts: the directions, B, C and A.
	/// </summary>
	public const PadButtons WaitMask = PadButtons.Up | PadButtons.Down | PadButtons.Left | PadButtons.Right
		| PadButtons.B | PadButtons.C | PadButtons.A;

	private readonly DirectionFilter _filter = new();
	private PadButtons _last;
	private int _delayer;

	/// <summary>Whether opposing directions are filtered before the core sees them.</summary>
	public Boolean FilterDirections { get; set; } = true;

	/// <summary>
	/// The filtered held state after the last poll.
	/// </summary>
	public PadButtons Held { get; private set; }

	/// <summary>
	/// The state after the last poll: the held state, or none while an
	/// unchanged hold waits for its repeat.
	/// </summary>
	public PadButtons Current { get; private set; }

	/// <summary>
	/// Polls the current hold has lasted, counting towards RepeatDelay.
	/// </summary>
	public int Delayer => _delayer;

	/// <summary>
	/// The raw, held and current state of the last poll.
	/// </summary>
	public (PadButtons Raw, PadButtons Held, PadButtons Current) LastPoll { get; private set; }

	/// <summary>
	/// True if Start is held (using the masked and filtered input).
	/// </summary>
	public bool StartHeld => (Held & PadButtons.Start) != 0;

	/// <summary>
	/// True if any (masked, filtered) input is held.
	/// </summary>
	public bool AnyHeld => (byte)Held != 0;

	/// <summary>
	/// True if any (masked, filtered) input is current.
	/// </summary>
	public bool AnyCurrent => (byte)Current != 0;

	/// <summary>
	/// True if any direction, B, C or A is current (using the masked and
	/// filtered input).
	/// </summary>
	public bool CurrentWait =>
		(Current & (PadButtons.Up | PadButtons.Down | PadButtons.Left | PadButtons.Right | PadButtons.B
			| PadButtons.C | PadButtons.A)) != 0;

	/// <summary>
	/// The held (masked and filtered) directions as a gameplay direction set.
	/// </summary>
	public PadDirections HeldDirections => ToDirections(Held);

	/// <summary>
	/// The current (masked and filtered) directions as a gameplay direction set.
	/// </summary>
	public PadDirections CurrentDirections => ToDirections(Current);

	/// <summary>
	/// The current command, in Left/Right/Up/Down/B/C/A priority.
	/// </summary>
	public Command? Command =>
		(Current & PadButtons.Left) != 0 ? Battle.Command.Left
		: (Current & PadButtons.Right) != 0 ? Battle.Command.Right
		: (Current & PadButtons.Up) != 0 ? Battle.Command.Up
		: (Current & PadButtons.Down) != 0 ? Battle.Command.Down
		: (Current & PadButtons.B) != 0 ? Battle.Command.Cancel
		: (Current & PadButtons.C) != 0 ? Battle.Command.Confirm
		: (Current & PadButtons.A) != 0 ? Battle.Command.Info
		: null;

	/// <summary>
	/// The current commands in the command priority order.
	/// </summary>
	public IEnumerable<Command> Commands
	{
		// Yields in the same order as Command, so the first item, if any, equals Command.
		get
		{
			if ((Current & PadButtons.Left) != 0)
				yield return Battle.Command.Left;
			if ((Current & PadButtons.Right) != 0)
				yield return Battle.Command.Right;
			if ((Current & PadButtons.Up) != 0)
				yield return Battle.Command.Up;
			if ((Current & PadButtons.Down) != 0)
				yield return Battle.Command.Down;
			if ((Current & PadButtons.B) != 0)
				yield return Battle.Command.Cancel;
			if ((Current & PadButtons.C) != 0)
				yield return Battle.Command.Confirm;
			if ((Current & PadButtons.A) != 0)
				yield return Battle.Command.Info;
		}
	}

	/// <summary>
	/// Polls the pad, filtering the input. An unchanged hold is current
	/// again once the delay reaches RepeatDelay, then every RepeatPeriod polls.
	/// </summary>
	public void Poll(PadButtons raw)
	{
		// The comparison below uses the filtered state, so a raw change the filter removes counts
		// as an unchanged hold.
		Held = Filter(raw);
		Current = Held;
		if (Held == _last)
		{
			// After a restart, the change poll is current with the delay at 0 and the next 23
			// polls read none. The 24th repeats and drops the delay to 18, so later repeats come
			// every 6 polls.
			_delayer++;
			if (_delayer >= RepeatDelay)
			{
				_delayer -= RepeatPeriod;
			}
			else
				Current = PadButtons.None;
		}
		else
		{
			// Moving from Up to Up and Left keeps the count running, so a direction changing
			// course keeps its repeat pace. Releasing every direction, or pressing the first one,
			// restarts it.
			var directed = (_last & Directions) != 0;
			_last = Held;
			// Restart the delay unless a direction stays held through the change
			if ((Held & Directions) == 0 || !directed)
				_delayer = 0;
		}
		// Inject leaves this as the last Poll set it.
		LastPoll = (raw, Held, Current);
	}

	/// <summary>
	/// Filters opposing directions; while the filter is masked only the
	/// directions pass.
	/// </summary>
	private PadButtons Filter(PadButtons raw)
	{
		// With filtering off, every raw bit passes, not only the buttons listed below.
		if (!FilterDirections)
		{
			return raw;
		}

		// Masked is read after Reduce, so it is the state this poll's Reduce leaves.
		var directions = ToButtons(_filter.Reduce(ToDirections(raw)));
		var masked = _filter.Masked;
		// Only B, C, A and Start join the directions; any other raw bit is dropped.
		return !masked
			? directions | (raw & (PadButtons.B | PadButtons.C | PadButtons.A | PadButtons.Start))
			: directions;
	}

	/// <summary>
	/// Releases all buttons and clears the directional filter.
	/// </summary>
	public void Reset()
	{
		// With _last cleared, the next non-empty poll counts as a change and is current at once.
		_delayer = 0;
		Current = Held = _last = PadButtons.None;
		_filter.Reset();
	}

	/// <summary>
	/// Adds buttons to the filtered held state. Buttons already held are
	/// left as they are; a fresh press restarts the delay.
	/// </summary>
	public void Inject(PadButtons buttons)
	{
		// An empty set, or one already fully held, changes nothing, not even the delay.
		if ((Held & buttons) == buttons)
		{
			return;
		}

		// The combined state goes through the same Filter as a poll, so opposing directions are
		// handled alike.
		var raw = Held | buttons;
		var directed = (_last & Directions) != 0;
		Held = Filter(raw);
		Current = Held;
		// The injected state becomes _last, so a later poll whose raw input lacks those buttons
		// counts as a change.
		_last = Held;
		// Restart the delay unless a direction stays held through the press
		if ((Held & Directions) == 0 || !directed)
			_delayer = 0;
	}

	/// <summary>
	/// The button for a command.
	/// </summary>
	public static PadButtons ButtonOf(Command command) => command switch
	{
		Battle.Command.Up => PadButtons.Up,
		Battle.Command.Down => PadButtons.Down,
		Battle.Command.Left => PadButtons.Left,
		Battle.Command.Right => PadButtons.Right,
		Battle.Command.Confirm => PadButtons.C,
		Battle.Command.Cancel => PadButtons.B,
		_ => PadButtons.A,
	};

	/// <summary>
	/// The directions held in a button set.
	/// </summary>
	public static PadDirections ToDirections(PadButtons buttons) =>
		(buttons.HasFlag(PadButtons.Up) ? PadDirections.Up : 0)
		| (buttons.HasFlag(PadButtons.Down) ? PadDirections.Down : 0)
		| (buttons.HasFlag(PadButtons.Left) ? PadDirections.Left : 0)
		| (buttons.HasFlag(PadButtons.Right) ? PadDirections.Right : 0);

	/// <summary>
	/// The direction buttons for a direction set.
	/// </summary>
	public static PadButtons ToButtons(PadDirections directions) =>
		(directions.HasFlag(PadDirections.Up) ? PadButtons.Up : 0)
		| (directions.HasFlag(PadDirections.Down) ? PadButtons.Down : 0)
		| (directions.HasFlag(PadDirections.Left) ? PadButtons.Left : 0)
		| (directions.HasFlag(PadDirections.Right) ? PadButtons.Right : 0);
}
