/*
 * Moves the host from the title to a running game and keeps it moving between screens.
 * OpenWitchScreen replaces the title with the witch's screen and wires its callbacks. Those
 * callbacks start a new story or marathon game, continue the mode's save file, or run a single
 * demo battle. A story run builds a GameSession and hands it to a GameScreen, which keeps the
 * witch's panel up until its own picture shows. A marathon run builds a MarathonSession and
 * alternates between the camp screen and battle screens. The fields these methods share are
 * _marathonMode, _marathonSave, the cached _storyData and the sessions, all set from the
 * command-line options in _args.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Sound;
using SF2.Host.Audio;
using SF2.Host.Battle;
using SF2.Host.Camp;
using SF2.Host.Field;
using SF2.Host.Marathon;
using SF2.Host.Options;
using SF2.Host.Services;
using SF2.Host.Title;
using SF2.Import;
using Side = SF2.Core.Battle.Side;

namespace SF2.Host;

/**
 * The witch's screen, story and marathon starts, the camp, the ROM request
 * on Android and the web, audio and the on-screen controls.
 */
public partial class Main : Node2D, IGameFrameTick
{
    /**
     * The witch's screen the title opens: START, CONT. and DEMO, in story
     * or marathon mode.
     */
    private void OpenWitchScreen(bool story)
    {
        // Works only while the title is showing; once the title has been freed, a second call does
        // nothing.
        if (_title == null) return;
        // The mode is set first because the save callback, ContinueFromWitch and NewGameFromWitch
        // all read it later.
        _marathonMode = !story;
        // --save wins; otherwise each mode has its own default file. For example, story mode
        // without --save reads and writes StoryHost.DefaultSavePath.
        _marathonSave = _args.TryGetValue("save", out var s) ? ProjectPath(s)
            : story ? StoryHost.DefaultSavePath : MarathonHost.DefaultSavePath;
        RemoveChild(_title);
        _title.QueueFree();
        _title = null;
        var witchContent = Content(_battle);
        // Scripted runs (--auto or --flow) build the marathon data with base levels. The data is
        // rebuilt each time this screen opens.
        _marathonData = Perf.Time("witch.marathondata", () =>
            MarathonHost.Data(witchContent, baseLevels: _args.ContainsKey("auto") || _args.ContainsKey("flow")));
        // Story data is dropped in marathon mode; in story mode an earlier build is kept, so it is
        // not loaded twice.
        if (!story)
            _storyData = null;
        // Pending only when story mode still has no data; it drives the loading notice below and
        // is cleared by CloseWitchScreen.
        _storyPending = story && _storyData == null;
        // --auto-text steps the text of the battle, witch, camp, service and field menu screens.
        bool probe = _args.ContainsKey("auto-text");
        SessionView.AutoText = probe;
        WitchScreen.AutoText = probe;
        CampScreen.AutoText = probe;
        ServiceScreen.AutoText = probe;
        FieldMenuScreen.AutoText = probe;
        // --debug-log makes the witch's screen log its steps.
        WitchScreen.LogSteps = _args.ContainsKey("debug-log");
        var name = _args.GetValueOrDefault("name") ?? "BOWIE";
        // Parsed with the invariant culture; a value that is not a number makes int.Parse throw
        // before the range check.
        var difficulty = _args.TryGetValue("difficulty", out var d)
            ? int.Parse(d, CultureInfo.InvariantCulture) : 0;
        // Only 0 to 3 pass; for example --difficulty 4 stops the host with an ArgumentException.
        if (difficulty < 0 || difficulty > 3)
            throw new ArgumentException($"--difficulty {difficulty}: the witch offers 0 to 3.");
        GD.Print($"SF2 title: Start in {(story ? "story" : "marathon")} mode.");
        GD.Print($"MUSIC {MusicWitch:X4}");
        // With no audio service nothing plays; the MUSIC line is still logged.
        _audio?.Play(SoundCommand.FromWord(MusicWitch));
        _witch = new WitchScreen
        {
            Auto = _args.ContainsKey("auto") || _args.ContainsKey("flow"),
            HasSave = () => File.Exists(_marathonSave),
            OnSaveRequested = (state, romSlot) =>
            {
                // The screen's slot counts from 1, while MarathonHost counts from 0 and clamps to
                // 0..1. So slot 1 gives 0, slot 2 gives 1, and 3 or more still gives 1.
                MarathonHost.Slot = Math.Clamp(romSlot - 1, 0, 1);
                // Marathon mode writes the state the witch passes in; story mode ignores it and
                // writes _storySession instead.
                if (_marathonMode)
                    MarathonHost.Write(_marathonSave, state);
                else
                    WriteStorySave();
            },
            OnContinue = ContinueFromWitch,
            /* DEMO is not a host entry (the ROM's witch menu has START/CONT./
             * DEL./COPY): the host runs the selected battle as a demo. */
            OnBattleDemo = BattleDemoFromWitch,
            OnNewGame = NewGameFromWitch,
            StoryNewGame = story ? slot =>
            {
                // The 1-based slot becomes 0-based here. StoryData() builds the slow story data
                // only on the first new game. The session is kept in the field so NewGameFromWitch
                // can find it.
                _storySession = GameSession.Begin(
                    MarathonHost.Empty(_marathonData!.Battle, seed: _seed), StoryData(), slot - 1);
                return _storySession;
            } : null,
        };
        AddChild(_witch);
        // The witch's screen starts from an empty state seeded with _seed, in the selected
        // battle's content.
        Perf.Time("witch.setup", () =>
            _witch.Setup(witchContent, witchContent.BattleData,
                MarathonHost.Empty(_marathonData!.Battle, seed: _seed), name, difficulty));
        if (_storyPending) _witch.Notice = "Loading the game's data…";
    }

    /// <summary>
    /// The ??= caches the data: the first call builds it from the selected battle's content under a
    /// timer, and later calls reuse it.
    /// </summary>
    private GameSessionData StoryData() =>
        _storyData ??= Perf.Time("witch.sessiondata", () =>
            Content(_battle).GameSessionData(AutoBattle));

    /**
     * CONT.: the save file of the current mode. The game's state becomes the
     * host's: the run resumes beside the witch's screen.
     */
    private bool ContinueFromWitch()
    {
        // With no file, CONT. fails silently: no notice is set.
        if (!File.Exists(_marathonSave))
            return false;
        SaveDocument doc;
        // Only the listed exception kinds become a refusal notice; any other exception propagates.
        try { doc = MarathonHost.Read(_marathonSave); }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or NotSupportedException)
        { return RefuseContinue($"CONT. cannot read {Path.GetFileName(_marathonSave)}: {e.Message}"); }
        // Marathon and story saves sit side by side: the file's own shape names
        // its mode, and the witch's menu decides which the game is in.
        bool fileMarathon = doc.State.Marathon != null;
        // For example, a file with a Marathon record read in story mode is refused, and the witch
        // stays.
        if (fileMarathon != _marathonMode)
            return RefuseContinue(fileMarathon
                ? $"CONT. refused: {Path.GetFileName(_marathonSave)} holds a marathon game, and the game is in story mode (the title's menu chooses the mode)"
                : $"CONT. refused: {Path.GetFileName(_marathonSave)} holds a story game, and the game is in marathon mode (the title's menu chooses the mode)");
        // The slot comes from the file, so later saves go back into the slot that was continued.
        MarathonHost.Slot = doc.Slot;
        GD.Print($"SF2 witch: CONT. loads {_marathonSave} (slot {doc.Slot}, battle "
            + $"{doc.State.Saved.Battle?.ToString() ?? "none"}).");
        try
        {
            if (!_marathonMode)
            {
                // The content is picked by the saved battle, or battle 1 when the save names none.
                // It is built only if no data is cached yet.
                _storyData ??= Content(doc.State.Saved.Battle ?? 1).GameSessionData(AutoBattle);
                _storySession = GameSession.Continue(doc, _storyData);
                GD.Print(
                    $"SF2 story: continued {_marathonSave} in {_storySession.Mode}, " +
                    $"map {_storySession.State.Saved.Map}, gold {_storySession.State.Saved.Gold}.");
            }
            else
            {
                // _marathonData was set by OpenWitchScreen before the witch could offer CONT..
                _marathon = MarathonSession.Continue(doc.State, _marathonData!);
                var progress = _marathon.State.Marathon;
                GD.Print(
                    $"SF2 marathon: continued {_marathonSave} in {_marathon.Mode}, " +
                    $"before battle {progress?.NextBattle}, won [{string.Join(",", progress?.Won ?? Array.Empty<int>())}], " +
                    $"retries {progress?.Retries}, gold {_marathon.State.Saved.Gold}.");
            }
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or InvalidOperationException)
        {
            // Backed out: the witch stays, with the refused CONT..
            _storySession = null;
            // Both session fields are cleared so a half-made session is never used by a later
            // START or SAVE.
            _marathon = null;
            return RefuseContinue(
                $"CONT. refused: {Path.GetFileName(_marathonSave)} cannot be continued in this mode ({e.Message})");
        }
        // Story mode leaves the witch to be closed by the game screen; marathon mode closes it
        // here at once.
        if (!_marathonMode)
            StartStoryScreen();
        else
        {
            CloseWitchScreen();
            // A save suspended mid-battle reopens the battle view from the session's Battle, using
            // battle 0x01 when the state names none. Otherwise the camp opens.
            if (_marathon!.Mode == GameMode.Battle)
            {
                var battle = _marathon.State.Saved.Battle ?? 0x01;
                var battleContent = Content(battle);
                var session = new SessionView(
                    _marathon.Battle!, battleContent.SceneTables, battleContent.BattleData, SceneMotionFor(battleContent),
                    CutscenePortraits.For(battleContent));
                ShowBattle(battleContent, session, $"Marathon: battle {battle} resumed from the suspend.");
            }
            else ShowMarathonCamp();
        }
        // True tells the witch's screen that CONT. took over.
        return true;
    }

    /** The title screen's own CONT. refusal notice. */
    private bool RefuseContinue(string notice)
    {
        // With no witch showing, the notice only reaches the log. Returning false lets callers
        // return this call directly.
        if (_witch != null) _witch.Notice = notice;
        else GD.Print($"SF2 witch: {notice}");
        return false;
    }

    /** DEMO: the selected battle on its own. */
    private void BattleDemoFromWitch()
    {
        GD.Print($"SF2 witch: DEMO is the host's own entry (the ROM's witch menu has START/CONT./DEL./COPY): the single battle {_battle} demo.");
        // The witch closes first; the battle then starts without a session.
        CloseWitchScreen();
        StartBattle(_battle, null, false);
    }

    /** The story's own screen: its battles, camps and saves, shown above
     *  the witch's screen until it retires. */
    private void StartStoryScreen(bool newGameTextShown = false)
    {
        // Without a session, set by StoryNewGame, --continue, --state or CONT., nothing starts.
        if (_storySession == null) return;
        // Content follows the saved battle, falling back to the selected one.
        var storyContent = Content(_storySession.State.Saved.Battle ?? _battle);
        _storyData ??= storyContent.GameSessionData(AutoBattle);
        // RemoveOutgoingPicture is given only when a witch exists, so the game screen can close it
        // once its own picture is up.
        var g = (_gameScreen = new GameScreen
        {
            ShowBattleScreen = ShowBattleSession,
            RemoveBattleScreen = RemoveBattleScreen,
            RemoveOutgoingPicture = _witch != null ? CloseWitchScreen : null,
            ScrollShots = _scrollShots,
            Shots = _shots,
            DebugLose = _args.ContainsKey("debug-lose"),
            SprintEnabled = HostOptions.State.Sprint,
            M2StrengthFixture = _args.ContainsKey("m2-strength"),
            LogFinished = () => _quitAt = Math.Min(_quitAt, _frame + 2),
            StartView = _args.TryGetValue("camera", out var camera)
                ? camera.Split(',') is [var cx, var cy]
                    ? (int.Parse(cx, CultureInfo.InvariantCulture), int.Parse(cy, CultureInfo.InvariantCulture))
                    : null
                : null,
        });
        AddChild(g);
        // Retiring marks the witch as being replaced while both screens are children.
        if (_witch != null) _witch.Retiring = true;
        if (_args.TryGetValue("story-level", out var storyLevel))
        {
            var graftLevel = int.Parse(storyLevel, CultureInfo.InvariantCulture);

            // A zero or negative --story-level changes nothing.
            if (graftLevel > 0)
            {
                var battleData = storyContent.BattleData;

                // Each of the 30 combatant slots gains one LevelUp at a time until it reaches the
                // level. For example, a slot at level 3 with --story-level 5 gets two
                // applications.
                for (var slot = 0; slot < 30; slot++)

                    while (_storySession.State.Saved.Combatants[slot].Level < graftLevel)
                        LevelUp.Apply(_storySession.State.Saved, slot, battleData);

                // The force is recomputed after the levels change, before the game begins.
                ForceMembership.UpdateForce(_storySession.State.Saved);
                GD.Print($"STORY: debug party level {graftLevel} for the scripted run.");
            }
        }

        // BeginNewGame runs after the level graft, so the run starts with the raised party.
        Perf.Time("story.begin", () => g.BeginNewGame(
            storyContent, _shader!, _storySession, _marathonSave, _audio, _args.ContainsKey("auto-text"),
            newGameTextShown));
        /* --m2-log/--opening-log play a recorded opening log on the field,
         * with its walkers where given. */
        if (_args.TryGetValue("m2-log", out var log))
            g.PlayOpeningLog(ProjectPath(log), _shots.Length > 0 ? _shots : null,
                _args.TryGetValue("m2-walkers", out var walkers) ? ProjectPath(walkers) : null, display: true);
        else if (_args.TryGetValue("opening-log", out var opening))
            g.PlayOpeningLog(ProjectPath(opening), _shots.Length > 0 ? _shots : null,
                _args.TryGetValue("opening-walkers", out var op) ? ProjectPath(op) : null, display: false);
    }

    /** --continue <file>: the story game resumes its own save (GameSession.Continue). */
    private void StartStoryContinue(string path)
    {
        // Unlike CONT., a missing or unreadable file stops the host with an exception instead of
        // showing a notice.
        if (!File.Exists(path))
            throw new ArgumentException($"--continue {path}: no save there");
        var doc = MarathonHost.Read(path);
        var storyContent = Content(doc.State.Saved.Battle ?? _battle);
        // The data is always rebuilt here, replacing any cached copy.
        _storyData = storyContent.GameSessionData(AutoBattle);
        // Later SAVEs go back into the continued file.
        _marathonSave = path;
        _storySession = GameSession.Continue(doc, _storyData);
        GD.Print($"SF2 story: continued {path} in {_storySession.Mode}, map {_storySession.State.Saved.Map}, gold {_storySession.State.Saved.Gold}.");
        StartStoryScreen();
    }

    /** --state <file>: the host's own game-state snapshot, resumed. */
    private void StartStoryState(string path)
    {
        if (!File.Exists(path))
            throw new ArgumentException($"--state {path}: no state there");
        var state = GameStateJson.Read(path);
        // Without --save, saves keep going to whatever _marathonSave already held.
        if (_args.TryGetValue("save", out var save)) _marathonSave = ProjectPath(save);
        var storyContent = Content(state.Saved.Battle ?? _battle);
        _storyData = storyContent.GameSessionData(AutoBattle);
        _storySession = GameSession.Resume(state, _storyData);
        // The first field entity gives the logged position; FieldEntity.Empty stands in when the
        // state has no field.
        var field = _storySession.State.Field?.Entities[0] ?? FieldEntity.Empty;
        GD.Print($"SF2 story: state {path} resumed in {_storySession.Mode}, map "
            + $"{_storySession.State.Saved.Map} at ({field.X},{field.Y}), "
            + $"gold {_storySession.State.Saved.Gold}.");
        StartStoryScreen();
    }

    /** SAVE inside story mode: the run's state, into the mode's save file. */
    private void WriteStorySave()
    {
        // Does nothing until a story session exists.
        if (_storySession == null) return;
        Perf.Time("story.save", () => StoryHost.Write(_marathonSave, _storySession));
        GD.Print($"SF2 story: the new game is saved into {_marathonSave} (slot {_storySession.SaveSlot}).");
    }

    /// <summary>
    /// Same write to an explicit path; _marathonSave is left unchanged.
    /// </summary>
    private void WriteStorySave(string path)
    {
        if (_storySession == null) return;
        Perf.Time("story.save", () => StoryHost.Write(path, _storySession));
        GD.Print($"SF2 story: the run's state is saved into {path} (slot {_storySession.SaveSlot}, map {_storySession.State.Saved.Map}).");
    }

    /** The story's battle screen. */
    private BattleScreen ShowBattleSession(BattleSession battle, int battleNumber, string note)
    {
        var content = Content(battleNumber);
        var session = new SessionView(
            battle, content.SceneTables, content.BattleData, SceneMotionFor(content),
            CutscenePortraits.For(content));
        // _screen is read after ShowBattle; the flight-shot hook is attached only when it is
        // non-null.
        ShowBattle(content, session, note);
        /* --flight-shots <n>: the battle's first n frames are captured,
         * named by their age. */
        if (_args.TryGetValue("flight-shots", out var flightShots) && _screen != null)
        {
            var count = int.Parse(flightShots, CultureInfo.InvariantCulture);
            // Each captured frame is named f plus its age, for example f0, f1 and so on up to the
            // count.
            _screen.FlightShot = age => Shot($"f{age}");
            _screen.CaptureFlightFrames(count);
        }
        return _screen;
    }

    /** Takes the witch's panel down once the story's own screen shows. */
    private void CloseWitchScreen()
    {
        // Pending is cleared even when no witch is left to remove.
        _storyPending = false;
        if (_witch == null) return;
        RemoveChild(_witch);
        _witch.QueueFree();
        _witch = null;
    }

    /** Scripted runs (--auto, --flow) play the battles themselves. */
    private bool AutoBattle => _args.ContainsKey("auto") || _args.ContainsKey("flow");

    /** START a NEW GAME: the story's screen, or a marathon begun from the
     *  witch's state and saved at once. */
    private void NewGameFromWitch(GameState state, int slot)
    {
        // These are unbraced if/else statements. In story mode the session must already exist from
        // StoryNewGame; in marathon mode the else branch runs.
        if (!_marathonMode)

            if (_storySession == null)

                throw new InvalidOperationException("the story's new game finished without a session (the witch's StoryNewGame was not set)");
            else
            {
                GD.Print($"SF2 story: the new game's session is at map {state.Saved.Map}, gold {state.Saved.Gold}, slot {slot} ({_storySession.Mode}).");
                // True tells the story screen that the new-game text was already shown.
                StartStoryScreen(true);
            }
        else
        {
        CloseWitchScreen();
        // A debug starting level for the marathon's party.
        if (_marathonLevel is { } seedLevel)
        {
            var battleTables = _marathonData!.Battle.Battle;
            for (var slot2 = 0; slot2 < 30; slot2++)
                while (state.Saved.Combatants[slot2].Level < seedLevel)
                    LevelUp.Apply(state.Saved, slot2, battleTables);
            ForceMembership.UpdateForce(state.Saved);
            GD.Print($"MARATHON: debug party level {seedLevel} for the scripted run.");
        }
        // --marathon-fixture smoke: a reserve ally and an item to deposit.
        if (_args.GetValueOrDefault("marathon-fixture") == "smoke")
        {
            MarathonHost.SmokeFixture(state);
            GD.Print("MARATHON: debug fixture (a reserve ally and an item to deposit).");
        }
        // The marathon is begun and saved at once, so CONT. finds it even if the player quits at
        // the first camp.
        _marathon = MarathonSession.Begin(state, _marathonData);
        MarathonHost.Write(_marathonSave, _marathon.State);
        GD.Print($"SF2 marathon: new game begun, before battle {_marathon.State.Marathon?.NextBattle}; the save is {_marathonSave}.");
        ShowMarathonCamp();
        }
    }

    /** --camp <id> opens the marathon's camp for that battle without running
     *  it; --scenario <file> forces the scenario's rolls into the start. */
    private void StartCamp(int battle, string? scenario)
    {
        var campContent = Content(battle);
        // --camp builds its own marathon data for the given battle instead of the witch's.
        _marathonData = Perf.Time("camp.marathondata", () =>
            MarathonHost.Data(campContent, baseLevels: _args.ContainsKey("auto") || _args.ContainsKey("flow")));
        bool probe = _args.ContainsKey("auto-text");
        SessionView.AutoText = probe;
        WitchScreen.AutoText = probe;
        CampScreen.AutoText = probe;
        ServiceScreen.AutoText = probe;
        // The fixed seed 0x1234 makes every --camp start roll the same way for the same scenario.
        var saved = CampModel.Start(_marathonData.Battle, battle, seed: 0x1234, scenario: scenario);
        var state = new GameState
        {
            Saved = saved,
            EgressMap = 3,
            MessageSpeed = HostSettings.MessageSpeed,
            NoBattleMessages = HostSettings.NoBattleMessages,
            Marathon = new MarathonProgress
            {
                Schedule = "vanilla",
                NextBattle = battle,   // the camp follows the battle it serves
            },
        };
        // Continue rather than Begin, so the session opens at the camp with progress already
        // pointing at this battle.
        _marathon = MarathonSession.Continue(state, _marathonData);
        // Camp runs save to artifacts/camp-save.json, beside the project, not to the mode's
        // default file.
        _marathonSave = Path.GetFullPath(Path.Combine(
            ProjectSettings.GlobalizePath("res://"), "..", "artifacts", "camp-save.json"));
        GD.Print($"SF2 camp: battle {battle}{(scenario == null ? "" : $", scenario {scenario}")}, "
            + $"{state.Saved.SetFlags.Count(f => f is >= 0 and < 32)} joined allies, "
            + $"{state.Saved.CaravanItems.Length} storehouse items, gold {state.Saved.Gold}.");
        ShowMarathonCamp();
    }

    private void ShowMarathonCamp()
    {
        // Does nothing without a marathon session.
        if (_marathon == null) return;
        // Any battle screen is removed before the camp is added.
        RemoveBattleScreen();
        // The camp serves NextBattle, then the saved battle, then battle 1.
        var battle = _marathon.State.Marathon?.NextBattle ?? _marathon.State.Saved.Battle ?? 1;
        var battleContent = Content(battle);
        _campVisits++;
        _camp = new CampScreen
        {
            SavePath = _marathonSave,
            StartBattle = StartMarathonBattle,
        };
        AddChild(_camp);
        Perf.Time("camp.setup", () => _camp.Setup(battleContent, _marathon!, _shader!, _audio));
        // --camp-atlas writes the camp's world atlas to a project-relative path.
        if (_args.TryGetValue("camp-atlas", out var atlas))
            _camp.SaveWorldAtlas(ProjectPath(atlas));
    }

    /** The camp's READY: the marathon's next battle, against the party the
     *  screen leaves with. */
    private void StartMarathonBattle()
    {
        if (_marathon == null || _camp == null) return;
        // The camp's READY must have put the session into a battle; otherwise this throws.
        var battles = _marathon.Battle ?? throw new InvalidOperationException("the camp started no battle (the session is not in Battle)");
        // Battle 1 is the fallback when the battle state names no number.
        var battleContent = Content(battles.State.Battle ?? 1);
        var session = new SessionView(
            battles, battleContent.SceneTables, battleContent.BattleData, SceneMotionFor(battleContent),
            CutscenePortraits.For(battleContent));
        GD.Print($"SF2 marathon: battle {battles.State.Battle}, "
            + $"{battles.State.Combatants.Count(c => c.IsActive && c.Side == Side.Ally)} allies, "
            + $"gold {battles.State.Gold}.");
        ShowBattle(battleContent, session, $"Marathon: battle {battles.State.Battle}, the party carried over.");
    }

    private static string ProjectPath(string path) =>
        Path.IsPathRooted(path)
            ? Path.GetFullPath(path)
            : Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", path));

    /** Android has no ROM next to the executable: the player's own copy may
     *  already sit in the app's storage from an earlier run, otherwise the
     *  system file picker asks for it. */
    private void AskForAndroidRom()
    {
        // The stored copy is reused only when it exists and RomContent accepts it; otherwise the
        // picker asks again.
        if (Godot.FileAccess.FileExists(AndroidRomCopy) && RomContent.IsSupported(AndroidRomCopy))
        {
            GD.Print($"ROM: the copy the player's earlier choice made ({AndroidRomCopy}).");
            StartWithRom(RomContent.RomBytes(AndroidRomCopy));
            return;
        }
        AskForAndroidRomFile();
    }

    /** The system file picker; the chosen file is copied into the app's
     *  storage, or played from memory when it cannot be. */
    private void AskForAndroidRomFile()
    {
        ShowRomText(RomHelp + $"\n\nYour file is copied into the app's own storage ({AndroidRomCopy}) so it can be opened again.");
        GD.Print("ROM: Android has no ROM next to the program; the system file picker asks for the player's file.");
        // Without a native file dialog the player gets only the text saying where to put the file,
        // and no start is attempted.
        if (!DisplayServer.HasFeature(DisplayServer.Feature.NativeDialogFile))
        {
            GD.PrintErr("ROM: this build has no system file picker.");
            ShowRomText($"This build has no system file picker: put the ROM at {AndroidRomCopy}.\n\n" + RomHelp);
            return;
        }
        // The picker's result is handled through CallDeferred, so the start runs from the main
        // loop rather than inside the dialog's callback.
        var chosen = Callable.From<bool, string[], int>((ok, paths, _) =>
        {
            Callable.From(() =>
            {
                // A cancelled dialog or an empty choice ends the host with exit code 0.
                if (!ok || paths.Length == 0)
                {
                    GD.Print("ROM: no ROM chosen, the host exits.");
                    GetTree().Quit(0);
                    return;
                }
                var path = paths[0];
                byte[] bytes;
                // A rejected file shows its notice and reopens the picker. This repeats until a
                // file is accepted or the player cancels.
                try { bytes = RomContent.RomBytes(path); }
                catch (Exception e) when (e is IOException or InvalidDataException)
                {
                    GD.Print($"ROM: rejected {path}: {e.Message}");
                    ShowRomText($"That file is not Shining Force II (USA):\n{path}\n\n" + RomHelp);
                    AskForAndroidRomFile();
                    return;
                }
                // A failed copy is not fatal: the bytes already read are played from memory for
                // this run only.
                using (var copy = Godot.FileAccess.Open(AndroidRomCopy, Godot.FileAccess.ModeFlags.Write))
                {
                    if (copy == null)
                        GD.Print($"ROM: the ROM cannot be copied to {AndroidRomCopy} ({Godot.FileAccess.GetOpenError()}); playing it from memory this run.");
                    else
                    {
                        copy.StoreBuffer(bytes);
                        GD.Print($"ROM: chosen {path}, copied to {AndroidRomCopy}.");
                    }
                }
                StartWithRom(bytes);
            }).CallDeferred();
        });
        var error = DisplayServer.FileDialogShow("Choose your Shining Force II (USA) ROM", "", "", false,
            DisplayServer.FileDialogMode.OpenFile, new[] { "*.gen, *.md, *.bin" }, chosen);
        // A failure to open the picker is only logged; the help text stays on screen.
        if (error != Error.Ok)
            GD.Print($"ROM: the system file picker did not open ({error}).");
    }

    /** A browser has no filesystem: the page asks for the player's file. */
    private void AskForWebRom()
    {
        ShowRomText(RomHelp);
        GD.Print("ROM: a browser has no filesystem; the page asks for the player's file (pick or drop).");
        // Both outcomes are deferred to the main loop. A failure while starting ends the host with
        // exit code 1, and a rejection shows its reason above the help text.
        WebRom.Ask(romBytes =>
        {
            Callable.From(() =>
            {
                try { StartWithRom(romBytes); }
                catch (Exception e)
                {
                    GD.PrintErr($"SF2 host failed to start: {e.GetType().Name}: {e.Message}");
                    GetTree().Quit(1);
                }
            }).CallDeferred();
        }, reason =>
        {
            Callable.From(() =>
            {
                GD.Print($"ROM: rejected: {reason}");
                ShowRomText(reason + "\n\n" + RomHelp);
            }).CallDeferred();
        });
    }

    private void StartAudio()
    {
        _audio = new AudioService();
        AddChild(_audio);
        // Needs _rom already loaded; --mute is passed to the setup.
        _audio.Setup(_rom!, _args.ContainsKey("mute"));
        // Volume, gain and effects come from the saved options.
        _audio.Gain = OptionsState.Gain(HostOptions.State.Volume);
        _audio.EffectsOn = HostOptions.State.Effects;
    }

    /**
     * The on-screen buttons and pad: on or off as the options say, or, by
     * default, on a touchscreen device.
     */
    private void ApplyTouch()
    {
        var mode = HostOptions.State.Touch;
        var device = DisplayServer.IsTouchscreenAvailable();
        // Auto follows whether the device reports a touchscreen.
        bool want = mode switch { TouchMode.On => true, TouchMode.Off => false, _ => device };
        // Controls are created only when wanted and absent, and removed only when unwanted and
        // present, so repeated calls with no change do nothing.
        if (want && _touch == null)
        {
            _touch = new TouchControls();
            AddChild(_touch);
            _touch.Setup();
            // The logged reason is the touchscreen for Auto, then the --touch flag, otherwise the
            // options.
            GD.Print($"TOUCH: on-screen controls on ("
                + (device && mode == TouchMode.Auto ? "the device has a touchscreen"
                    : HostOptions.State.Flagged(OptionKey.Touch) ? "--touch" : "the options") + ").");
        }
        else if (!want && _touch != null)
        {
            RemoveChild(_touch);
            _touch.QueueFree();
            _touch = null;
            GD.Print("TOUCH: on-screen controls off.");
        }
    }
}
