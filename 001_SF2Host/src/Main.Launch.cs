/*
 * Starts the host's launch modes from the command-line switches in _args: the ROM picker, a sound
 * test, a shop or church screen, a battle, a field view and a scripted scene on that field. Each
 * start method parses its switches with the invariant culture, builds or loads a game state,
 * applies any debug or fixture changes in a fixed order, then adds a screen node as a child, calls
 * its Setup and prints a summary. ApplyOption pushes one changed option to the clock, display,
 * audio or focus pause, or drops cached content. When no ROM is found, AskForRom opens a file
 * dialog and RomChosen either starts with the picked file or reopens the dialog. StartFieldScript
 * uses the _fieldScreen that StartFieldView creates just before calling it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using Godot.NativeInterop;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Data.Maps;
using SF2.Core.Data.Services;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Host.Audio;
using SF2.Host.Battle;
using SF2.Host.Field;
using SF2.Host.Services;
using SF2.Host.Title;
using Side = SF2.Core.Battle.Side;

namespace SF2.Host;

public partial class Main : Node2D, IGameFrameTick
{
    /// <summary>An option changed: apply the key that changed.</summary>
    void ApplyOption(SF2.Host.Options.OptionKey key)
    {
        // The shared options state is read once, and each case uses the one field its key names.
        var s = SF2.Host.Options.HostOptions.State;
        switch (key)
        {
            case SF2.Host.Options.OptionKey.Pacing:
                _clock.SetMode(s.Pacing);
                // A DisplayHz of zero or less is printed as "rate not reported" rather than as a
                // number.
                GD.Print($"SF2 pacing: {_clock.Describe()} (display {(_clock.DisplayHz > 0 ? $"{_clock.DisplayHz:F2} Hz" : "rate not reported")}; set in the options).");
                break;
            case SF2.Host.Options.OptionKey.Fullscreen:
            case SF2.Host.Options.OptionKey.WindowScale:
                SF2.Host.Options.HostOptions.ApplyDisplay();
                break;
            case SF2.Host.Options.OptionKey.Volume:
                // With no audio node yet, the new volume is not pushed here; Gain converts the
                // stored volume setting into the player's gain.
                if (_audio != null) _audio.Gain = SF2.Host.Options.OptionsState.Gain(s.Volume);
                break;
            case SF2.Host.Options.OptionKey.Effects:
                if (_audio != null) _audio.EffectsOn = s.Effects;
                break;
            case SF2.Host.Options.OptionKey.Touch:
                ApplyTouch();
                break;
            case SF2.Host.Options.OptionKey.PauseInBackground:
                if (_focusPause != null) _focusPause.Active = s.PauseInBackground;
                break;
            case SF2.Host.Options.OptionKey.TesterApples:
                // The tester-apples switch drops the three cached data objects and refreshes the
                // marker, if there is one.
                _content = null;
                _storyData = null;
                _marathonData = null;
                _testerMarker?.Refresh();
                break;
        }
    }

    /// <summary>No ROM found (or the one picked wasn't the game's): show the help, then the
    /// dialog - again after a wrong pick, with this same help. Cancelling the dialog quits.</summary>
    void AskForRom()
    {
        ShowRomText(RomHelp);
        GD.Print("ROM: no ROM found; the file dialog opens.");
        // the dialog as a native window of its own, on top of the game's
        GetTree().Root.GuiEmbedSubwindows = false;
        // Filesystem access lets the dialog browse the whole disk rather than the project's
        // resource paths, and OpenFile returns a single file.
        _picker = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenFile, Access = FileDialog.AccessEnum.Filesystem };
        _picker.Title = "Choose your Shining Force II (USA) ROM - Steam: SEGA Mega Drive & Genesis Classics/uncompressed ROMs";
        // Turning this off keeps the custom title instead of the title the open-file mode would
        // set.
        _picker.ModeOverridesTitle = false;
        _picker.AddFilter("*.gen, *.md, *.bin", "Mega Drive ROM (*.gen, *.md, *.bin)");
        // A picked file goes to RomChosen, and cancelling quits the tree, so the host never runs
        // on without a ROM.
        _picker.FileSelected += RomChosen;
        _picker.Canceled += () => { GD.Print("ROM: no ROM chosen, the host exits."); GetTree().Quit(); };
        AddChild(_picker);
        _picker.PopupCentered(new Vector2I(720, 520));
    }

    void RomChosen(string path)
    {
        // Only a file that RomContent accepts is remembered, if a locator exists, and used to
        // start.
        if (RomContent.IsSupported(path))
        {
            _locator?.Remember(path);
            GD.Print("ROM: chosen " + path);
            StartWithRom(path);
            return;
        }
        // not the game's ROM - say so and let them pick again
        GD.Print("ROM: rejected " + path + ": not Shining Force II (USA).");
        ShowRomText("That file is not Shining Force II (USA):\n" + path + "\n\n" + RomHelp);
        // RomChosen is hooked up only to _picker's FileSelected in AskForRom, so the picker exists
        // here.
        _picker!.Title = "That file is not Shining Force II (USA) - choose the game's ROM (.gen, .md, .bin)";
        // The reopen is deferred until after the current FileSelected signal has been handled, and
        // it keeps the same 720x520 size.
        Callable.From(() => _picker?.PopupCentered(new Vector2I(720, 520))).CallDeferred();
    }

    void ShowRomText(string text)
    {
        // The label is built once, on its own CanvasLayer so it draws above the scene; later calls
        // only replace its text.
        if (_romNote == null)
        {
            var layer = new CanvasLayer();
            AddChild(layer);
            _romNote = new Label { Position = new Vector2(8, 8), Size = new Vector2(240, 200), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            _romNote.AddThemeFontSizeOverride("font_size", 12);
            layer.AddChild(_romNote);
        }
        _romNote.Text = text;
    }

    /// <summary>The sound test (--sound-test N, decimal or 0x-hex): one song from the ROM.</summary>
    void StartSoundTest(string command)
    {
        // "0x1A" is parsed as hex and gives 26, and "26" gives 26 too; a value above 255 makes
        // byte.Parse throw an OverflowException, and text that is not a number throws a
        // FormatException.
        byte byt = command.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? byte.Parse(command[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : byte.Parse(command, CultureInfo.InvariantCulture);
        _soundTest = new SF2.Host.Audio.SoundTestScreen();
        AddChild(_soundTest);
        _soundTest.Setup(_rom, byt);
    }

    void StartServices()
    {
        var content = Content(_battle);
        var session = content.SessionData();
        // a preset party at battle level 20 (--services-level sets another)
        int svcLevel = _args.TryGetValue("services-level", out var lv) ? int.Parse(lv, CultureInfo.InvariantCulture) : 20;
        // The ROM's start state for _battle is built first, then the preset party replaces its
        // members at svcLevel.
        var battle = PartyPreset.Apply(BattleStart.FromRom(session, _battle, _seed), session, svcLevel);
        var state = new GameState { Saved = battle, MessageSpeed = 2, EgressMap = 3 };
        // With no --services-gold switch, the party starts with 5000 gold.
        state.Saved.Gold = _args.TryGetValue("services-gold", out var gv)
            ? uint.Parse(gv, CultureInfo.InvariantCulture) : 5000;
        // The presence of --church is enough to pick the church; its value is ignored.
        var kind = _args.ContainsKey("church") ? ServiceKind.Church : ServiceKind.Shop;
        int shopIndex = _args.TryGetValue("shop", out var sv) ? int.Parse(sv, CultureInfo.InvariantCulture) : 0;
        // With, say, 10 inventories, --shop 10 or --shop -1 throws and 0 to 9 are accepted.
        if (shopIndex < 0 || shopIndex >= content.ServiceTables.Shops.Length)
            throw new ArgumentException($"--shop {shopIndex}: there are {content.ServiceTables.Shops.Length} inventories (CURRENT_SHOP_INDEX 0-{content.ServiceTables.Shops.Length - 1}).");
        // the ally to revive (default: the last party member)
        var side = BattleParty.Members(state.Saved);
        // side[^1] is the last party member, so with no switch the last ally is the one killed for
        // the church.
        int deadAlly = _args.TryGetValue("services-dead", out var dv) ? int.Parse(dv, CultureInfo.InvariantCulture) : side[^1];
        // the church's Revive option needs a dead ally
        if (kind == ServiceKind.Church)
            state.Saved.Combatants[deadAlly].Hp = 0;
        // a scripted state (ServiceFixtures), applied after the plain switches
        if (_args.TryGetValue("services-fixture", out var fixture))
            ServiceFixtures.Apply(state, session, fixture);
        // The church and shop keepers' map sprites are looked up in the dialogue properties; the
        // fallback property has portrait 255, which the next line turns into no portrait.
        int sprite = kind == ServiceKind.Church ? 192 : 193;
        var prop = content.ServiceTables.MapspriteDialogueProperties.FirstOrDefault(
            p => p.Mapsprite == sprite, new MapspriteDialogueProperty(0, 255, 0));
        int? portrait = prop.Portrait == 255 ? null : prop.Portrait;
        bool autoText = _args.ContainsKey("auto-text");
        // AutoText is a static setting on both screen types, so it is set before the screen is
        // built.
        WitchScreen.AutoText = autoText;
        ServiceScreen.AutoText = autoText;
        _services = new ServiceScreen { Audio = _audio };
        AddChild(_services);
        // The last argument is true for a shop and false for the church.
        _services.Setup(content, state, kind, shopIndex, portrait, kind == ServiceKind.Shop);
        GD.Print("SF2 services: " + (kind == ServiceKind.Church ? "church" : $"shop {shopIndex} ({content.ServiceTables.Shops[shopIndex].Items.Length} items)") +
                 $", party at level {svcLevel}, gold {state.Saved.Gold}, portrait {(portrait.HasValue ? portrait.Value.ToString() : "none")}.");
    }

    /// <summary>The battle the --battle / --battle-test / --start-state switches name; the
    /// state's own battle number wins over the switch. --start-state replaces the fresh
    /// party with a captured BattleState (script-tester.md).</summary>
    void StartBattle(int battle, string? startPath, bool fromCaller = false)
    {
        // A loaded start state overrides the battle number passed in, both for content and for the
        // battle that is played.
        var external = startPath != null ? StartStateView.Load(startPath) : null;
        var content = Content(external?.State.Battle ?? battle);
        var session = content.SessionData();
        var start = external ?? new StartStateView(BattleStart.FromRom(session, battle, _seed), "the ROM");
        // The start state must carry a battle number; a null Battle throws here.
        int b = start.State.Battle!.Value;
        // the natural new-game start: battle 1 with no preset level
        bool battleTest = !_args.ContainsKey("battle-test") && !_args.ContainsKey("readonly") && !fromCaller;
        int? presetLevel = _args.TryGetValue("preset-level", out var pv) ? int.Parse(pv, CultureInfo.InvariantCulture) : null;
        bool natural = battleTest && b == 1 && presetLevel == null;
        // the party preset: every other battle, at --preset-level or the enemies' battle level
        bool preset = battleTest && !natural;
        // presetLvl is used only for the messages; Apply itself receives presetLevel, which stays
        // null unless --preset-level forces it.
        int presetLvl = preset ? presetLevel ?? PartyPreset.BattleLevel(session, b) : 0;
        var state = natural ? NaturalStart.UndoBattleTestOverride(start.State, session)
                  : preset ? PartyPreset.Apply(start.State, session, presetLevel)
                  : start.State;
        // the debug loadout: spells, items and 30 MP, granted after the party preset
        bool loadout = _args.ContainsKey("debug-loadout");
        // The loadout, skirmish, weak enemies and status are applied in this order, all after the
        // party has been chosen.
        if (loadout)
            DebugLoadout.Grant(state, session.Items);
        // the debug skirmish: three enemies placed next to the allies
        bool debugSkirmish = _args.ContainsKey("debug-skirmish");
        if (debugSkirmish)
            DebugSkirmish.Place(state);
        // 1-HP enemies on the field
        if (_args.ContainsKey("debug-weak-enemies"))
            DebugWeakEnemies.Weaken(state);
        // a status effect on the party
        if (_args.TryGetValue("debug-status", out var statusSpec))
            DebugStatus.Give(state, statusSpec);
        if (_args.TryGetValue("debug-region", out var regionN))   // a search area: flag 90 + N
            state.SetFlags = state.SetFlags.Append(90 + int.Parse(regionN, CultureInfo.InvariantCulture)).Distinct().Order().ToArray();
        IBattleView view;
        // A readonly run shows the loaded or ROM state directly without a session; otherwise a
        // BattleSession drives it, and battleTest both sets a flag and chooses between 3 and 0 in
        // the session options.
        if (!_args.ContainsKey("readonly"))
        {
            var session2 = new BattleSession(state, session, new BattleSessionOptions(EnemyPolicy.RefuseUntilAiPorted, content.AiPolicy(), new RomLevelUp(session.Battle), _args.ContainsKey("auto"), false, content.EnemyNames, battleTest, battleTest ? 3 : 0, ClassPriorityPolicy.Refuse));
            view = new SessionView(session2, content.SceneTables, content.BattleData, SceneMotionFor(content), CutscenePortraits.For(content));
        }
        else
            view = start;
        // The first line names exactly one of the four kinds of start, then each debug change in
        // effect adds its note, all joined with spaces.
        var lines = new List<string>();
        if (natural) lines.Add("Natural start: new game Bowie.");
        else if (preset) lines.Add($"Preset party: battle level {presetLvl}, weapons to match.");
        else if (external != null) lines.Add($"Start state: {Path.GetFileName(startPath!)}.");
        else lines.Add("Battle test start: the debug battle test's party.");
        // statusSpec is null when --debug-status is absent, because TryGetValue then leaves it at
        // its default.
        if (statusSpec != null) lines.Add("Debug status: the combatants have a status effect.");
        if (debugSkirmish) lines.Add("Debug skirmish: three enemies placed next to the allies.");
        if (_args.ContainsKey("debug-weak-enemies")) lines.Add("Debug weak enemies: every enemy on the field has 1 HP.");
        if (loadout) lines.Add("Debug loadout: spells, items and 30 MP granted.");
        var additionalInfo = string.Join(" ", lines);
        ShowBattle(content, view, additionalInfo);
        // --flight-shots N: screenshots of the first N frames of the flight
        if (_args.TryGetValue("flight-shots", out var flightShots) && _screen != null)
        {
            int shotFrames = int.Parse(flightShots, CultureInfo.InvariantCulture);
            // Each captured frame is saved under its age, so frame 0 becomes "f0".
            _screen.FlightShot = age => Shot($"f{age}");
            _screen.CaptureFlightFrames(shotFrames);
        }
        if (natural)
            GD.Print($"SF2 natural start: new game Bowie level {state.Combatants[0].Level}, {state.Combatants.Count(c => c.Side == Side.Ally && c.IsActive)} allies on the field.");
        if (preset)
            GD.Print($"SF2 preset: battle level {presetLvl} ({(presetLevel.HasValue ? "forced" : "from the enemies")}); " +
                     $"Bowie level {state.Combatants[0].Level} class {state.Combatants[0].Class}, {state.Combatants.Count(c => c.Side == Side.Ally && c.IsActive)} allies on the field.");
    }

    /// <summary>A field view (--field MAP X Y FACING): the party on a map cell facing a
    /// direction, with the --flags set; --field-state, --gold and --field-fixture shape the
    /// state, --state-out and --save-story write it, --camera places the view and
    /// --field-script plays a scene on it.</summary>
    void StartFieldView()
    {
        // The four numbers may be separated by commas, spaces or colons, so "3,10,12,2" and "3 10
        // 12 2" both parse.
        string[] p = _args["field"].Split(new[] { ',', ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 4) throw new ArgumentException($"--field needs MAP X Y FACING (four numbers), not '{_args["field"]}'.");
        int map = int.Parse(p[0], CultureInfo.InvariantCulture), x = int.Parse(p[1], CultureInfo.InvariantCulture),
            y = int.Parse(p[2], CultureInfo.InvariantCulture), facing = int.Parse(p[3], CultureInfo.InvariantCulture);
        // These checks reject maps above 78, cells outside 64x64 and facings outside 0 to 7 before
        // any state is built.
        if (map is < 0 or > 78) throw new ArgumentException($"--field {map}: there are maps 0 to 78.");
        if (x is < 0 or > 63 || y is < 0 or > 63) throw new ArgumentException($"--field cell ({x},{y}): a map is 64x64 cells.");
        if (facing is < 0 or > 7) throw new ArgumentException($"--field facing {facing}: a facing is 0 to 7 (sf2enums.asm:3123-3126).");
        // With no --flags switch, the empty string gives no flags; "5, 7" gives [5, 7] because
        // entries are trimmed.
        int[] flags = (_args.GetValueOrDefault("flags") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => int.Parse(f, CultureInfo.InvariantCulture)).ToArray();
        if (flags.Any(f => f is < 0 or > 1023)) throw new ArgumentException("--flags: game flags are 0 to 1023.");
        var content = Content(_battle);
        // A fresh state is always built first; --field-state may then replace it entirely.
        var state = DebugField.Build(content, map, x, y, facing, flags);
        // --field-state PATH: start from a captured state instead of a fresh build; it must be
        // on the map --field names
        if (_args.TryGetValue("field-state", out var fieldState))
        {
            state = GameStateJson.Read(ProjectPath(fieldState));
            // A loaded state is rejected unless it has a field and is on the map that --field
            // names.
            if (state.Field == null || state.Saved.Map != map)
                throw new ArgumentException($"--field-state {fieldState}: the state is on map {state.Saved.Map}{(state.Field == null ? " with no field" : "")}, --field names map {map}.");
        }
        // --gold N: the party's gold
        if (_args.TryGetValue("gold", out var goldTo))
            state.Saved.Gold = uint.Parse(goldTo, CultureInfo.InvariantCulture);
        // --field-fixture NAME: a named field-menu fixture
        if (_args.TryGetValue("field-fixture", out var fieldFixture))
            FieldMenuFixture.Apply(state, content.BattleData, fieldFixture);
        _fieldScreen = new FieldScreen { Audio = _audio, ScrollShots = _scrollShots };
        AddChild(_fieldScreen);
        _fieldScreen.Setup(content, state, _shader);
        GD.Print($"SF2 field: map {map} at ({x},{y}) facing {facing}, flags [{string.Join(",", state.Saved.SetFlags)}], " +
                 $"{state.Field!.Entities.Count(e => e.Present)} entities, {state.Field.Roles.Followers.Length} followers.");
        // --state-out PATH: write the field's state (script-tester.md); --save-story PATH: write
        // it as a story save; --camera T,R: place the view (with --camera-target and
        // --camera-scroll X,Y,W,H)
        if (_args.TryGetValue("state-out", out var stateOut))
        {
            string path = ProjectPath(stateOut);
            // The full path is resolved first, so a bare file name still yields a directory to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            GameStateJson.Write(state, path);
            GD.Print($"SF2 field: the state is written in {path} (map {state.Saved.Map} at ({x},{y}) facing {facing}).");
        }
        if (_args.TryGetValue("save-story", out var savePath))
        {
            string path = ProjectPath(savePath);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The captured save is serialized and then stamped with the current tester-apples
            // setting before it is written.
            File.WriteAllText(path, SF2.Host.Options.TesterApples.Stamp(SaveGame.Serialize(SaveGame.Capture(state, 0)), SF2.Host.Options.HostOptions.State.TesterApples));
            GD.Print($"SF2 field: the state is written as a story save in {path} (map {state.Saved.Map}, flags [{string.Join(",", state.Saved.SetFlags)}]).");
        }
        // --camera is used only when it has exactly two comma-separated parts; any other shape is
        // silently ignored.
        if (_args.TryGetValue("camera", out var camera) && camera.Split(',') is [var camT, var camR])
        {
            int tick = int.Parse(camT, CultureInfo.InvariantCulture), placement = int.Parse(camR, CultureInfo.InvariantCulture);
            int target = _args.TryGetValue("camera-target", out var camTarget) ? int.Parse(camTarget, CultureInfo.InvariantCulture) : 0;
            (int, int, int, int)? scroll = _args.TryGetValue("camera-scroll", out var camScroll) && camScroll.Split(',') is [var s0, var s1, var s2, var s3]
                ? (int.Parse(s0, CultureInfo.InvariantCulture), int.Parse(s1, CultureInfo.InvariantCulture), int.Parse(s2, CultureInfo.InvariantCulture), int.Parse(s3, CultureInfo.InvariantCulture))
                : null;
            _fieldScreen.PlaceView(tick, placement, target, scroll);
        }
        // --field-script ENTRY: decode one scene entry and play its script on the field
        if (_args.TryGetValue("field-script", out var entry))
            StartFieldScript(content, state, entry);
    }

    /// <summary>Decode a scene entry and play its script and cast on the field screen;
    /// --entry-portrait, --entry-source and --entry-actors shape its start.</summary>
    void StartFieldScript(RomContent content, GameState state, string entry)
    {
        var scene = content.Scene(entry);
        var set = scene.Set;
        var library = scene.Library;
        uint address = scene.Address;
        // a field without an area takes the one under its first entity
        state.Field!.Area ??= FieldArea.From(MapLayoutRules.AreaAt(content.FieldSections(state.Saved.Map).Areas, state.Field.Entities[0].X, state.Field.Entities[0].Y));
        var world = new FieldScriptWorld(state,
            library,
            null,
            ally =>
            {
                // Script command 1A cannot pick a sprite for an ally without a class, so that case
                // throws instead of guessing.
                int cls = state.Saved.Combatants[ally].Class
                    ?? throw new InvalidOperationException($"script command 1A asks for ally {ally}'s map sprite, and the combatant has no class (getallymapsprite.asm:41)");
                // The sprite choice may depend on game flags, which are checked against the saved
                // flag list.
                return content.CombatantSprites.ForAllyInBattle(ally, cls, flag => state.Saved.SetFlags.Contains(flag));
            },
            content.BattleData, content.FieldMapData, content.FieldActscriptAt, null);
        (int id, bool right, bool mirrored)? portrait = null;
        if (_args.TryGetValue("entry-portrait", out var ep))
        {
            string[] parts = ep.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // For example, "12,right" gives portrait 12, on the right and not mirrored.
            portrait = (int.Parse(parts[0], CultureInfo.InvariantCulture), parts.Contains("right"), parts.Contains("mirrored"));
        }
        // Any --entry-source value other than these five, or no value at all, leaves the source
        // null.
        ScriptEntry? source = _args.GetValueOrDefault("entry-source") switch
        {
            "init" => ScriptEntry.MapLoad,
            "zone" => ScriptEntry.ZoneEvent,
            "entity" or "area" or "item" => ScriptEntry.Interaction,
            _ => null,
        };
        IReadOnlyDictionary<int, ActorSnapshot>? actors = null;
        string? actorsNote = null;
        if (_args.TryGetValue("entry-actors", out var actorsFile))
        {
            string actorsPath = ProjectPath(actorsFile);
            // A scene with no line lookup reports -1 for every address, as the actscript lookup
            // does for an address it cannot find.
            Func<uint, int> sceneLine = scene.LineAt ?? (_ => -1);
            (actors, actorsNote) = EntryActorsFile.Read(actorsPath, content.FieldEntityActscripts.Program, library.Program,
                at => content.FieldActscriptAt(at)?.Line ?? -1, sceneLine);
        }
        // Screenshot frames are passed only when some were requested; an empty list becomes null.
        _fieldScreen!.StartScript(set, set.Entries["script"], world, _args.ContainsKey("auto-text"),
            _shots.Length > 0 ? _shots : null, scene.Inline, portrait, scene.UnknownNativeAddresses, source, actors, actorsNote);
        GD.Print($"SF2 field script: {entry} (0x{address:X}), {set.Segments.Count} segment(s), " +
                 $"{set.Segments.Sum(s => s.Lines.Count)} commands, auto text {_args.ContainsKey("auto-text")}.");
    }
}
