/*
 * Starts the Godot host. It parses the user command-line arguments into a name-to-value map, then
 * sets up options, the pacing clock, pad input and the scripted-input harness. Next it finds the
 * game's ROM, and once the ROM bytes are held, StartWithRom picks one start from the flags: sound
 * test, shop or church, field, marathon, camp, story resume, title, or a single battle. The title
 * start chains callbacks: the logo screen, then the intro scripts, then the title, whose Start
 * opens either the mode menu or the witch screen. The parsed arguments stay in _args and are read
 * again at each later step, and RomContent comes through a one-entry cache keyed by battle number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using SF2.Core.Data;
using SF2.Core.Game;
using SF2.Core.Sound;
using SF2.Host.Audio;
using SF2.Host.Battle;
using SF2.Host.Camp;
using SF2.Host.Field;
using SF2.Host.Intro;
using SF2.Host.Marathon;
using SF2.Host.Options;
using SF2.Host.Services;
using SF2.Host.Soak;
using SF2.Host.Title;
using Godot;
using Environment = System.Environment;

namespace SF2.Host;

public partial class Main : Node2D, IGameFrameTick
{
    int _scriptWait = 0;
    int _settleWaited = 0, _keyWaited = 0; JoyButton? _padButton; JoyButton? _padFace; JoyAxis? _padAxis; float _padAxisSign; int _holdFrames;
    BattleScreen? _screen;
    GameClock? _clock;
    long _frame = 0;
    bool _storyFieldReady;
    SessionView? _session;
    IBattleView? _view;
    MarathonSession? _marathon;
    MarathonData? _marathonData;
    TitleScreen? _title;
    WitchScreen? _witch;
    bool _marathonMode;
    GameScreen _gameScreen;
    IntroScreen? _intro; SegaLogoScreen? _logo;
    GameSession? _storySession; GameSessionData? _storyData; bool _storyPending;
    int _campVisits, _suspends;
    int? _marathonLevel;
    ServiceScreen? _services;
    CampScreen? _camp;
    FieldScreen? _fieldScreen;
    int _cutShotEvery, _cutFrames, _sceneShotEvery, _sceneFrameEvery, _sceneFrameCount;
    bool _sceneSeen, _sceneRest;
    int _fadeIn, _fadeOut;
    TesterMarker _testerMarker = null!;
    RomContent? _content;
    Shader? _shader;
    int _flowDelay;
    int _foreignPadFrames;
    EndFade? _endFade; bool _endFading; int _endPhase;
    RomLocator? _locator; FileDialog? _picker; Label? _romNote; TouchControls? _touch; const string RomHelp = "Shining Force II (USA) needs the game's own ROM file.\n\nChoose the file (.gen, .md or .bin).\n\nFrom Steam's SEGA Mega Drive & Genesis Classics, it is the game's file in the collection's \"uncompressed ROMs\" folder.";
    const int MusicTitle = 0x1C, MusicWitch = 0x0A; StartMenu? _menu;
    const string AndroidRomCopy = "user://rom.gen";
    AudioService? _audio; FocusPause? _focusPause; SoundTestScreen? _soundTest;

    const ushort StartSeed = 0x1234;

    object? _screenToken;
    public const string FieldMapGroup = "field_map";
    SoakRun? _soak;

    /// <summary>
    /// The clock is begun only if Start returns without throwing. A failed start never ticks a
    /// frame: it prints the exception type and message, then quits with exit code 1.
    /// </summary>
    public override void _Ready()
    {
        // A startup failure must not strand a headless harness or an export run.
        try { Start(ParseArguments(OS.GetCmdlineUserArgs())); _clock?.Begin(); }
        catch (Exception error) { GD.PrintErr($"SF2 host failed to start: {error.GetType().Name}: {error.Message}"); GetTree().Quit(1); }
    }

    public override void _Input(InputEvent @event)
    {
        // Input that the scripted-input guard drops is marked handled on the viewport, so later
        // nodes in the input pass do not receive it.
        if (ScriptedInput.Drop(@event))
            GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        // On teardown the soak run gets the final frame count before the scene trace is flushed.
        // The scripted-input report prints only when that harness was enabled.
        _soak?.Finish(_frame);
        SceneTrace.Flush();
        if (ScriptedInput.Enabled)
            GD.Print($"SF2 input: {ScriptedInput.Report()}.");
    }

    /// <summary>
    /// Maps each option name, without its leading dashes, to its value, and stores bare switches as
    /// an empty string. Any argument not starting with -- stops the start. A repeated option keeps
    /// its last value: --battle 7 --mute --battle 9 gives battle=9 and mute empty.
    /// </summary>
    static Dictionary<string, string> ParseArguments(string[] args)
    {
        var dictionary = new Dictionary<string, string>();
        for (var index = 0; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--"))
                throw new ArgumentException($"Unexpected argument '{args[index]}'.");
            // --auto/--auto-text do not swallow a following word: in an
            // unquoted shell line "--auto file.gen" would eat the ROM path.
            bool valueOptional = (args[index] is "--touch" or "--fullscreen" or "--tester-apples")
                && index + 1 < args.Length && args[index + 1] is "on" or "off" or "auto";
            // --touch, --fullscreen and --tester-apples are both switches and valued options.
            // Followed by on, off or auto they take that word, so --touch off gives touch=off.
            // Followed by anything else they fall to the switch list with an empty value, and the
            // next argument is parsed on its own.
            if (valueOptional)
                dictionary[args[index][2..]] = args[++index];
            else
                switch (args[index])
                {
                    case "--title":
                    case "--overview":
                    case "--readonly":
                    case "--marathon":
                    case "--no-touch":
                    case "--windowed":
                    case "--no-intro":
                    case "--perf-log":
                    case "--battle-test":
                    case "--m2-strength":
                    case "--perf-frames":
                    case "--debug-loadout":
                    case "--no-sprint":
                    case "--tester-apples":
                    case "--debug-skirmish":
                    case "--no-focus-pause":
                    case "--flow":
                    case "--mute":
                    case "--auto":
                    case "--touch":
                    case "--title-auto":
                    case "--field-menu":
                    case "--story":
                    case "--church":
                    case "--auto-text":
                    case "--debug-log":
                    case "--no-effects":
                    case "--fullscreen":
                    case "--debug-weak-enemies":
                    case "--debug-lose":
                    case "--pacing-log":
                    case "--use-saved-options":
                        // A switch never consumes the next argument, so --mute file.gen leaves
                        // file.gen to fail the -- check on the next pass.
                        dictionary[args[index][2..]] = "";
                        break;
                    default:
                        // Some switches take an inline suffix.
                        if (args[index].StartsWith("--auto-text=wait:", StringComparison.Ordinal))
                        {
                            // --auto-text=wait:90 sets both the auto-text switch and
                            // auto-text-wait=90. The continue skips the break, and the index
                            // advances by one only.
                            dictionary["auto-text"] = "";
                            dictionary["auto-text-wait"] = args[index]["--auto-text=wait:".Length..];
                            continue;
                        }
                        // --flight-shots takes the next argument just as the generic branch below
                        // does, but with its own message when it is the last argument.
                        if (args[index] == "--flight-shots")
                        {
                            if (index + 1 >= args.Length) throw new ArgumentException("--flight-shots needs a value.");
                            dictionary["flight-shots"] = args[index + 1];
                            index++;
                            continue;
                        }
                        // Any other --name takes the next argument as its value, whatever that
                        // word is: --rom --mute gives rom=--mute, and mute is never set.
                        if (index + 1 >= args.Length)
                            throw new ArgumentException($"{args[index]} needs a value.");
                        dictionary[args[index][2..]] = args[++index];
                        break;
                }
        }
        return dictionary;
    }

    void Start(Dictionary<string, string> args)
    {
        // The parsed arguments are copied into _args, which StartWithRom and the mode starters
        // read after this method returns; a key already present is overwritten.
        foreach (var (key, argValue) in args) _args[key] = argValue;
        // Perf logging turns on with either flag, and per-frame reporting only with --perf-frames.
        Perf.Enabled = args.ContainsKey("perf-log") || args.ContainsKey("perf-frames");
        Perf.Frames = args.ContainsKey("perf-frames");
        // Every host option: defaults, this launch's flags, settings.json and
        // the web panel's stored answers.
        bool fixedRun = FixedFpsRun() || DisplayServer.GetName() == "headless";
        // A run is fixed-rate when --fixed-fps was passed or the display server is headless.
        // HostOptions receives that together with the parsed flags.
        HostOptions.Configure(args, fixedRun);
        PacingMode pacing = HostOptions.State.Pacing;
        // A fixed-rate run (a display the client cannot pace) forces Auto to
        // Vsync, which keeps the presentations byte-exact (`lessons/
        // fixed-rate-display-forces-vsync.md`): one game frame a rendered
        // frame, the accumulator never behind or in front.
        bool jsonRun = fixedRun && !HostOptions.State.Flagged(OptionKey.Pacing) && pacing == PacingMode.Auto;
        // Auto becomes Vsync only when pacing was not set by a launch flag, so an explicit pacing
        // choice survives even in a fixed-rate run.
        if (jsonRun) pacing = PacingMode.Vsync;
        // --frame-jitter-ms defaults to 0 and is parsed with the invariant culture. A value
        // outside 0 to 1000 stops the start.
        int frameJitter = args.TryGetValue("frame-jitter-ms", out string? jitter) ? int.Parse(jitter, System.Globalization.CultureInfo.InvariantCulture) : 0;
        if (frameJitter < 0 || frameJitter > 1000)
            throw new ArgumentException($"--frame-jitter-ms {frameJitter}: it is 0 to 1000 ms a frame.");
        // Count-triggered, not frame-triggered: a frame number is a moving target
        // with no common meaning once the game runs above 60 Hz.
        _foreignPadFrames = args.TryGetValue("foreign-pad-frames", out string? foreign) ? int.Parse(foreign, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // The foreign-pad count defaults to 0 and must lie between 0 and 100000.
        if (_foreignPadFrames < 0 || _foreignPadFrames > 100_000)
            throw new ArgumentException($"--foreign-pad-frames {_foreignPadFrames}: it is a frame count.");
        // Under the Dummy renderer the display has no rate to report (0), and the
        // clock then falls back to the arguments/settings value.
        double displayHz = DisplayServer.GetName() == "headless" ? 0 : DisplayServer.ScreenGetRefreshRate();
        // A NaN, infinite, negative or above-1000 rate reaches the clock as 0, the same as a
        // headless display.
        if (!double.IsFinite(displayHz) || displayHz < 0 || displayHz > 1000) displayHz = 0;
        // The clock is added as a child so the tree drives it, but it is begun only in _Ready once
        // Start has returned.
        _clock = new GameClock(pacing, displayHz, args.ContainsKey("pacing-log"), frameJitter);
        AddChild(_clock);
        HostOptions.ApplyDisplay(true);
        GD.Print($"SF2 options: {HostOptions.Describe()}.");
        // The latch samples the device at every game tick; a frame that steps
        // across a whole pad cycle would otherwise lose chords. A lambda, so
        // the core's game loop imports nothing from PadInput.
        // Scripted keys are discarded here, at the source, whatever reads the
        // device. Before PadLatch, so the latch never sees a discarded frame.
        GameClock.GameFrameBegan = () => { ScriptedInput.Guard(); PadInput.Poll(); };
        // The latch node is added right after the per-frame hook it depends on is installed.
        AddChild(new PadInput.PadLatch());
        if (DrawnTrace.Enabled)
            AddChild(new DrawnTrace());
        GD.Print($"SF2 pacing: {_clock.Describe()} (display {(displayHz > 0 ? $"{displayHz:F2} Hz" : "rate not reported")}{(jsonRun ? ", a fixed-fps run: one game frame per rendered frame" : "")}{(frameJitter > 0 ? $", 0-{frameJitter} ms of jitter a frame" : "")}).");
        // The wait is parsed as an invariant-culture integer, and the same text is recorded in the
        // scene trace as wait:N.
        if (args.TryGetValue("auto-text-wait", out string? wait))
        {
            // --auto-text=wait:N sets the auto-text wait for a harness.
            FieldScriptPlayer.AutoTextWait = int.Parse(wait, System.Globalization.CultureInfo.InvariantCulture);
            SceneTrace.Press = $"wait:{wait}";
        }
        // A run counts as scripted when frames, script, shots, opening-log, m2-log or soak was
        // given. The guard is enabled only if the run is also fixed-rate, so a windowed run with
        // --script still takes device input.
        bool scripted = args.ContainsKey("frames") || args.ContainsKey("script") || args.ContainsKey("shots") || args.ContainsKey("opening-log") || args.ContainsKey("m2-log") || args.ContainsKey("soak");
        ScriptedInput.Enabled = fixedRun && scripted;
        if (ScriptedInput.Enabled)
        {
            // The drop node goes under the root rather than under this node, and its add is
            // deferred.
            var resubscriber = new DeviceInputDrop();
            // Deferred: a _Ready on the main thread still holds the tree lock;
            // a deferred add runs at idle, without it.
            GetTree().Root.CallDeferred(Node.MethodName.AddChild, resubscriber);
            GD.Print($"SF2 input: {ScriptedInput.Describe()}.");
        }
        // A missing --fake-pad is passed on as null. Pad debug logging follows --debug-log or
        // SF2_PAD_DEBUG=1 and is mirrored into PadInput.
        PadRouter.ParseFake(args.GetValueOrDefault("fake-pad"));
        PadRouter.DebugLog = args.ContainsKey("debug-log") || Environment.GetEnvironmentVariable("SF2_PAD_DEBUG") == "1";
        PadInput.DebugLog = PadRouter.DebugLog;
        AddChild(new PadRouter());
        // --battle defaults to 1 and must be 0 to 44. It also picks the content loaded for the
        // title, marathon and intro starts, not only for a single battle.
        _battle = args.TryGetValue("battle", out string? value) ? int.Parse(value, System.Globalization.CultureInfo.InvariantCulture) : 1;
        if (_battle is < 0 or > 44)
            throw new ArgumentException($"--battle {_battle}: there are battles 0 to 44.");
        _shots = args.GetValueOrDefault("shots") ?? "";
        // --cutscene-shots N: a PNG every N frames while a cutscene plays.
        if (args.TryGetValue("cutscene-shots", out string? cutShots)) _cutShotEvery = int.Parse(cutShots, System.Globalization.CultureInfo.InvariantCulture);
        // --scene-shots N: the same reel over every scripted scene.
        if (args.TryGetValue("scene-shots", out string? sceneShots)) _sceneShotEvery = int.Parse(sceneShots, System.Globalization.CultureInfo.InvariantCulture);
        // --scene-frames N: frames of each scripted scene.
        if (args.TryGetValue("scene-frames", out string? sceneFrames)) _sceneFrameEvery = int.Parse(sceneFrames, System.Globalization.CultureInfo.InvariantCulture);
        string? libSystemShots = args.GetValueOrDefault("scroll-shots");
        // The scroll-shots path is resolved through ProjectPath before it is stored.
        if (libSystemShots != null) _scrollShots = ProjectPath(libSystemShots);
        if (args.TryGetValue("flow-delay", out string? flowDelay)) _flowDelay = int.Parse(flowDelay, System.Globalization.CultureInfo.InvariantCulture);
        // --seed is a 16-bit value, either decimal or hex after a 0x prefix in either case: 0x1234
        // and 4660 give the same seed, and anything above 65535 throws.
        if (args.TryGetValue("seed", out string? seedText))
            _seed = seedText.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ushort.Parse(seedText[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)
                : ushort.Parse(seedText, System.Globalization.CultureInfo.InvariantCulture);
        _shader = GD.Load<Shader>("res://palette.gdshader");
        _testerMarker = new TesterMarker();
        AddChild(_testerMarker);
        // --frames is parsed as a 64-bit frame count into _quitAt.
        if (args.TryGetValue("frames", out string? framesText))
            _quitAt = long.Parse(framesText, System.Globalization.CultureInfo.InvariantCulture);
        StartSoak();
        // The background-pause node is left out for runs driven by frames, script, shots or soak.
        // Its Active flag comes from the pause-in-background option.
        if (!args.ContainsKey("frames") && !args.ContainsKey("script") && !args.ContainsKey("shots") && !args.ContainsKey("soak"))
            AddChild(_focusPause = new FocusPause { Active = HostOptions.State.PauseInBackground });
        // ROM lookup order: --rom, then the SF2_ROM environment variable, the web upload, the
        // Android request, the remembered path, the files next to the program, and last the
        // chooser. The first source that yields a ROM returns at once.
        string? romPath = args.GetValueOrDefault("rom") ?? Environment.GetEnvironmentVariable("SF2_ROM");
        if (romPath != null)
        {
            StartWithRom(romPath);
            return;
        }
        // No chooser exists on the web: the player brings the ROM in the page.
        if (OS.HasFeature("web"))
        {
            AskForWebRom();
            return;
        }
        if (OS.GetName() == "Android")
        {
            AskForAndroidRom();
            return;
        }
        RomLocator locator = new(args);
        _locator = locator;
        // The ROM remembered on this machine, then the files next to the
        // program, then the chooser.
        if (locator.Remembered() is { } remembered)
        {
            // A remembered path is used only if it still exists and passes IsSupported. Otherwise
            // the search moves on to the files next to the program, and the stale entry is only
            // reported.
            if (!File.Exists(remembered)) GD.Print($"ROM: the remembered ROM is gone: {remembered}");
            else if (RomContent.IsSupported(remembered)) { GD.Print($"ROM: remembered {remembered}"); StartWithRom(remembered); return; }
            else GD.Print($"ROM: rejected {remembered} (remembered): not Shining Force II (USA).");
        }
        // The first supported file next to the program is remembered before it starts; rejected
        // files are only logged.
        foreach (string path in locator.FilesNextToProgram())
            if (RomContent.IsSupported(path)) { locator.Remember(path); GD.Print($"ROM: found next to the program: {path}"); StartWithRom(path); return; }
            else GD.Print($"ROM: rejected {path}: not Shining Force II (USA).");
        // No match anywhere: ask.
        AskForRom();
    }

    /// <summary>
    /// Checks the engine's full argument list rather than the parsed user arguments, because the
    /// flag can sit outside the user section.
    /// </summary>
    static bool FixedFpsRun()
    {
        // Both spellings of the option: `--fixed-fps Hz` as its own argument
        // and the inline `--fixed-fps=Hz` form.
        static bool Named(string argument) =>
            argument == "--fixed-fps" || argument.StartsWith("--fixed-fps=", StringComparison.Ordinal);
        // /proc/self/cmdline separates arguments with NUL bytes, so splitting on '\0' yields one
        // argument per entry. Where the file is absent the check returns false.
        if (Array.Exists(OS.GetCmdlineArgs(), Named)) return true;
        // The engine's arg parser may not pass the flag through, so the
        // process's own command line is read as well.
        try { return File.Exists("/proc/self/cmdline") && Array.Exists(File.ReadAllText("/proc/self/cmdline").Split('\0'), Named); }
        // A host that hides its command line is an ordinary run, not a
        // startup failure.
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Holds one content object at a time. Calling Content(3) twice loads once; a later Content(5)
    /// reloads and replaces it, so going back to 3 loads again. The tuple assigns both fields in
    /// order, and its second item is the fresh content.
    /// </summary>
    RomContent Content(int battle)
    {
        // Every battle shares one ROM, but the loaded content is per battle,
        // so the cache keys on its battle.
        return _content != null && _contentBattle == battle ? _content : (_contentBattle = battle, _content = RomContent.Load(_rom, battle)).Item2;
    }

    /// <summary>
    /// Reads the ROM file into bytes and continues in the byte overload.
    /// </summary>
    void StartWithRom(string romPath) => StartWithRom(RomContent.RomBytes(romPath));

    /// <summary>The same start from bytes already in memory: the web path, where
    /// the ROM arrives from the player's upload rather than a file picker.</summary>
    void StartWithRom(byte[] romBytes)
    {
        // The bytes are kept in _rom, which Content loads from. The ROM prompt label, if shown, is
        // removed now that a ROM is held.
        _rom = romBytes;
        _romNote?.QueueFree(); _romNote = null;
        // A sound test never builds a world.
        if (_args.TryGetValue("sound-test", out string? soundId))
        {
            StartSoundTest(soundId);
            return;
        }
        // Audio and touch controls are set up for every start except the sound test.
        StartAudio();
        ApplyTouch();
        // Starts are tested in a fixed order and the first match wins: shop or church, field,
        // marathon or flow, camp, story with continue, story with state, the title, and a single
        // battle last. For example, --marathon --camp 2 starts the marathon and ignores camp.
        if (_args.ContainsKey("shop") || _args.ContainsKey("church"))
        {
            StartServices();
            ParseScript(_args.GetValueOrDefault("script") ?? "");
            return;
        }
        if (_args.ContainsKey("field"))
        {
            StartFieldView();
            FieldMenuScreen.AutoText = _args.ContainsKey("auto-text");
            // The debug menu keys are set only if StartFieldView created a field screen.
            if (_fieldScreen != null) _fieldScreen.DebugMenuKeys = _args.ContainsKey("field-menu");
            // A field scenario authors its own input through the script actions.
            ParseScript(_args.GetValueOrDefault("script") ?? "");
            return;
        }
        if (_args.ContainsKey("marathon") || _args.ContainsKey("flow"))
        {
            StartMarathon();
            ParseScript(_args.GetValueOrDefault("script") ?? "");
            return;
        }
        if (_args.TryGetValue("camp", out string? camp))
        {
            // --camp N is parsed as an integer; a missing --camp-scenario is passed as null.
            StartCamp(int.Parse(camp, System.Globalization.CultureInfo.InvariantCulture), _args.GetValueOrDefault("camp-scenario"));
            ParseScript(_args.GetValueOrDefault("script") ?? "");
            return;
        }
        if (_args.ContainsKey("story") && _args.TryGetValue("continue", out string? storyFile))
        {
            StartStoryContinue(ProjectPath(storyFile));
            ParseScript(_args.GetValueOrDefault("script") ?? "");
            return;
        }
        if (_args.ContainsKey("story") && _args.TryGetValue("state", out string? stateFile))
        {
            StartStoryState(ProjectPath(stateFile));
            ParseScript(_args.GetValueOrDefault("script") ?? "");
            return;
        }
        // The title is reached by --title, by --story, or when ModeGiven finds no mode flag, so a
        // bare launch lands here. The intro plays unless --no-intro or --continue is set, and
        // marathon mode follows unless --story was given.
        if (_args.ContainsKey("title") || _args.ContainsKey("story") || !ModeGiven())
        {
            if (!_args.ContainsKey("no-intro") && !_args.ContainsKey("continue")) StartIntro(thenMarathon: !_args.ContainsKey("story"));
            else StartTitle(thenMarathon: !_args.ContainsKey("story"));
            ParseScript(_args.GetValueOrDefault("script") ?? "");
            return;
        }
        // Flags that ModeGiven counts but no branch above takes, such as --battle or --readonly,
        // end here. The start text goes with a flag saying whether --start was present at all.
        StartBattle(_battle, _args.GetValueOrDefault("start"), _args.ContainsKey("start"));
        ParseScript(_args.GetValueOrDefault("script") ?? "");
    }

    void StartMarathon()
    {
        if (_args.ContainsKey("flow")) GD.Print("FLOW: --flow is the debug alias for --marathon --auto (the retired battle-to-battle flow).");
        // The save path is --save resolved through ProjectPath, or the marathon default.
        _marathonSave = _args.TryGetValue("save", out string? save) ? ProjectPath(save) : MarathonHost.DefaultSavePath;
        _marathonLevel = _args.TryGetValue("marathon-level", out string? level) ? int.Parse(level, System.Globalization.CultureInfo.InvariantCulture) : null;
        RomContent content = Content(_battle);
        // Auto play is on for --auto or --flow.
        _marathonData = Perf.Time("marathon.data", () => MarathonHost.Data(content, _args.ContainsKey("auto") || _args.ContainsKey("flow")));
        // One --auto-text flag sets the static auto-text switch on all four screen classes.
        SessionView.AutoText = WitchScreen.AutoText = CampScreen.AutoText = ServiceScreen.AutoText = _args.ContainsKey("auto-text");
        if (_args.TryGetValue("continue", out string? file))
        {
            string path = ProjectPath(file);
            SaveDocument document = MarathonHost.Read(path);
            _marathon = MarathonSession.Continue(document.State, _marathonData);
            // A save whose schedule is finished stops audio and quits, since no battle or camp is
            // left to show.
            if (_marathon.Mode == GameMode.Finished) { GD.Print($"SF2 marathon: continued {path}, whose schedule is complete (won [{string.Join(",", _marathon.State.Marathon?.Won ?? [])}]); nothing left to play."); _audio?.Stop(); GetTree().Quit(); return; }
            MarathonProgress? mp = _marathon.State.Marathon;
            GD.Print($"SF2 marathon: continued {path} in {_marathon.Mode}, before battle {mp?.NextBattle}, won [{string.Join(",", mp?.Won ?? [])}], " +
                $"retries {mp?.Retries}, gold {_marathon.State.Saved.Gold}.");
            if (_marathon.Mode == GameMode.Battle)
            {
                // A battle suspend resumes on its saved battle number, or 1 if none was saved.
                // Loading that content replaces whatever the cache held for _battle.
                int battle = _marathon.State.Saved.Battle ?? 1;
                RomContent battleContent = Content(battle);
                SessionView resumed = new(_marathon.Battle!, battleContent.SceneTables, battleContent.BattleData, SceneMotionFor(battleContent), CutscenePortraits.For(battleContent));
                ShowBattle(battleContent, resumed, $"Marathon: battle {battle} resumed from the suspend.");
                return;
            }
            // A continued save in a mode other than Finished or Battle resumes at the marathon
            // camp.
            ShowMarathonCamp();
            return;
        }
        // Without --continue, the marathon begins at the title with marathon mode set.
        StartTitle(thenMarathon: true);
    }

    /// <summary>
    /// Lists the flags that pick a start other than the title; --title, --story and --field are not
    /// among them.
    /// </summary>
    bool ModeGiven() => _args.Keys.Any(k => k is "battle" or "church" or "start" or "readonly" or "marathon" or "continue" or "battle-test" or "preset-level" or "flow" or "camp" or "shop" or "sound-test");

    /// <summary>The ROM's own start: the Sega logos, then the intro scripts,
    /// then the title. Start at the logos skips straight to the title.</summary>
    void StartIntro(bool thenMarathon)
    {
        // Before any screen shows, a new game state is built with the run's seed, the new-game
        // setup runs, and the starting field is loaded at the placement's map and position. A
        // placement without a facing uses 3.
        RomContent content = Content(_battle);
        GameState state = MarathonHost.Empty(content.SessionData(), 1, _seed);
        NewGame.Run(state, content.BattleData);
        DebugField.Load(state, content, NewGame.StartPlacement.Map,
            NewGame.StartPlacement.X, NewGame.StartPlacement.Y, (byte)(NewGame.StartPlacement.Facing ?? 3));
        _logo = new SegaLogoScreen();
        AddChild(_logo);
        // Screenshots go to the logo only when --shots gave a non-empty value.
        _logo.Setup(content, _shots.Length > 0 ? _shots : null, skipped =>
        {
            // The callback detaches the logo and clears the field first. The pattern match makes a
            // repeated call do no second removal.
            if (_logo is { } done) { _logo = null; RemoveChild(done); done.QueueFree(); }
            if (skipped)
            {
                GD.Print("SF2 intro: Start at the SEGA logo skipped the intro as the ROM does, the title follows");
                StartTitle(thenMarathon);
                return;
            }
            StartIntroScripts(content, state, thenMarathon);
        }, _audio);
    }

    void StartIntroScripts(RomContent content, GameState state, bool thenMarathon)
    {
        _intro = new IntroScreen();
        AddChild(_intro);
        _intro.Setup(content, state, _shader, _shots.Length > 0 ? _shots : null, () =>
        {
            // Reading and clearing _intro before removal makes a second completion return at once,
            // so the title starts only once.
            IntroScreen? end = _intro; if (end == null) return; _intro = null;
            RemoveChild(end); end.QueueFree();
            StartTitle(thenMarathon);
        }, _audio);
        GD.Print("SF2 intro: playing the four scripts before the title (task H-08); Start skips to the title.");
    }

    void StartTitle(bool thenMarathon)
    {
        _marathonMode = thenMarathon;
        // --save wins; otherwise the default path follows the mode, marathon or story.
        _marathonSave = _args.TryGetValue("save", out string? save) ? ProjectPath(save) : _marathonMode ? MarathonHost.DefaultSavePath : StoryHost.DefaultSavePath;
        RomContent content = Content(_battle);
        // The witch speech is long: parse it when the title comes up,
        // not on the first Start press.
        Perf.Time("title.text", () => content.Text);
        // Any of --story, --marathon, --auto, --flow or --title-auto makes Start go straight to
        // the witch screen, as story when thenMarathon is false. Without them Start opens the mode
        // menu.
        bool autoWitch = _args.ContainsKey("story") || _args.ContainsKey("marathon") || _args.ContainsKey("auto") || _args.ContainsKey("flow") || _args.ContainsKey("title-auto");
        _title = new TitleScreen
        {
            OnStart = autoWitch ? () => OpenWitchScreen(!thenMarathon) : OpenModeMenu,
        };
        AddChild(_title);
        _title.Setup(content);
        // The music word is logged in hex. It plays only if audio was started, since _audio is
        // otherwise null.
        GD.Print($"MUSIC {MusicTitle:X4}");
        _audio?.Play(SoundCommand.FromWord(MusicTitle));
        // --auto/--flow/--title-auto start the title on their own.
        if (_args.ContainsKey("auto") || _args.ContainsKey("flow") || _args.ContainsKey("title-auto")) _autoStartAt = _frame + 30;
        GD.Print(autoWitch ? $"SF2 title: starting at the ROM's title screen ({(_marathonMode ? "marathon" : "story")} mode after the witch)."
            : $"SF2 title: starting at the ROM's title screen (Start opens the mode menu, cursor on {(HostOptions.State.StoryMode ? "story" : "marathon")}).");
    }

    void OpenModeMenu()
    {
        // Ignored without a title or while a menu is open, so a repeated Start press cannot stack
        // menus.
        if (_title == null || _menu != null) return;
        // On the web, what the page now says arrives here, before the menu shows.
        if (HostOptions.Platform.Web)
            foreach (OptionKey key in HostOptions.Refresh()) ApplyOption(key);
        // Choosing closes the menu and opens the witch screen, Back closes it and resumes the
        // title, and each changed option goes through ApplyOption.
        _menu = new StartMenu { Audio = _audio, OnChoose = ChooseMode, OnBack = BackToTitle,
            OnChanged = ApplyOption };
        AddChild(_menu);
        // The cursor starts on story or marathon according to the saved mode.
        _menu.Setup(Content(_battle), HostOptions.State.StoryMode);
    }

    void CloseModeMenu()
    {
        if (_menu == null) return;
        RemoveChild(_menu); _menu.QueueFree(); _menu = null;
    }

    void ChooseMode(bool story)
    {
        // The options are saved only when RememberMode returns true, and the menu closes before
        // the witch screen opens.
        if (HostOptions.State.RememberMode(story)) HostOptions.Save();
        CloseModeMenu(); OpenWitchScreen(story);
    }

    void BackToTitle()
    {
        CloseModeMenu();
        // The title is resumed only if it still exists.
        _title?.Resume();
    }
}
