using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using SF2.Host.Options;

namespace SF2.Host;

/// <summary>
/// Gamepad buttons and triggers as input actions.
///
/// <para>Each press is looked up in the device's layout binding and sent as engine actions; an action
/// stays held while any source on the same device still holds it.</para>
/// </summary>
public sealed partial class PadRouter : Node
{
        /// <summary>
        /// Strictly greater than, so a trigger resting at exactly half travel reads as released.
        /// </summary>
        const float TriggerPress = 0.5F;

    private readonly PadHolds _holds = new();
    /// <summary>
    /// Device indices that already got the M30 hint; never cleared, so each index prints it at most
    /// once per node.
    /// </summary>
    private readonly HashSet<int> _hinted = new();
    /// <summary>
    /// Keyed by layout as well, so changing the layout option picks a fresh binding without
    /// clearing the cache.
    /// </summary>
    private readonly Dictionary<(int Device, PadLayoutMode Layout), PadBinding> _bindings = new();
    /// <summary>
    /// Sources whose current press was already logged, so repeated events while held print one
    /// line.
    /// </summary>
    private readonly HashSet<(int Device, PadSource Source)> _logged = new();

    public static bool DebugLog { get; set; }

    /// <summary>Stands in for the driver: device index mapped to a name and a GUID.</summary>
    static readonly Dictionary<int, PadIdentity> Fake = new();

    /// <summary>
    /// Entries look like "1=Name|guid". The GUID follows the last '|', so a name may contain '|'. A
    /// repeated device index keeps its last entry. Empty input leaves no fakes. A bad entry throws
    /// after earlier entries were stored.
    /// </summary>
    public static void ParseFake(string spec)
    {
        Fake.Clear();
        if (string.IsNullOrEmpty(spec)) return;
        foreach (string part in spec.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int equals = part.IndexOf('=');
            int bar = part.LastIndexOf('|');
            if (equals < 1 || bar < equals || !int.TryParse(part[..equals], NumberStyles.None, CultureInfo.InvariantCulture, out int device))
                throw new ArgumentException("--fake-pad " + spec + ": it is DEVICE=NAME|GUID, entries separated by ';'.");
            Fake[device] = new PadIdentity(part[(equals + 1)..bar], part[(bar + 1)..]);
        }
    }

    /// <summary>Name and GUID for a device: the fake while scripts run, Godot otherwise.</summary>
    public static PadIdentity IdentityOf(int device) =>
        Fake.TryGetValue(device, out PadIdentity fake) ? fake
        : ScriptedInput.Enabled ? default
        : new(Godot.Input.GetJoyName(device), Godot.Input.GetJoyGuid(device));

    public override void _Ready()
    {
        // Subscribed before the debug check, because disconnects must release held actions even
        // with logging off.
        Godot.Input.JoyConnectionChanged += OnConnectionChanged;
        if (!DebugLog) return;
        if (!ScriptedInput.Enabled) foreach (int device in Godot.Input.GetConnectedJoypads()) Announce(device, true);
        // A fake pad stands in for the driver, so it announces the way an arrival does.
        foreach (int device in Fake.Keys.Order()) Announce(device, true);
    }

    public override void _ExitTree()
    {
        // The input singleton outlives this node, so the handler has to come off.
        Godot.Input.JoyConnectionChanged -= OnConnectionChanged;
    }

    private void OnConnectionChanged(long device, bool connected)
    {
        // A different pad can take over an index, so every cached binding is dropped.
        _bindings.Clear();
        // Without this, actions held on a pad that vanished would stay down.
        if (!connected) ReleaseDevice((int)device);
        // The driver reports every connection it ever sees, so the empty slots get a "disconnected" line too.
        // A scripted run does not want either, but keeps the line under a fake pad.
        if (DebugLog && (!ScriptedInput.Enabled || Fake.ContainsKey((int)device))) Announce((int)device, connected);
    }

    private void Announce(int device, bool connected)
    {
        if (!connected)
        {
            GD.Print($"SF2 pad: device {device} disconnected.");
            return;
        }
        PadIdentity identity = IdentityOf(device);
        (int vendor, int product)? usb = identity.Ids;
        PadBinding binding = BindingOf(device);
        GD.Print($"SF2 pad: device {device} connected: name \"{identity.Name}\", guid {identity.Guid}, " +
            $"{(usb is (int v, int p) ? $"vendor 0x{v:X4} product 0x{p:X4}" : "no usb ids in the guid")}, " +
            $"pad layout option {OptionsState.DefOf(OptionKey.PadLayout).Tokens[HostOptions.State.Get(OptionKey.PadLayout)]} -> {binding.Profile} ({binding.Why}).");
        // Add runs only for an M30, and only the first time for that index.
        if (KnownPads.IsM30(identity) && _hinted.Add(device))
            GD.Print($"SF2 pad: device {device}: {KnownPads.M30Hint}");
    }

    private PadBinding BindingOf(int device)
    {
        PadLayoutMode layout = HostOptions.State.PadLayout;
        if (!_bindings.TryGetValue((device, layout), out PadBinding binding)) _bindings[(device, layout)] = binding = PadLayouts.For(layout, IdentityOf(device));
        return binding;
    }

    public override void _Input(InputEvent @event)
    {
        // Only buttons and the two triggers.
        if (@event is not InputEventJoypadButton
            && (@event is not InputEventJoypadMotion joy || joy.Axis is not (JoyAxis.TriggerLeft or JoyAxis.TriggerRight))) return;
        // Events dropped here never reach the holds or the log.
        if (ScriptedInput.Drop(@event)) return;

        int device = @event.Device;
        PadSource source = @event is InputEventJoypadButton button
            ? PadSource.Button((int)button.ButtonIndex)
            : PadSource.Axis((int)((InputEventJoypadMotion)@event).Axis);
        // A trigger counts as pressed past half its travel.
        bool pressed = @event switch
        {
            InputEventJoypadButton pad => pad.Pressed,
            _ => ((InputEventJoypadMotion)@event).AxisValue > TriggerPress,
        };

        PadBinding binding = BindingOf(device);
        IReadOnlyList<string> actions = binding.ActionsFor(source);
        // Logged before the holds change, so the line shows the binding the press was resolved
        // with.
        if (DebugLog) LogPress(device, source, pressed, binding, actions);

        // Release uses the recorded holds, not the current binding, so a layout change while held
        // still lets go. Repeated trigger motion above the threshold re-presses the same source,
        // which emits nothing.
        foreach ((string action, bool state, int owner) in pressed ? _holds.Press(device, source, actions) : _holds.Release(device, source))
            Send(action, state, owner);
    }

    private void LogPress(int device, PadSource source, bool pressed, PadBinding binding, IReadOnlyList<string> actions)
    {
        if (!pressed)
        {
            _logged.Remove((device, source));
            return;
        }
        // A release re-arms the log line for the next press.
        if (!_logged.Add((device, source))) return;
        // Keys absent from the knob still get one branch from the project's own bindings.
        string destination = actions.Count > 0 ? string.Join(" ", actions) + " (" + binding.Profile + ")"
            : InputMapAction(source) is { } built
                ? built + " (input map, every layout)"
                : "unbound";
        GD.Print($"SF2 pad: device {device} \"{IdentityOf(device).Name}\" {source} -> {destination}.");
    }

    /// <summary>The fixed input map that a profile never carries: what labels the buttons, what leaves the sticks.</summary>
    static string InputMapAction(PadSource source) => source.IsAxis ? null : source.Index switch
    {
        6 => "sf2_start",
        11 => "sf2_up",
        12 => "sf2_down",
        13 => "sf2_left",
        14 => "sf2_right",
        _ => null,
    };

    private void ReleaseDevice(int device)
    {
        // Forgetting logged presses makes a reconnected pad log its presses again.
        _logged.RemoveWhere(logged => logged.Device == device);
        foreach ((string action, bool state, int owner) in _holds.ReleaseDevice(device))
            Send(action, state, owner);
    }

    static void Send(string action, bool pressed, int padDevice)
    {
        var key = new InputEventAction { Action = action, Pressed = pressed };
        key.Device = padDevice + 1; // The SDL index, so the engine reads a scripted press as a pad button.
        ScriptedInput.Inject(key);
    }
}
