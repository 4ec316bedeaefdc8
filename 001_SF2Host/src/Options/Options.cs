namespace SF2.Host.Options;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// The host's settings. Plain data, no Godot: the scene builds the menu rows and
/// applies the result; this decides what is offered, what each name means
/// typed, what the platform starts a setting on, and what is written back.
/// Choice indexes are the order a menu shows its choices: <see cref="Change"/>
/// wraps or clamps, and <c>Choices(key, platform) - 1</c> is the top of a range.
///
///   - The state has three layers, lowest first: the executable's settings
///     file; the command line, over that, for the session and written to
///     nothing; changes made in the menu, over both.
///   - Only a setting the settings file or the menu changed is written
///     back, as its command-line name. A setting never touched is written
///     as nothing, so the next run takes its built-in answer.
public sealed class OptionsState
{
    /// <summary>
    /// _saved and _effective are indexed by (int)OptionKey, as Defs is through DefOf, so Defs must
    /// list the keys in the enum's order.
    /// </summary>
    private readonly int[] _saved = Defs.Select(d => d.Default).ToArray();

    // What this session runs with. Only the keys in _explicit are written back.
    private readonly int[] _effective = Defs.Select(d => d.Default).ToArray();
    private readonly HashSet<OptionKey> _flagged = new();
    private readonly HashSet<OptionKey> _explicit = new();

    /// <summary>
    /// "0" to "10" serve as both text and tokens, so the volume index is the volume itself.
    /// </summary>
    private static readonly string[] Numbers =
        Enumerable.Range(0, 11).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Tokens come from the choice text, lowercased with spaces as hyphens: "On" becomes "on".
    /// </summary>
    private static OptionDef Def(OptionKey key, string name, string label, string[] choices,
        int @default, params string[] description) => new(
            key, name, label, choices,
            choices.Select(c => c.ToLowerInvariant().Replace(' ', '-')).ToArray(), @default, description);

    /// <summary>
    /// For rows whose command-line names differ from the text shown.
    /// </summary>
    private static OptionDef Raw(OptionKey key, string name, string label, string[] choices,
        string[] tokens, int @default, params string[] description) =>
        new(key, name, label, choices, tokens, @default, description);

    /// <summary>How the rows read. The order is the engine's own.</summary>
    public static readonly IReadOnlyList<OptionDef> Defs = new[]
    {
        Def(OptionKey.Sprint, "sprint", "Sprint", new[] { "On", "Off" }, 0,
            "Hold B on the field to walk at", "double speed. The game has no run",
            "button: this is the host's own."),

        Raw(
            OptionKey.Pacing, "pacing", "Frame pacing", new[] { "Auto", "Lock to display", "Even", "Classic" },
            new[] { "auto", "vsync", "accumulate", "physics" }, 0,
            "How the game's 60 frames a second", "reach your display. Auto picks by the", "display's rate."),

        Def(OptionKey.Fullscreen, "fullscreen", "Fullscreen", new[] { "Off", "On" }, 0,
            "Fill the screen instead of a window.", "The picture keeps its shape and is",
            "scaled in whole steps."),

        Raw(OptionKey.WindowScale, "window-scale", "Window size", new[] { "1x", "2x", "3x", "4x" },
            new[] { "1", "2", "3", "4" }, 2,
            "The window's size in whole multiples", "of the game's 256 x 224 picture.",
            "Used when not fullscreen."),

        Raw(OptionKey.Volume, "volume", "Volume", Numbers, Numbers, 10,
            "How loud the game is, 0 to 10.", "0 is silent. The sound driver mixes",
            "music and effects into one signal."),

        Def(OptionKey.Effects, "effects", "Effects", new[] { "On", "Off" }, 0,
            "Sound effects: steps, menu sounds,", "hits. Off keeps the music. Volume",
            "above covers both together."),

        Def(OptionKey.Touch, "touch", "Touch pad", new[] { "Auto", "On", "Off" }, 0,
            "The on-screen D-pad and buttons.", "Auto shows them on a device with a",
            "touch screen, as the Deck or a phone."),

        Def(OptionKey.PauseInBackground, "pause-in-background", "Auto-pause", new[] { "On", "Off" }, 0,
            "Pause and mute the game while its", "window is in the background."),

        Raw(
            OptionKey.PadLayout, "pad-layout", "Pad layout", new[] { "Auto", "Modern", "Genesis" },
            new[] { "auto", "modern", "genesis" }, 0,
            "Which pad buttons are A, B and C.", "Modern: left, right and bottom face", "buttons. Genesis: the bottom row of a",
            "Genesis-style pad. Auto picks Genesis for", "an 8BitDo M30 or a Sega pad."),

        Def(OptionKey.TesterApples, "tester-apples", "TESTER APPLE", new[] { "Off", "On" }, 0,
            "TESTER ONLY, removed before launch.", "Every item shop also sells a Brave",
            "Apple for 0 gold, to level quickly.", "Saves made with it on say so."),

        Raw(OptionKey.Mode, "mode", "Mode", new[] { "Story", "Marathon" }, new[] { "story", "marathon" }, 1,
            "The mode the title's menu starts on."),
    };

    /// <summary>One row's help and choices by key, for the scene building the rows.</summary>
    public static OptionDef DefOf(OptionKey key) => Defs[(int)key];

    /// <summary>Effective value: what this session runs with.</summary>
    public int Get(OptionKey key) => _effective[(int)key];

    /// <summary>Saved value: what the settings file holds. The baseline.</summary>
    public int Saved(OptionKey key) => _saved[(int)key];

    /// <summary>The choice's text.</summary>
    public string Text(OptionKey key) => DefOf(key).Choices[Get(key)];

    /// <summary>Set through the command line, for this session only.</summary>
    public bool Flagged(OptionKey key) => _flagged.Contains(key);

    /// <summary>
    /// Choice 0 is "On" here. Effects and Auto-pause follow the same order, while Fullscreen and
    /// the tester row put On at 1.
    /// </summary>
    public bool Sprint => Get(OptionKey.Sprint) == 0;

    /// <summary>
    /// The cast takes the choice index as the enum value, so the choices must stay in PacingMode's
    /// order.
    /// </summary>
    public PacingMode Pacing => (PacingMode)Get(OptionKey.Pacing);

    public bool Fullscreen => Get(OptionKey.Fullscreen) == 1;

    /// <summary>Multiples of the game surface, 1 to 4.</summary>
    public int WindowScale => Get(OptionKey.WindowScale) + 1;

    public int Volume => Get(OptionKey.Volume);

    public bool Effects => Get(OptionKey.Effects) == 0;

    public TouchMode Touch => (TouchMode)Get(OptionKey.Touch);

    public bool PauseInBackground => Get(OptionKey.PauseInBackground) == 0;

    public PadLayoutMode PadLayout => (PadLayoutMode)Get(OptionKey.PadLayout);

    /// <summary>The mode on a new save, before the save picks it.</summary>
    public bool StoryMode => Get(OptionKey.Mode) == 0;

    public bool TesterApples => Get(OptionKey.TesterApples) == 1;

    /// <summary>Volume 0 to 10 as the music's linear gain: the square of a tenth.</summary>
    public static float Gain(int volume)
    {
        if (volume <= 0)
        {
            return 0f;
        }

        // A volume of 5 gives 25 / 100 = 0.25. Ten or more is full gain.
        return volume < 10 ? volume * volume / 100f : 1f;
    }

    /// <summary>The menu's rows. One list on every platform; <see cref="Choices"/>
    /// is what decides what a row makes possible on this one.</summary>
    public static IReadOnlyList<OptionKey> Rows(OptionsPlatform platform)
    {
        var rows = new List<OptionKey> { OptionKey.Sprint, OptionKey.Pacing };
        // Window rows only on desktop. Choices still caps the scale by MaxScale.
        if (platform.Desktop)
        {
            rows.Add(OptionKey.Fullscreen);
            rows.Add(OptionKey.WindowScale);
        }

        rows.Add(OptionKey.Volume);
        rows.Add(OptionKey.Effects);
        // No Touch row on Android, where Choices would offer only Auto and On.
        if (!platform.Android)
        {
            rows.Add(OptionKey.Touch);
        }

        rows.Add(OptionKey.PauseInBackground);
        rows.Add(OptionKey.PadLayout);
        rows.Add(OptionKey.TesterApples);
        return rows;
    }

    /// <summary>How many choices this platform offers. A desktop scale cannot
    /// exceed the screen.</summary>
    public static int Choices(OptionKey key, OptionsPlatform platform) => key switch
    {
        // On Android and on a web touch screen, Touch offers Auto and On only.
        OptionKey.Touch when platform.Android || platform.Web && platform.HasTouchscreen => 2,

        OptionKey.WindowScale => Math.Clamp(platform.MaxScale, 1, 4),
        _ => Defs[(int)key].Choices.Length,
    };

    /// <summary>Everything usable as a starting value, taken from the executable's
    /// settings file. A choice the platform does not offer falls back: a window
    /// scale to the largest that fits, anything else to its default. With
    /// <paramref name="keepFlagged"/>, a setting the command line named keeps its
    /// value for this session.</summary>
    public void LoadSaved(IReadOnlyDictionary<string, string>? saved, OptionsPlatform? platform = null, bool keepFlagged = false)
    {
        // No file leaves every setting at its default and unwritten.
        if (saved is null)
        {
            return;
        }

        foreach (var def in Defs)
        {
            if (!saved.TryGetValue(def.Name, out var text))
            {
                continue;
            }

            // Case and surrounding spaces are ignored. An unknown token leaves the setting as it
            // was and unwritten.
            var i = Array.IndexOf(def.Tokens, text.Trim().ToLowerInvariant());
            if (i < 0)
            {
                continue;
            }

            // Only with a platform given. A file saying window-scale 4 (index 3) on a platform
            // whose MaxScale is 2 loads as index 1, 2x.
            if (platform is { } p && i >= Choices(def.Key, p))
            {
                // A scale past the platform's maximum clamps down to it; anything
                // else falls back to its default.
                i = def.Key == OptionKey.WindowScale ? Choices(def.Key, p) - 1 : def.Default;
            }

            // The saved layer takes the file's value even when a flag holds the session, so
            // ToSaved writes back the file and not the flag.
            _saved[(int)def.Key] = i;
            // With keepFlagged, a command-line value survives the reload.
            if (!keepFlagged || !_flagged.Contains(def.Key))
            {
                _effective[(int)def.Key] = i;
            }

            // Marked even when the value equals its default, so a setting the file named keeps
            // being written.
            _explicit.Add(def.Key);
        }
    }

    /// <summary>What goes back in the executable's settings file: only what the file
    /// or the menu said, as the names the command line knows.</summary>
    public IReadOnlyDictionary<string, string> ToSaved()
        => Defs.Where(d => _explicit.Contains(d.Key)).ToDictionary(d => d.Name, d => d.Tokens[_saved[(int)d.Key]]);

    /// <summary>--engine-fullscreen (the engine's own switch): fullscreen for this
    /// session, saved nowhere.</summary>
    public void EngineFullscreen()
    {
        // Not added to _explicit, so the saved layer and the file are left alone.
        _effective[(int)OptionKey.Fullscreen] = 1;
        _flagged.Add(OptionKey.Fullscreen);
    }

    /// <param name="flags">The command line, each key present once. A value given
    /// to "sprint" wins over "no-sprint": the order flags are applied in.</param>
    /// <exception cref="ArgumentException">A value none of its choices is called.</exception>
    public void ApplyFlags(IReadOnlyDictionary<string, string> flags)
    {
        // Set touches only the session layer and the flagged set, never _saved or _explicit, so a
        // flag is never written back. A throw partway leaves the earlier flags already applied.
        void Set(OptionKey key, int index)
        {
            _effective[(int)key] = index;
            _flagged.Add(key);
        }

        int Pick(string flag, string value, OptionKey key)
        {
            var i = Array.IndexOf(DefOf(key).Tokens, value.Trim().ToLowerInvariant());
            return i >= 0 ? i : throw new ArgumentException($"--{flag} {value}: it is {string.Join(", ", DefOf(key).Tokens)}.");
        }

        if (flags.ContainsKey("no-sprint"))
        {
            Set(OptionKey.Sprint, 1);
        }

        // Applied after no-sprint, so a value given here wins over it.
        if (flags.TryGetValue("sprint", out var sprint))
        {
            Set(OptionKey.Sprint, Pick("sprint", sprint, OptionKey.Sprint));
        }

        if (flags.TryGetValue("pacing", out var pacing))
        {
            Set(OptionKey.Pacing, Pick("pacing", pacing, OptionKey.Pacing));
        }

        if (flags.ContainsKey("windowed"))
        {
            Set(OptionKey.Fullscreen, 0);
        }

        // Applied after windowed, so this wins when both are given.
        if (flags.TryGetValue("fullscreen", out var fullscreen))
        {
            // A bare --fullscreen arrives as "" and means on. Unlike Pick, this match is
            // case-sensitive.
            var on = fullscreen is "" or "on";
            if (!on && fullscreen != "off")
            {
                throw new ArgumentException($"--fullscreen {fullscreen}: it is on or off.");
            }

            Set(OptionKey.Fullscreen, on ? 1 : 0);
        }

        if (flags.TryGetValue("window-scale", out var scale))
        {
            // NumberStyles.None rejects signs and spaces, so "+2" or " 2" throws. The index is the
            // scale less one.
            if (!int.TryParse(scale, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > 4)
            {
                throw new ArgumentException($"--window-scale {scale}: it is 1 to 4.");
            }

            Set(OptionKey.WindowScale, n - 1);
        }

        if (flags.TryGetValue("volume", out var volume))
        {
            if (!int.TryParse(volume, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 0 || n > 10)
            {
                throw new ArgumentException($"--volume {volume}: it is 0 to 10.");
            }

            Set(OptionKey.Volume, n);
        }

        if (flags.ContainsKey("no-effects"))
        {
            Set(OptionKey.Effects, 1);
        }

        if (flags.TryGetValue("touch", out var touch))
        {
            var on = touch is "" or "on";
            if (!on && touch != "off" && touch != "auto")
            {
                throw new ArgumentException($"--touch {touch}: it is auto, on or off.");
            }

            Set(OptionKey.Touch, on ? (int)TouchMode.On : touch == "off" ? (int)TouchMode.Off : (int)TouchMode.Auto);
        }

        // After --touch, so no-touch wins over it.
        if (flags.ContainsKey("no-touch"))
        {
            Set(OptionKey.Touch, (int)TouchMode.Off);
        }

        if (flags.ContainsKey("no-focus-pause"))
        {
            Set(OptionKey.PauseInBackground, 1);
        }

        if (flags.TryGetValue("pad-layout", out var layout))
        {
            Set(OptionKey.PadLayout, Pick("pad-layout", layout, OptionKey.PadLayout));
        }

        if (flags.TryGetValue("tester-apples", out var apples))
        {
            var on = apples is "" or "on";
            if (!on && apples != "off")
            {
                throw new ArgumentException($"--tester-apples {apples}: it is on or off.");
            }

            Set(OptionKey.TesterApples, on ? 1 : 0);
        }

        if (flags.ContainsKey("story"))
        {
            Set(OptionKey.Mode, 0);
        }

        // After story, so marathon wins when both are given.
        if (flags.ContainsKey("marathon"))
        {
            Set(OptionKey.Mode, 1);
        }
    }

    /// <summary>One step forward or back, wrapping at the ends. Returns whether
    /// anything changed: the caller sounds the menu move only then.</summary>
    public bool Change(OptionKey key, int delta, OptionsPlatform platform)
    {
        var d = DefOf(key);
        var count = Choices(key, platform);
        var value = _effective[(int)key];
        var next = value + delta;
        // C# keeps the sign of the dividend in %, so the second modulo is what wraps backwards.
        // With 3 choices, 0 and -1 give (-1 % 3 + 3) % 3 = 2.
        next = d.Clamps ? Math.Clamp(next, 0, count - 1) : ((next % count) + count) % count;
        _effective[(int)key] = _saved[(int)key] = next;
        // Marked explicit even when a clamp left the value unchanged and this returns false.
        _explicit.Add(key);
        // A menu change overrides the command line, so the setting stops reading as flagged.
        _flagged.Remove(key);
        return next != value;
    }

    /// <summary>When the title's mode toggle changes a fresh save, this records the
    /// mode in the saved layer, as the menu row does (<see cref="Change"/>), so a
    /// second run opens where the player left off. The session's value follows
    /// unless the command line named a mode. Returns whether there is anything to
    /// write back.
    /// </summary>
    public bool RememberMode(bool story)
    {
        var choice = story ? 0 : 1;
        // Nothing to write only when the file or the menu already holds this mode.
        if (_saved[(int)OptionKey.Mode] == choice && _explicit.Contains(OptionKey.Mode))
        {
            return false;
        }

        _saved[(int)OptionKey.Mode] = choice;
        _explicit.Add(OptionKey.Mode);

        // A mode named on the command line keeps this session.
        if (!_flagged.Contains(OptionKey.Mode))
        {
            _effective[(int)OptionKey.Mode] = choice;
        }

        return true;
    }
}

/// <summary>The strings the menu writes. No Godot: a second host and a test read
/// the same words.</summary>
public static class OptionsText
{
    /// <summary>The display's rate, e.g. 59.95 Hz, or "not reported" when it was
    /// not measured.</summary>
    public static string Refresh(double hz)
    {
        // The negated test also turns NaN into "not reported". 59.951 reads "59.95 Hz".
        return !(hz > 0) ? "not reported" : hz.ToString("F2", CultureInfo.InvariantCulture) + " Hz";
    }

    /// <summary>What Auto settles to on a display of this rate.</summary>
    public static string AutoChoice(double hz) => Pacing.Classify(hz, out var n) switch
    {
        PacingBehaviour.Vsync => "one per refresh",
        PacingBehaviour.Every => $"one every {n} refreshes",
        _ => "even 60/s, real time",
    };

    /// <summary>The rate-lock warning. Null when the rate is unknown or within
    /// 0.078 Hz of 60.</summary>
    public static string? LockWarning(double hz)
    {
        // The negated tests send NaN to null as well. At 120 Hz this reads "at 120 Hz … 2.0x
        // fast"; 59.94 Hz is within 0.078 and gets none.
        if (!(hz > 0) || !(Math.Abs(hz - 60) > 0.078))
        {
            return null;
        }

        return $"Warning: at {hz.ToString("F0", CultureInfo.InvariantCulture)} Hz this runs the game " +
               $"{(hz / 60).ToString("F1", CultureInfo.InvariantCulture)}x fast.";
    }

    /// <summary>Greedy wrap at <paramref name="width"/> columns: the panel's
    /// description block. A word longer than the width is split rather than
    /// carried past the right edge.</summary>
    public static IReadOnlyList<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        var line = "";
        // Runs of spaces give no empty words. Empty text yields no lines.
        foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = w;
            // Width must be at least 1: with 0 the slice never shortens the word. At width 4,
            // "abcdefghij" gives "abcd" and "efgh", and "ij" goes on to join a line.
            while (word.Length > width)
            {
                // The line so far is flushed first so the pieces follow it in order.
                if (line.Length > 0)
                {
                    lines.Add(line);
                    line = "";
                }

                lines.Add(word[..width]);
                word = word[width..];
            }

            if (line.Length == 0)
            {
                line = word;
            }
            else if (line.Length + 1 + word.Length <= width)
            {
                // The 1 is the joining space: "the" and "cat" at width 7 make 3 + 1 + 3 = 7, which
                // fits.
                line += " " + word;
            }
            else
            {
                lines.Add(line);
                line = word;
            }
        }

        if (line.Length > 0)
        {
            lines.Add(line);
        }

        return lines;
    }
}
