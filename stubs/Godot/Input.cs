// A plain stand-in of the Godot engine's C# API, for running the host without the engine; it is not
// the engine itself. This file: input (Input, InputMap, the input events and the key, joypad and
// mouse enums). The runner fills the InputMap (as project.godot's [input] section does in the
// engine); events come in through Input.ParseInputEvent, and SceneTree.RunFrame flushes them.
namespace Godot;

/// <summary>Keyboard keys (those the host names, with the engine's values).</summary>
public enum Key : long
{
    /// <summary>No key.</summary>
    None = 0,
    /// <summary>Enter.</summary>
    Enter = 4194309,
    /// <summary>Left arrow.</summary>
    Left = 4194319,
    /// <summary>Up arrow.</summary>
    Up = 4194320,
    /// <summary>Right arrow.</summary>
    Right = 4194321,
    /// <summary>Down arrow.</summary>
    Down = 4194322,
    /// <summary>C.</summary>
    C = 67,
    /// <summary>X.</summary>
    X = 88,
    /// <summary>Z.</summary>
    Z = 90,
}

/// <summary>Joypad buttons, in SDL's order (those the host names; any index casts).</summary>
public enum JoyButton : long
{
    /// <summary>Bottom face button.</summary>
    A = 0,
    /// <summary>Right face button.</summary>
    B = 1,
    /// <summary>Left face button.</summary>
    X = 2,
    /// <summary>Start.</summary>
    Start = 6,
    /// <summary>D-pad up.</summary>
    DpadUp = 11,
    /// <summary>D-pad down.</summary>
    DpadDown = 12,
    /// <summary>D-pad left.</summary>
    DpadLeft = 13,
    /// <summary>D-pad right.</summary>
    DpadRight = 14,
}

/// <summary>Joypad axes, in SDL's order (those the host names).</summary>
public enum JoyAxis : long
{
    /// <summary>Left stick, horizontal.</summary>
    LeftX = 0,
    /// <summary>Left stick, vertical (down is positive).</summary>
    LeftY = 1,
    /// <summary>Left trigger.</summary>
    TriggerLeft = 4,
    /// <summary>Right trigger.</summary>
    TriggerRight = 5,
}

/// <summary>Mouse buttons (those the host names).</summary>
public enum MouseButton : long
{
    /// <summary>The left button.</summary>
    Left = 1,
}

/// <summary>An input event: a key, a joypad button or axis, a touch, a mouse button, or an action.</summary>
public class InputEvent : Resource
{
    /// <summary>In an <see cref="InputMap"/> event: matches every device.</summary>
    public const int DeviceIdAll = -1;

    /// <summary>The device the event came from; -1 in an input map event matches any device.</summary>
    public int Device { get; set; }

    /// <summary>True when the event presses <paramref name="action"/> (by the input map; an
    /// <see cref="InputEventAction"/> by its name); an echo counts only with <paramref name="allowEcho"/>.</summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false) =>
        InputMap.ActionStatus(this, action, true, out bool pressed, out _) && pressed && (allowEcho || !IsEcho());

    /// <summary>True when the event releases <paramref name="action"/>.</summary>
    public bool IsActionReleased(StringName action) =>
        InputMap.ActionStatus(this, action, true, out bool pressed, out _) && !pressed;

    /// <summary>True for a key's auto-repeat.</summary>
    internal virtual bool IsEcho() => false;

    /// <summary>Whether an incoming event matches this input map event, and whether it presses it.</summary>
    internal virtual bool Matches(InputEvent incoming, float deadzone, out bool pressed)
    {
        pressed = false;
        return false;
    }
}

/// <summary>A key press or release.</summary>
public class InputEventKey : InputEvent
{
    /// <summary>Pressed (true) or released.</summary>
    public bool Pressed { get; set; }

    /// <summary>The key by the keyboard layout.</summary>
    public Key Keycode { get; set; }

    /// <summary>The key by its place on a US keyboard.</summary>
    public Key PhysicalKeycode { get; set; }

    /// <summary>True for an auto-repeat of a held key.</summary>
    public bool Echo { get; set; }

    /// <inheritdoc/>
    internal override bool IsEcho() => Echo;

    /// <summary>By <see cref="Keycode"/> when the map event has one, else by <see cref="PhysicalKeycode"/>.</summary>
    internal override bool Matches(InputEvent incoming, float deadzone, out bool pressed)
    {
        pressed = incoming is InputEventKey key && key.Pressed;
        if (incoming is not InputEventKey k) return false;
        if (Keycode != Key.None) return Keycode == k.Keycode;
        return PhysicalKeycode != Key.None && PhysicalKeycode == k.PhysicalKeycode;
    }
}

/// <summary>A joypad button press or release.</summary>
public class InputEventJoypadButton : InputEvent
{
    /// <summary>The button.</summary>
    public JoyButton ButtonIndex { get; set; }

    /// <summary>Pressed (true) or released.</summary>
    public bool Pressed { get; set; }

    /// <inheritdoc/>
    internal override bool Matches(InputEvent incoming, float deadzone, out bool pressed)
    {
        pressed = incoming is InputEventJoypadButton button && button.Pressed;
        return incoming is InputEventJoypadButton b && b.ButtonIndex == ButtonIndex;
    }
}

/// <summary>A joypad axis moving.</summary>
public class InputEventJoypadMotion : InputEvent
{
    /// <summary>The axis.</summary>
    public JoyAxis Axis { get; set; }

    /// <summary>The position, -1 to 1.</summary>
    public float AxisValue { get; set; }

    /// <summary>Any motion of the same axis matches; it presses when it goes this event's way at least the deadzone.</summary>
    internal override bool Matches(InputEvent incoming, float deadzone, out bool pressed)
    {
        pressed = false;
        if (incoming is not InputEventJoypadMotion motion || motion.Axis != Axis) return false;
        bool sameDirection = (AxisValue < 0) == (motion.AxisValue < 0) || motion.AxisValue == 0;
        pressed = sameDirection && Math.Abs(motion.AxisValue) >= deadzone;
        return true;
    }
}

/// <summary>A finger touching or leaving the screen.</summary>
public class InputEventScreenTouch : InputEvent
{
    /// <summary>Which finger.</summary>
    public int Index { get; set; }

    /// <summary>Where, in window pixels.</summary>
    public Vector2 Position { get; set; }

    /// <summary>Touching (true) or lifted.</summary>
    public bool Pressed { get; set; }
}

/// <summary>A finger moving on the screen.</summary>
public class InputEventScreenDrag : InputEvent
{
    /// <summary>Which finger.</summary>
    public int Index { get; set; }

    /// <summary>Where, in window pixels.</summary>
    public Vector2 Position { get; set; }
}

/// <summary>A mouse button press or release.</summary>
public class InputEventMouseButton : InputEvent
{
    /// <summary>The button.</summary>
    public MouseButton ButtonIndex { get; set; }

    /// <summary>Pressed (true) or released.</summary>
    public bool Pressed { get; set; }

    /// <inheritdoc/>
    internal override bool Matches(InputEvent incoming, float deadzone, out bool pressed)
    {
        pressed = incoming is InputEventMouseButton button && button.Pressed;
        return incoming is InputEventMouseButton b && b.ButtonIndex == ButtonIndex;
    }
}

/// <summary>An action pressed or released by name.</summary>
public class InputEventAction : InputEvent
{
    /// <summary>The action's name.</summary>
    public StringName Action { get; set; } = new();

    /// <summary>Pressed (true) or released.</summary>
    public bool Pressed { get; set; }
}

/// <summary>
/// The actions and the events that drive them. The runner's hook for the project's [input] section:
/// <see cref="AddAction"/> and <see cref="ActionAddEvent"/> (map events use Device -1 to match any device).
/// </summary>
public static class InputMap
{
    private sealed record Action(float Deadzone, List<InputEvent> Events);

    private static readonly Dictionary<StringName, Action> Actions = new();

    /// <summary>The actions, in the order they were added.</summary>
    internal static IEnumerable<StringName> ActionNames => Actions.Keys;

    /// <summary>True when the action exists.</summary>
    public static bool HasAction(StringName action) => Actions.ContainsKey(action);

    /// <summary>Adds an action with no events; a joypad axis presses it from <paramref name="deadzone"/> on.</summary>
    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        if (Actions.ContainsKey(action))
        {
            GD.PushError($"InputMap already has action \"{action}\".");
            return;
        }
        Actions[action] = new Action(deadzone, new List<InputEvent>());
    }

    /// <summary>Adds an event that drives the action.</summary>
    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        if (!Actions.TryGetValue(action, out Action? entry))
        {
            GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
            return;
        }
        entry.Events.Add(@event);
    }

    /// <summary>
    /// Whether the event belongs to the action, whether it presses it, and which of the action's
    /// events it matched (an <see cref="InputEventAction"/> counts as one slot past them).
    /// </summary>
    internal static bool ActionStatus(InputEvent @event, StringName action, bool complain, out bool pressed, out int index)
    {
        pressed = false;
        index = -1;
        if (!Actions.TryGetValue(action, out Action? entry))
        {
            if (complain) GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
            return false;
        }
        if (@event is InputEventAction named)
        {
            pressed = named.Pressed;
            index = entry.Events.Count;
            return named.Action == action;
        }
        for (int i = 0; i < entry.Events.Count; i++)
        {
            InputEvent mapped = entry.Events[i];
            if ((mapped.Device == InputEvent.DeviceIdAll || mapped.Device == @event.Device) && mapped.Matches(@event, entry.Deadzone, out pressed))
            {
                index = i;
                return true;
            }
        }
        pressed = false;
        return false;
    }
}

/// <summary>
/// The input singleton: action state and the events waiting to be dispatched. An action is pressed
/// while <see cref="ActionPress"/> holds it or any (device, event) that parsed into it holds it.
/// Events parsed are buffered, as in the engine, and flushed at the start of the next frame.
/// </summary>
public static class Input
{
    private sealed class ActionState
    {
        public bool ApiPressed;
        public readonly Dictionary<(int Device, int Index), bool> Sources = new();

        public bool Pressed => ApiPressed || Sources.Values.Any(held => held);
    }

    private static readonly Dictionary<StringName, ActionState> States = new();
    private static readonly Queue<InputEvent> Buffered = new();

    /// <summary>The handler of <see cref="JoyConnectionChanged"/>.</summary>
    public delegate void JoyConnectionChangedEventHandler(long device, bool connected);

#pragma warning disable CS0067 // the stand-in has no joypads, so none connects
    /// <summary>Raised when a joypad connects or disconnects.</summary>
    public static event JoyConnectionChangedEventHandler? JoyConnectionChanged;
#pragma warning restore CS0067

    /// <summary>True while the action is held.</summary>
    public static bool IsActionPressed(StringName action)
    {
        if (!InputMap.HasAction(action))
        {
            GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
            return false;
        }
        return States.TryGetValue(action, out ActionState? state) && state.Pressed;
    }

    /// <summary>Holds the action until <see cref="ActionRelease"/> or a release event of it.</summary>
    public static void ActionPress(StringName action)
    {
        if (!InputMap.HasAction(action))
        {
            GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
            return;
        }
        State(action).ApiPressed = true;
    }

    /// <summary>Releases the action from every source.</summary>
    public static void ActionRelease(StringName action)
    {
        if (!InputMap.HasAction(action))
        {
            GD.PushError($"The InputMap action \"{action}\" doesn't exist.");
            return;
        }
        ActionState state = State(action);
        state.ApiPressed = false;
        state.Sources.Clear();
    }

    /// <summary>Feeds an event in as if a device sent it; it takes effect at the next flush
    /// (<see cref="FlushBufferedEvents"/>, at the start of each frame).</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        lock (Buffered) Buffered.Enqueue(@event);
    }

    /// <summary>Applies the buffered events in order: each updates the action state, then is dispatched
    /// to the current tree's root (_Input, then _UnhandledInput). Events parsed meanwhile follow in the
    /// same flush.</summary>
    public static void FlushBufferedEvents()
    {
        while (true)
        {
            InputEvent @event;
            lock (Buffered)
            {
                if (Buffered.Count == 0) return;
                @event = Buffered.Dequeue();
            }
            foreach (StringName action in InputMap.ActionNames.ToArray())
            {
                if (!InputMap.ActionStatus(@event, action, false, out bool pressed, out int index)) continue;
                ActionState state = State(action);
                state.Sources[(@event.Device, index)] = pressed;
                if (!pressed) state.ApiPressed = false;
            }
            SceneTree.Current?.Root.PushInput(@event);
        }
    }

    /// <summary>The connected joypads' device indices (none in the stand-in).</summary>
    public static int[] GetConnectedJoypads() => System.Array.Empty<int>();

    /// <summary>A joypad's name ("" for none).</summary>
    public static string GetJoyName(int device) => "";

    /// <summary>A joypad's SDL GUID ("" for none).</summary>
    public static string GetJoyGuid(int device) => "";

    private static ActionState State(StringName action)
    {
        if (!States.TryGetValue(action, out ActionState? state)) States[action] = state = new ActionState();
        return state;
    }
}
