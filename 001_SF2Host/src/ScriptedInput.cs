using System.Collections.Generic;
using Godot;

namespace SF2.Host;

/// <summary>
/// Keeps a scripted run's presses as the only input the game sees.
/// </summary>
public static class ScriptedInput
{
    /// <summary>
    /// Only these actions are tracked by Track and enforced by Guard. Any other action is left
    /// alone.
    /// </summary>
    private static readonly string[] Actions =
    {
        "sf2_up", "sf2_down", "sf2_left", "sf2_right",
        "sf2_a", "sf2_b", "sf2_c", "sf2_start",
    };

    /// <summary>The mark set onto every event the script itself asks for.</summary>
    private const string Mark = "sf2_scripted";

    /// <summary>Which sources the script's own events last held an action on — one set per action.</summary>
    private static readonly Dictionary<string, HashSet<string>> Held = [];

    /// <summary>
    /// While false, Drop passes everything, Guard does nothing and Inject does not track holds.
    /// </summary>
    public static bool Enabled { get; set; }

    /// <summary>Device events dropped by the switch, printed so a run records it.</summary>
    public static long Dropped { get; private set; }

    /// <summary>What kinds of device those events came from, in sorted order, so a run can be told apart by its source.</summary>
    public static string DroppedFrom => Sources.Count == 0 ? "none" : string.Join(", ", Sources);

    /// <summary>Every kind of device an event has been dropped from.</summary>
    private static readonly SortedSet<string> Sources = [];

    /// <summary>
    /// Puts an event of the script's own into the game, marked so that <see cref="Drop"/> lets it through.
    /// </summary>
    public static void Inject(InputEvent @event)
    {
        // The mark must be set before parsing, because the event goes back through _Input and
        // reaches Drop.
        @event.SetMeta(Mark, true);

        // Holds injected while disabled are not recorded. If the switch is turned on later, Guard
        // releases them.
        if (Enabled) Track(@event);

        Input.ParseInputEvent(@event);
    }

    /// <summary>
    /// Lets the event pass, or cuts it: a scripted run takes only its own presses,
    /// so everything the device layer would have delivered is dropped where it
    /// arrives — the keyboard, a mouse button, a pad, the touchscreen.
    /// Events carrying the mark are let through.
    /// </summary>
    public static bool Drop(InputEvent @event)
    {
        if (!Enabled || @event.HasMeta(Mark)) return false;

        // Mouse motion and other event kinds are never dropped or counted.
        if (!(@event is InputEventKey || @event is InputEventJoypadButton
            || @event is InputEventJoypadMotion || @event is InputEventScreenTouch || @event is InputEventMouseButton))
        {
            return false;
        }

        Dropped++;

        string source = DeviceName(@event);

        // Add is true only for a new kind, so each source is printed once and later drops are only
        // counted.
        if (Sources.Add(source)) GD.Print($"SF2 input: dropped a {source} event (a scripted run takes only its own presses).");

        return true;
    }

    /// <summary>
    /// Keeps each action pressed exactly while an event of the script's own holds it, and releases it otherwise.
    /// </summary>
    public static void Guard()
    {
        if (!Enabled) return;

        foreach (string name in Actions)
        {
            // An action stays pressed while at least one source holds it. Any press that did not
            // come from the script is released.
            if (Held.TryGetValue(name, out var who) && who.Count > 0)
            {
                if (!Input.IsActionPressed(name)) Input.ActionPress(name);
            }

            else if (Input.IsActionPressed(name)) Input.ActionRelease(name);
        }
    }

    /// <summary>The line the host prints when the switch turns scripted input on.</summary>
    public static string Describe() => "scripted input: only the run's own presses (the keyboard, a pad and a touchscreen are ignored)";

    /// <summary>The one line a run prints about what the switch dropped.</summary>
    public static string Report() => $"{Dropped} device events dropped from {DroppedFrom}";

    /// <summary>
    /// Remembers which sources an event of the script's own holds each action on, and takes the
    /// source off when the same source releases it.
    /// </summary>
    private static void Track(InputEvent @event)
    {
        if (!(@event is InputEventKey || @event is InputEventJoypadButton || @event is InputEventJoypadMotion || @event is InputEventAction)) return;

        // A release clears only the hold made by the same source. If a key and pad 0 both press
        // sf2_a, releasing the key leaves sf2_a held.
        string who = Source(@event);

        foreach (string name in Actions)
        {
            if (@event.IsActionPressed(name))
            {
                if (!Held.TryGetValue(name, out var by)) Held[name] = by = [];

                by.Add(who);
            }

            else if (@event.IsActionReleased(name) && Held.TryGetValue(name, out var holders))
            {
                holders.Remove(who);

                // An emptied set is removed so the action reads as unheld.
                if (holders.Count == 0) Held.Remove(name);
            }
        }
    }

    /// <summary>Which device a hold belongs to, so two pads cannot release each other's hold.</summary>
    private static string Source(InputEvent @event) => @event switch
    {
        InputEventKey key => $"key {key.Device}:{key.PhysicalKeycode}:{key.Keycode}",
        InputEventJoypadButton button => $"pad {button.Device} button {button.ButtonIndex}",
        InputEventJoypadMotion motion => $"pad {motion.Device} axis {motion.Axis}",
        InputEventAction action => $"action {action.Device}:{action.Action}",
        _ => "event"
    };

    /// <summary>Which device an event came from, in words.</summary>
    private static string DeviceName(InputEvent @event) => @event switch
    {
        InputEventKey => "keyboard",
        InputEventMouseButton => "mouse",
        InputEventScreenTouch => "touchscreen",
        InputEventJoypadButton or InputEventJoypadMotion => PadName(@event.Device),
        _ => "device"
    };

    /// <summary>A pad, as the operator knows it — by the name Input.GetJoyName reports.</summary>
    public static string PadName(int device)
    {
        string name = Input.GetJoyName(device);

        // A pad with no name at device 1 reads "pad 1 (no name)".
        return string.IsNullOrEmpty(name) ? $"pad {device} (no name)" : $"{name} ({device})";
    }
}
