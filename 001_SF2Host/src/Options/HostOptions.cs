using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using SF2.Host.Marathon;

namespace SF2.Host.Options;

/// <summary>
/// The options' host side. The file is settings.cfg in Godot's user://
/// directory, or in --user-data-dir when one is given. The cfg format is
/// Godot's own, and an unreadable file runs as defaults.
/// </summary>
public static class HostOptions
{
    public const string FileName = "settings.cfg";

    public static OptionsState State { get; } = new();
    public static OptionsPlatform Platform { get; private set; } = OptionsPlatform.Plain;

    /// <summary>settings.cfg is written only under a dynamic clock (or when
    /// asked for explicitly), and is then read at startup too.</summary>
    public static bool Persists { get; private set; }
    private static string _path = "user://settings.cfg";

    public static void Configure(IReadOnlyDictionary<string, string> args, bool fixedRate)
    {
        bool web = OS.HasFeature("web");
        bool android = OS.GetName() == "Android";
        bool headless = DisplayServer.GetName() == "headless";
        Platform = new OptionsPlatform(
            Desktop: !web && !android,
            Web: web,
            Android: android,
            HasTouchscreen: !headless && DisplayServer.IsTouchscreenAvailable(),
            // Headless, web and Android keep the largest scale.
            MaxScale: headless || web || android ? 4 : LargestScaleThatFits());
        // A fixed-rate run neither reads nor writes the file unless --use-saved-options asks for
        // it.
        Persists = !fixedRate || args.ContainsKey("use-saved-options");
        // --user-data-dir is the profile's, and settings.cfg lives in it.
        _path = args.TryGetValue("user-data-dir", out string? dir)
            ? System.IO.Path.Combine(dir, FileName) : "user://settings.cfg";
        // The file is read before the launch flags apply, so a flag overrides a saved value. The
        // engine's fullscreen, applied last, overrides both.
        if (Persists)
            State.LoadSaved(ReadFile(), Platform, false);
        State.ApplyFlags(args);
        if (Platform.Desktop && !headless && (StartedFullscreen() || EngineFullscreenFlag()))
            State.EngineFullscreen();
    }

    /// <summary>
    /// The cfg's saved values, for OptionsState.LoadSaved - keyed by the
    /// option's own name.
    /// </summary>
    private static Dictionary<string, string> ReadFile()
    {
        Dictionary<string, string> values = [];
        ConfigFile file = new();
        // A missing or unreadable file yields no values. Only names in OptionsState.Defs are read,
        // and any other keys in the section are ignored.
        if (file.Load(_path) != Error.Ok)
            return values;
        foreach (OptionDef definition in OptionsState.Defs)
        {
            if (file.HasSectionKey(Section, definition.Name))
                values[definition.Name] = file.GetValue(Section, definition.Name, "").AsString();
        }
        return values;
    }

    /// <summary>
    /// Reads the file again and returns the options whose values it
    /// changed.
    /// </summary>
    public static IReadOnlyList<OptionKey> Refresh()
    {
        if (!Persists)
            return [];
        // This is a snapshot taken before the reread. The result lists keys in Defs order and is
        // empty when nothing changed.
        Dictionary<OptionKey, int> before = OptionsState.Defs
            .ToDictionary(definition => definition.Key, definition => State.Get(definition.Key));
        State.LoadSaved(ReadFile(), Platform, true);
        return OptionsState.Defs
            .Where(definition => State.Get(definition.Key) != before[definition.Key])
            .Select(definition => definition.Key)
            .ToList();
    }

    private static bool StartedFullscreen()
    {
        // This reads the current mode, so ApplyDisplay can use it after startup too. Exclusive
        // fullscreen counts as fullscreen.
        DisplayServer.WindowMode mode = DisplayServer.WindowGetMode();
        return mode == DisplayServer.WindowMode.Fullscreen
            || mode == DisplayServer.WindowMode.ExclusiveFullscreen;
    }

    /// <summary>
    /// Whether the engine was launched with -f / --fullscreen.
    ///
    /// Godot's -f / --fullscreen can be consumed by the runtime before the
    /// main script sees it, and with GUI-subsystem export binaries on
    /// Windows, /proc is absent. Keep both checks read-only: the engine's
    /// normalized command line first, then Linux's raw cmdline when present.
    /// </summary>
    private static bool EngineFullscreenFlag()
    {
        static bool Named(string argument)
            => argument is "--fullscreen" or "-f";

        if (OS.GetCmdlineArgs().Any(Named))
            return true;

        try
        {
            // /proc/self/cmdline holds the arguments separated by NUL bytes. The file can vanish
            // or become unreadable between the check and the read, hence the catch.
            return File.Exists("/proc/self/cmdline")
                && File.ReadAllText("/proc/self/cmdline")
                    .Split('\0')
                    .Any(Named);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The largest window scale, up to 4, the current usable screen rect can
    /// hold one-to-one. 4 when the screen cannot be asked.
    /// </summary>
    private static int LargestScaleThatFits()
    {
        try
        {
            // Each scale step needs 256 by 224 pixels. A 1366 by 728 usable rect fits 768 by 672
            // but not 1024 by 896, which gives 3. Scale 1 is returned even when the rect is
            // smaller than that.
            Vector2I rect = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen()).Size;
            int largest = 1;
            for (int scale = 2; scale <= 4; scale++)
                if (256 * scale <= rect.X && 224 * scale <= rect.Y) largest = scale;
            return largest;
        }
#pragma warning disable CA1031
        catch (Exception)
        {
            return 4;
        }
#pragma warning restore CA1031
    }

    /// <summary>The saved part of the options as one line.</summary>
    public static string Describe()
    {
        // Mode is left out. The value indexes Tokens directly, so it must lie within the
        // definition's token range.
        IEnumerable<string> parts = OptionsState.Defs
            .Where(definition => definition.Key != OptionKey.Mode)
            .Select(definition =>
                $"{definition.Name} {definition.Tokens[State.Get(definition.Key)]}"
                + (State.Flagged(definition.Key) ? " (flag)" : ""));
        return string.Join(", ", parts)
            + $", gain {OptionsState.Gain(State.Volume):F2}, "
            + (Persists ? "file " + _path
                : "no file (a fixed-fps run; --use-saved-options reads and writes one)");
    }

    private const string Section = "options";

    /// <summary>
    /// What an in-game O.K. writes - the saved options, in a fresh file.
    /// </summary>
    public static void Save()
    {
        if (!Persists)
            return;
        if (System.IO.Path.IsPathRooted(_path))
        {
            string? parent = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(parent))
                DirAccess.MakeDirRecursiveAbsolute(parent);
        }
        // A fresh ConfigFile is used, so keys no longer in ToSaved are dropped from the file.
        ConfigFile file = new();
        foreach (var (key, value) in State.ToSaved())
            file.SetValue(Section, key, value);
        file.Save(_path);
        MarathonHost.FlushUserFiles();
    }

    /// <summary>
    /// One apply path for the Screen option, at startup and on every
    /// change, on desktop only: fullscreen, or a window of the chosen scale
    /// centered on its current screen.
    /// </summary>
    public static void ApplyDisplay(bool startup = false)
    {
        if (!Platform.Desktop || DisplayServer.GetName() == "headless")
            return;
        bool wantFullscreen = State.Fullscreen;
        bool alreadyFullscreen = StartedFullscreen();
        if (wantFullscreen)
        {
            // An exclusive fullscreen window is left as it is rather than switched to plain
            // fullscreen.
            if (!alreadyFullscreen)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
            return;
        }
        // The saved scale can exceed what the screen fitted at startup, so MaxScale caps it.
        int scale = Math.Min(State.WindowScale, Platform.MaxScale);
        // At startup, the default scale is the size the window opened at.
        if (startup && !alreadyFullscreen && scale == 3)
            return;
        // Any mode other than windowed, maximized included, is left first, so that the new size
        // applies to a plain window.
        if (alreadyFullscreen || DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        Vector2I size = new(256 * scale, 224 * scale);
        DisplayServer.WindowSetSize(size);
        // Centered on the current screen's usable rect.
        Rect2I rect = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
        // On a 1920 by 1040 rect, a 768 by 672 window sits at offset (576, 184). A window larger
        // than the rect is pinned to the rect's top-left corner instead of getting a negative
        // offset.
        DisplayServer.WindowSetPosition(rect.Position + new Vector2I(
            Math.Max(0, (rect.Size.X - size.X) / 2),
            Math.Max(0, (rect.Size.Y - size.Y) / 2)));
    }
}
