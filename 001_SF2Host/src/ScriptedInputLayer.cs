using System.Collections.Generic;
using Godot;

namespace SF2.Host;

/// <summary>
/// The node that drops device input during scripted runs and marks it handled.
/// </summary>
public sealed partial class DeviceInputDrop : Node
{
    public override void _Input(InputEvent @event)
    {
        if (ScriptedInput.Drop(@event))
        {
            // Handled here, the event never reaches _Input on nodes after this one, nor the GUI or
            // unhandled input.
            GetViewport().SetInputAsHandled();
        }
    }
}

/// <summary>
/// Remembers which way a stick was taken, so the stick's leftovers are not another press.
/// </summary>
public sealed class StickLatch
{
    private static readonly string[] Directions = ["sf2_up", "sf2_down", "sf2_left", "sf2_right"];

    private readonly HashSet<string> _held = [];

    public bool Accept(InputEvent @event, string? action)
    {
        if (@event is not InputEventJoypadMotion)
        {
            return true;   // a press is a press — never needs judging
        }

        // A direction leaves the latch only once its action is no longer pressed.
        foreach (string direction in Directions)
        {
            if (!Input.IsActionPressed(direction)) _held.Remove(direction);   // a full return to centre is a real press again
        }

        // Motion readings right at 0.6 and then 0.8 give one press, until sf2_right is released.
        return action is null || _held.Add(action);   // the first reading of a held direction only
    }
}
