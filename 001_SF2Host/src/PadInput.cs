using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core.Data.Graphics;
using SF2.Host.Battle;

namespace SF2.Host;

/// <summary>How the pad, and the keyboard through its actions, reach the game. One <see cref="Pad"/>
/// per process, polled once per frame.</summary>
public static partial class PadInput
{
    /// <summary>Off by default: when on, every change of the held buttons is printed.</summary>
    public static bool DebugLog { get; set; }

    public static PadButtons Held => Pad.Held;
    public static PadButtons Current => Pad.Current;

    public static Pad Pad { get; } = new();

    /// <summary>Key presses latched between frames, so a press shorter than a frame still counts.</summary>
    private static PadButtons _latched;
    /// <summary>Set through <see cref="WindowHidingOff"/> to keep windows shown while Start is held;
    /// cleared at every poll and on reset.</summary>
    private static bool _hidingOff;
    /// <summary>Buttons held by scripts, keyed by who holds them. <see cref="ScriptHold"/> is the
    /// owner when none is given.</summary>
    private static readonly Dictionary<object, PadButtons> Holds = new();
    /// <summary>
    /// A bare object compared by reference, so no caller's own key can collide with it.
    /// </summary>
    public static readonly object ScriptHold = new();
    /// <summary>True when something other than the pad or keyboard drives the game.</summary>
    private static bool _scripted;

    /// <summary>
    /// Reports only Inject or Hold calls since the last Poll, ScreenChanged or Reset, which all
    /// clear it; a standing hold alone does not keep it true.
    /// </summary>
    public static bool Scripted => _scripted;

    /// <summary>Start held on the pad.</summary>
    public static bool StartHeld => Pad.StartHeld;

    public static bool AnyHeld => Pad.AnyHeld;
    public static bool AnyCurrent => Pad.AnyCurrent;
    public static bool CurrentWait => Pad.CurrentWait;

    /// <summary>Directions held on the pad.</summary>
    public static PadDirections Directions => Pad.HeldDirections;

    /// <summary>Directions current on the pad.</summary>
    public static PadDirections CurrentDirections => Pad.CurrentDirections;

    /// <summary>The battle command the pad gives this frame, if any.</summary>
    public static Command? Command => Pad.Command;

    /// <summary>The battle commands the pad gives this frame.</summary>
    public static IEnumerable<Command> Commands => Pad.Commands;

    /// <summary>
    /// Start held hides windows unless WindowHidingOff was set since the last poll.
    /// </summary>
    public static bool HideWindows => Pad.StartHeld && !_hidingOff;

    /// <summary>Keeps windows shown while Start is held, until the next poll.</summary>
    public static bool WindowHidingOff { get => _hidingOff; set => _hidingOff = value; }

    /// <summary>Once a frame: latched keys, script holds and held actions go to the pad.</summary>
    public static void Poll()
    {
        // Cleared first, so WindowHidingOff must be set again every frame to keep windows shown.
        _hidingOff = false;
        _scripted = false;
        // Latched keys are taken and cleared, so a press shorter than a frame counts for exactly
        // one poll; a longer press is then seen through IsActionPressed.
        var now = _latched;
        _latched = PadButtons.None;
        // Holds are OR-ed in on every poll until released, not only on the frame Hold was called.
        foreach (var hold in Holds.Values)
            now |= hold;
        foreach (var (action, bit) in Actions)
            if (Input.IsActionPressed(action)) now |= bit;
        Pad.Poll(now);
        if (DebugLog && Pad.Held != _logged)
        {
            _logged = Pad.Held;
            GD.Print($"SF2 pad: held {(_logged == PadButtons.None ? "nothing" : _logged.ToString())}.");
        }
    }
    private static PadButtons _logged;

    /// <summary>From the game window's input receiver: latches the key presses of the pad's actions,
    /// unless the event is a scripted one to drop.</summary>
    public static void Latch(InputEvent @event)
    {
        if (ScriptedInput.Drop(@event)) return;
        foreach (var (action, bit) in Actions)
            if (@event.IsActionPressed(action)) _latched |= bit;
    }

    /// <summary>One frame's press of a battle command's button.</summary>
    public static void Inject(Command command) => Inject(Pad.ButtonOf(command));

    public static void Inject(PadButtons buttons)
    {
        _scripted = true;
        Pad.Inject(buttons);
    }

    public static void InjectStart() => Inject(PadButtons.Start);

    /// <summary>Holds buttons for an owner until <see cref="ReleaseHold"/>.</summary>
    public static void Hold(PadButtons buttons, object? owner = null)
    {
        _scripted = true;
        // Replaces the owner's earlier buttons rather than adding to them.
        Holds[owner ?? ScriptHold] = buttons;
        Pad.Inject(buttons);
    }

    /// <summary>Releases the hold of one owner, the script's when none is given.</summary>
    public static void ReleaseHold(object? owner = null)
        => Holds.Remove(owner ?? ScriptHold);

    /// <summary>A new screen: drops every hold but the script's own and the latched keys, and turns
    /// direction filtering back on.</summary>
    public static void ScreenChanged()
    {
        _scripted = false;
        // Keys are copied first, because removing from the dictionary while enumerating it would
        // throw.
        foreach (var owner in Holds.Keys.ToArray())
            if (owner != ScriptHold) Holds.Remove(owner);
        _latched = PadButtons.None;
        Pad.FilterDirections = true;
    }

    /// <summary>Restart: nothing held, nothing latched.</summary>
    public static void Reset()
    {
        _scripted = false;
        Holds.Clear();
        _latched = PadButtons.None;
        _hidingOff = false;
        Pad.FilterDirections = true;
        Pad.Reset();
    }

    /// <summary>Node that hands the input events it sees to <see cref="Latch"/>.</summary>
    public sealed partial class PadLatch : Node
    {
        /// <summary>
        /// Godot calls this only while the node is in the scene tree, so nothing latches without
        /// one.
        /// </summary>
        public override void _Input(InputEvent @event) => PadInput.Latch(@event);
    }

    // The input actions the pad's buttons are read from, keyboard included.
    private static readonly (string Action, PadButtons Bit)[] Actions =
    {
        ("sf2_up", PadButtons.Up), ("sf2_down", PadButtons.Down),
        ("sf2_left", PadButtons.Left), ("sf2_right", PadButtons.Right),
        ("sf2_b", PadButtons.B), ("sf2_c", PadButtons.C), ("sf2_a", PadButtons.A),
        ("sf2_start", PadButtons.Start),
    };
}
