using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Host.Battle;

namespace SF2.Host.Soak;

/// <summary>
/// Input that goes through the game's own dispatch: keyboard keys,
/// joypad buttons, and the analog stick.
/// </summary>
public sealed class SoakMonkey
{
    public enum Button { Up, Down, Left, Right, A, B, C, Start }

    /// <summary>
    /// C is listed twice, so it comes up twice as often as any other button.
    /// </summary>
    private static readonly Button[] Mash = { Button.C, Button.C, Button.B, Button.A, Button.Start, Button.Up, Button.Down, Button.Left, Button.Right };

    private static readonly Button[] Directions = { Button.Up, Button.Down, Button.Left, Button.Right };

    private readonly Random _rng;
    /// <summary>
    /// Every button starts at zero, so Presses lists buttons that were never pressed too.
    /// </summary>
    private readonly Dictionary<Button, int> _pressed = Enum.GetValues<Button>().ToDictionary(b => b, _ => 0);

    // The release for each press is built in the same frame as the
    // press. Re-resolving the button at release time depended on the
    // screen not having changed since — and the soak deals in
    // sequences, so it doesn't stay true.
    private readonly List<InputEvent> _release = new();
    private int _hold;
    private int _gap;
    private string _last = "";

    // The amount a stick is actually pushed is varied rather than assumed
    // 1.0: a worn stick never reaches full deflection.
    private static readonly float[] StickTilts = { 0.55f, 0.75f, 0.90f, 1.00f };

    public SoakMonkey(int seed)
    {
        // The same seed with the same sequence of contexts gives the same presses, devices and
        // timings, since every random choice draws from this one source.
        _rng = new Random(seed);
    }

    public int Total { get; private set; }
    public Dictionary<Button, int> Presses => _pressed;
    public string Last => _last;

    public void Frame(SoakContext context)
    {
        // A hold blocks everything else. The release fires on the frame the count reaches zero,
        // and the gap only starts counting after that.
        if (_hold > 0)
        {
            if (--_hold == 0) Release();
            return;
        }
        if (_gap > 0) { _gap--; return; }

        if (!context.Ready)
        {
            // Holding a button through the attract reel proves nothing,
            // so only an occasional press goes in before the title.
            if (_rng.Next(100) < 4)
                Send(new[] { Pick(Mash) }, _rng.Next(1, 7));
            return;
        }

        var (buttons, hold) = Choose(context);
        if (buttons.Length == 0)
        {
            // Deliberate patience — the realistic player doing nothing,
            // which is what finds the periodic hangs (a retrace loop that
            // blocks the main thread for a beat and clears).
            _gap = _rng.Next(5, 30);
            return;
        }
        Send(buttons, hold);

        // Usually roll straight into the next button: the game is
        // played in sequences, and one that fires an action on
        // release needs the second press before the result lands.
        _gap = _rng.Next(100) < 2 ? _rng.Next(60, 240) : _rng.Next(0, 12);
    }

    public void Release()
    {
        foreach (var ev in _release) ScriptedInput.Inject(ev);
        _release.Clear();
    }

    private T Pick<T>(IReadOnlyList<T> from) => from[_rng.Next(from.Count)];

    private Button Direction() => Pick(Directions);

    /// <summary>
    /// A short press of 1 to 4 frames.
    /// </summary>
    private int Tap() => _rng.Next(1, 5);

    private (Button[] Buttons, int Hold) Choose(SoakContext context)
    {
        // 0 to 99, and the thresholds below are cumulative. For example, on the title screen 50 to
        // 89 is Start.
        int roll = _rng.Next(100);
        switch (context.Screen)
        {
            case SoakScreen.Logo:
            case SoakScreen.Intro:
            case SoakScreen.Title:
                if (roll < 50) return (new[] { Button.C }, Tap());
                if (roll < 90) return (new[] { Button.Start }, Tap());
                return (new[] { Direction() }, Tap());
            case SoakScreen.StartMenu:
                if (roll < 50) return (new[] { Button.C }, Tap());
                if (roll < 80) return (new[] { Direction() }, Tap());
                return (new[] { Button.B }, Tap());
            case SoakScreen.Witch:
                if (roll < 75) return (new[] { Button.C }, Tap());
                if (roll < 85) return (new[] { Direction() }, _rng.Next(1, 8));
                if (roll < 95) return (new[] { Button.B }, Tap());
                return (new[] { Button.Start }, Tap());
            case SoakScreen.Camp:
            case SoakScreen.Service:
                if (roll < 45) return (new[] { Direction() }, _rng.Next(1, 10));
                if (roll < 80) return (new[] { Button.C }, Tap());
                return (new[] { Button.B }, Tap());
            case SoakScreen.Story:
                return StoryChoice(context, roll);
            case SoakScreen.Battle:
                if (context.Probe is { } probe)
                    return BattleChoice(probe, roll);
                break;
        }

        if (roll < 40) return (new[] { Button.C }, Tap());
        if (roll < 70) return (new[] { Direction() }, _rng.Next(1, 20));
        return (new[] { Button.B }, Tap());
    }

    private (Button[] Buttons, int Hold) StoryChoice(SoakContext context, int roll)
    {
        if (context.Story?.InputReady == true)
        {
            // Walking about: mostly held directions, with the odd run.
            if (roll < 60) return (new[] { Direction() }, _rng.Next(4, 60));
            if (roll < 65) return (new[] { Direction(), Button.B }, _rng.Next(10, 50));
            if (roll < 85) return (new[] { Button.C }, Tap());
            if (roll < 93) return (new[] { Button.A }, Tap());
            if (roll < 98) return (new[] { Button.B }, Tap());
            return (new[] { Button.Start }, Tap());
        }

        if (roll < 55) return (new[] { Button.C }, Tap());
        if (roll < 75) return (new[] { Button.B }, Tap());
        if (roll < 97) return (new[] { Direction() }, Tap());
        return (new[] { Button.A }, Tap());
    }

    private (Button[] Buttons, int Hold) BattleChoice(SoakBattleProbe probe, int roll)
    {
        switch (probe.FieldMode)
        {
            case FieldMode.SuspendText:
            case FieldMode.SuspendPrompt:
                return (new[] { Button.B }, Tap());
            case FieldMode.Menu:
                // At this selection Down is never sent, only Up, Left, Right or B.
                if (probe.MenuSelection == 3)
                {
                    if (roll < 60) return (new[] { Pick(new[] { Button.Up, Button.Left, Button.Right }) }, Tap());
                    return (new[] { Button.B }, Tap());
                }
                if (roll < 35) return (new[] { Button.C }, Tap());
                if (roll < 75) return (new[] { Direction() }, Tap());
                return (new[] { Button.B }, Tap());
            case FieldMode.Cursor:
                if (roll < 50) return (new[] { Direction() }, _rng.Next(1, 24));
                if (roll < 62) return (new[] { Button.C }, Tap());
                if (roll < 66) return (new[] { Button.A }, Tap());
                return (new[] { Button.B }, Tap());
            case FieldMode.None:
                return StageChoice(probe, roll);
            default:
                if (roll < 50) return (new[] { Button.B }, Tap());
                if (roll < 80) return (new[] { Direction() }, Tap());
                return (new[] { Button.C }, Tap());
        }
    }

    private (Button[] Buttons, int Hold) StageChoice(SoakBattleProbe probe, int roll)
    {
        switch (probe.Stage)
        {
            case ViewStage.Steer:
                // Some of the time head for the nearest enemy, so the
                // battle actually reaches a fight.
                if (roll < 30 && probe.NearestEnemy is { } enemy)
                {
                    int dx = enemy.Item1 - probe.ActorCell.Item1;
                    int dy = enemy.Item2 - probe.ActorCell.Item2;
                    // A tie between |dx| and |dy| goes vertical. With dx = 3 and dy = -1 this
                    // gives Right; with dx = 2 and dy = 2 it gives Down.
                    var toward = Math.Abs(dx) > Math.Abs(dy)
                        ? (dx > 0 ? Button.Right : Button.Left)
                        : (dy > 0 ? Button.Down : Button.Up);
                    // Standing on the enemy's cell falls through. Since roll is below 30, that
                    // lands on a random direction.
                    if (dx != 0 || dy != 0)
                        return (new[] { toward }, _rng.Next(1, 30));
                }
                if (roll < 58) return (new[] { Direction() }, _rng.Next(1, 30));
                // Both picks can be the same direction. Send then collapses them to one, which may
                // go to the stick.
                if (roll < 61) return (new[] { Direction(), Direction() }, _rng.Next(1, 20));
                if (roll < 88) return (new[] { Button.C }, Tap());
                if (roll < 94) return (new[] { Button.B }, Tap());
                if (roll < 98) return (new[] { Button.A }, Tap());
                return (new[] { Button.Start }, _rng.Next(1, 30));
            case ViewStage.Menu:
                if (roll < 45) return (new[] { Direction() }, Tap());
                if (roll < 85) return (new[] { Button.C }, Tap());
                return (new[] { Button.B }, Tap());
            case ViewStage.Target:
                if (roll < 30) return (new[] { Direction() }, Tap());
                if (roll < 85) return (new[] { Button.C }, Tap());
                return (new[] { Button.B }, Tap());
            default:
                if (roll < 50) return (new[] { Button.C }, Tap());
                if (roll < 80) return (new[] { Button.B }, Tap());
                return (new[] { Direction() }, Tap());
        }
    }

    /// <summary>
    /// Presses the buttons on one device, chosen with the seed, and
    /// queues their release for when the hold runs out.
    ///
    /// The stick is only ever used for directions, and only for one at a
    /// time; anything else goes to the pad or the keyboard.
    /// </summary>
    private void Send(Button[] buttons, int hold)
    {
        // Empties anything still queued, so _release only ever holds the release of this one
        // press.
        Release();
        buttons = buttons.Distinct().ToArray();
        // This relies on the four directions coming first in Button. Reordering the enum changes
        // which presses may use the stick.
        var diagonalReachable = buttons.All(b => b <= Button.Right);
        int bucket = _rng.Next(100);
        // Bucket 0 to 59 is pad and 60 to 84 is keys. 85 to 99 is stick, but only when every
        // button is a direction; otherwise keys takes it.
        var device = bucket < 60
            ? Device.Pad
            : bucket < 85 || !diagonalReachable
                ? Device.Keys
                : Device.Stick;
        // One stick push stands for one direction, so a combination moves to the pad.
        if (device == Device.Stick && buttons.Length > 1) device = Device.Pad;

        foreach (var button in buttons)
        {
            // Counted after Distinct, so a doubled button counts once.
            _pressed[button]++;
            switch (device)
            {
                case Device.Pad:
                    ScriptedInput.Inject(new InputEventJoypadButton { Device = 0, ButtonIndex = PadButton(button), Pressed = true });
                    // The release events leave Pressed at its default of false.
                    _release.Add(new InputEventJoypadButton { Device = 0, ButtonIndex = PadButton(button) });
                    break;
                case Device.Keys:
                    ScriptedInput.Inject(new InputEventKey { PhysicalKeycode = KeyOf(button), Keycode = KeyOf(button), Pressed = true });
                    _release.Add(new InputEventKey { PhysicalKeycode = KeyOf(button), Keycode = KeyOf(button) });
                    break;
                case Device.Stick:
                    var (axis, sign) = button switch
                    {
                        Button.Left => (JoyAxis.LeftX, -1f),
                        Button.Right => (JoyAxis.LeftX, 1f),
                        Button.Up => (JoyAxis.LeftY, -1f),
                        _ => (JoyAxis.LeftY, 1f)
                    };
                    // Sweep through the tilts on the way out and back
                    // again on release, so every part-way deflection is
                    // seen, then centre the stick.
                    foreach (var tilt in StickTilts)
                        ScriptedInput.Inject(new InputEventJoypadMotion { Device = 0, Axis = axis, AxisValue = sign * tilt });
                    // The release walks back down as 1.00, 0.90, 0.75, 0.55 before the centring 0.
                    for (var i = StickTilts.Length - 1; i >= 0; i--)
                        _release.Add(new InputEventJoypadMotion { Device = 0, Axis = axis, AxisValue = sign * StickTilts[i] });
                    _release.Add(new InputEventJoypadMotion { Device = 0, Axis = axis, AxisValue = 0f });
                    break;
            }
        }

        Total++;
        // A hold of at least 1 makes the countdown reach zero and release. With 0 the press would
        // stay down until the next Send.
        _hold = Math.Max(1, hold);
        // Looks like "Pad:Up+Bx12".
        _last = $"{device}:{string.Join('+', buttons)}x{_hold}";
    }

    private enum Device { Pad, Keys, Stick }

    /// <summary>
    /// The game's A and C land on the pad's X and A; anything unmatched becomes Start.
    /// </summary>
    private static JoyButton PadButton(Button button) => button switch
    {
        Button.Up => JoyButton.DpadUp,
        Button.Down => JoyButton.DpadDown,
        Button.Left => JoyButton.DpadLeft,
        Button.Right => JoyButton.DpadRight,
        Button.A => JoyButton.X,
        Button.B => JoyButton.B,
        Button.C => JoyButton.A,
        _ => JoyButton.Start,
    };

    /// <summary>The platform player's Genesis layout: A/B/C on Z/X/C, Start on Enter.</summary>
    private static Key KeyOf(Button button) => button switch
    {
        Button.Up => Key.Up,
        Button.Down => Key.Down,
        Button.Left => Key.Left,
        Button.Right => Key.Right,
        Button.A => Key.Z,
        Button.B => Key.X,
        Button.C => Key.C,
        _ => Key.Enter,
    };
}
