using System.Globalization;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Services;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Script;
using SF2.Host.Audio;
using SF2.Host.Battle;
using SF2.Host.Field;
using SF2.Host.Marathon;
using SF2.Host.Services;
using Side = SF2.Core.Battle.Side;

namespace SF2.Host;

/// <summary>
/// The story mode's screen: one <see cref="GameSession"/> played through the screens that show
/// it. The field walks the session's steps and plays what they tell (its scenes, lines and yes/no
/// prompts) on a <see cref="FieldScriptPlayer"/>; the field menu opens on the field's own
/// <see cref="FieldMenuScreen"/>, and the church, the shop and the caravan on a
/// <see cref="ServiceScreen"/>, both answering the session; a battle the field starts goes to the
/// host's battle screen and, once finished, back to the field.
/// </summary>
public partial class GameScreen : Node2D, IGameFrameTick
{
    /// <summary>The church's and the shop's keepers' map sprites, whose dialogue properties name
    /// their portraits.</summary>
    private const int ChurchSprite = 192, ShopSprite = 193;

    /// <summary>Shows a battle of the session: the battle, its number and a note for the screen.</summary>
    public Func<BattleSession, int, string, BattleScreen>? ShowBattleScreen { get; init; }

    /// <summary>Takes the battle screen down.</summary>
    public Action? RemoveBattleScreen { get; init; }

    /// <summary>Takes the screen this one replaces down, once this one shows its first picture.</summary>
    public Action? RemoveOutgoingPicture { get; init; }

    /// <summary>An opening log (<see cref="PlayOpeningLog"/>) has played to its end.</summary>
    public Action? LogFinished { get; init; }

    /// <summary>The folder the field's scenes save their pictures in; empty for none.</summary>
    public string Shots { get; init; } = "";

    /// <summary>The folder the field's map scrolls save their frames in; empty for none.</summary>
    public string ScrollShots { get; init; } = "";

    /// <summary>Every battle is entered with the allies at 1 HP, so it is lost (--debug-lose).</summary>
    public bool DebugLose { get; init; }

    /// <summary>B held with a direction runs.</summary>
    public bool SprintEnabled { get; init; } = true;

    /// <summary>Every battle is fought at <see cref="M2Strength"/>, the recordings' fixed party.</summary>
    public bool M2StrengthFixture { get; init; }

    /// <summary>Where the field's view starts, in camera units, which <see cref="FieldScreen.PlaceView"/> takes (as
    /// --field's --camera gives them); null for the player's place.</summary>
    public (int X, int Y)? StartView { get; init; }

    /// <summary>The session this screen plays.</summary>
    public GameSession Session => _session;

    /// <summary>The screen up takes a press: the battle, the service, the field menu, or the field to walk on.</summary>
    public bool InputReady =>
        _battleScreen is { } battle ? battle.InputReady
        : _service is { } service ? service.InputReady
        : _menu is { } menu ? menu.InputReady
        : Walkable && _field!.InputReady;

    /// <summary>A press is awaited anywhere: what <see cref="InputReady"/> says, or a scene's prompt.</summary>
    public bool PressReady => InputReady || _script is { PressReady: true };

    /// <summary>The screen up is busy playing something out.</summary>
    public bool Busy => _battleScreen?.Busy ?? _field?.Busy ?? false;

    /// <summary>The screen up has nothing left moving.</summary>
    public bool Settled =>
        _battleScreen is { } battle ? battle.Settled
        : _service is { } service ? service.Settled
        : _menu is { } menu ? menu.Settled
        : _script is { } script ? !script.Running || script.PressReady
        : _field?.Settled ?? true;

    private RomContent _content = null!;
    private Shader _shader = null!;
    private GameSession _session = null!;
    private AudioService? _audio;
    private string _savePath = "";
    private bool _autoText;
    private FieldScreen? _field;
    private FieldScriptPlayer? _script;
    private ServiceScreen? _service;
    /// <summary>The field's menu screen while it runs a menu of the session, until the field has taken what it did.</summary>
    private FieldMenuScreen? _menu;
    private BattleScreen? _battleScreen;
    /// <summary>What opens once the playing scene ends: the service's events, from its first one.</summary>
    private (IReadOnlyList<GameEvent> Events, int First, GameState Before)? _serviceDue;
    /// <summary>The lines the scenes of this call showed, which the session repeats as plain lines after them.</summary>
    private readonly Queue<int> _sceneLines = new();
    private bool _outgoingRemoved;
    private long _frame;
    private int _steps, _scenes, _battles, _services, _saves;
    private OpeningLog? _log;

    /// <summary>The field walks: no battle, service or scene is up, and the session explores.</summary>
    private bool Walkable =>
        _field is { } walking && _battleScreen is null && _service is null && _script is null && _serviceDue is null
        && _session.Mode == GameMode.Field && !walking.MenuOpen;

    /// <summary>
    /// Starts playing <paramref name="session"/>, saving into <paramref name="savePath"/>. With
    /// <paramref name="newGameTextShown"/> the witch has already shown the new game's lines up to
    /// its save request, and only what follows it is played.
    /// </summary>
    public void BeginNewGame(RomContent content, Shader shader, GameSession session, string savePath, AudioService? audio,
        bool autoText, bool newGameTextShown)
    {
        _content = content;
        _shader = shader;
        _session = session;
        _savePath = savePath;
        _audio = audio;
        _autoText = autoText;
        var events = session.Events;
        var first = 0;
        if (newGameTextShown)
            for (var i = 0; i < events.Count; i++)
                if (events[i] is SaveRequested) first = i + 1;
        GD.Print($"SF2 story: the session begins in {session.Mode} on map {session.State.Saved.Map}, slot {session.SaveSlot}, " +
            $"{events.Count - first} events to play.");
        if (session.Mode == GameMode.Battle)
        {
            // A suspended battle goes straight back to the battle; the field follows it.
            StartBattle("Story: the battle resumed from the suspend.");
            return;
        }
        BuildField();
        Present(events.Skip(first).ToList());
    }

    /// <summary>A new field over the session's state, hooked to the session.</summary>
    private void BuildField()
    {
        if (_field is { } old)
        {
            RemoveChild(old);
            old.QueueFree();
        }
        _field = new FieldScreen { Audio = _audio, ScrollShots = ScrollShots, SprintEnabled = SprintEnabled };
        AddChild(_field);
        _field.SetupGame(_content, _session, _shader);
        _field.GameStep = Step;
        _field.GamePress = Press;
        _field.GameWalkable = () => Walkable;
        _field.GameArriving = () => _field?.PlayerArriving ?? false;
        // While a service or a battle is up, the pad's buttons are theirs.
        _field.GameOtherReader = () => _service is not null || _battleScreen is not null;
        if (StartView is { } view) _field.PlaceView(view.X, view.Y);
    }

    public void GameFrame()
    {
        _frame++;
        if (!_outgoingRemoved && (_field is not null || _battleScreen is not null))
        {
            // The screen this one replaces stays up until this one has drawn once.
            _outgoingRemoved = true;
            RemoveOutgoingPicture?.Invoke();
        }
        if (_battleScreen is not null)
        {
            TickBattle();
            return;
        }
        if (_service is { } service)
        {
            if (!service.Finished && PadInput.Command is { } command) service.Press(command);
            if (service.Finished) CloseService();
            return;
        }
        // The field menu has closed: the field takes what the session did and the events the menu did not show.
        if (_menu is { Open: false } menu)
        {
            _menu = null;
            Present(menu.Leftover);
        }
        // A scene the field's player refused (it has logged why) is closed as a finished one is.
        if (_script is { Running: false }) SceneDone();
        _log?.Tick();
    }

    /// <summary>A step on the field.</summary>
    private void Step(FieldDirection direction)
    {
        _field!.StepDirection = direction;
        _steps++;
        Call(() => _session.Step(direction));
    }

    /// <summary>A button on the field: C acts (talk, search, the menu when nothing is found), A opens the menu.</summary>
    private void Press(Command command)
    {
        if (!Walkable) return;
        switch (command)
        {
            case Command.Confirm:
                Call(_session.Interact);
                break;
            case Command.Info:
                Call(_session.OpenMenu);
                break;
        }
    }

    /// <summary>Runs a session call and plays what it told; a step the game has no port for is logged.</summary>
    private void Call(Func<IReadOnlyList<GameEvent>> call)
    {
        IReadOnlyList<GameEvent> events;
        try
        {
            events = call();
        }
        catch (NotSupportedException refused)
        {
            GD.Print($"STORY REFUSED: {refused.Message}");
            return;
        }
        Present(events);
    }

    /// <summary>
    /// Plays what the session told: its sounds, saves and facings at once, its scenes and lines on
    /// the field's script player, and then whatever the session asks or starts.
    /// </summary>
    private void Present(IReadOnlyList<GameEvent> events)
    {
        var pending = _session.Pending;
        // Lines that open a service or the field menu belong to its screen: the run of lines just
        // before its question.
        var end = events.Count;
        if (IsServiceQuestion(pending))
            while (end > 0 && events[end - 1] is MessageShown or SpeakerSet or SpeakerPortraitOpened or SaveRequested)
                end--;
        var declared = events.Take(end).OfType<MapEntitiesDeclared>().LastOrDefault();
        var script = Translate(events.Take(end));
        if (IsServiceQuestion(pending))
            _serviceDue = (events, end, GameStateCopy.Clone(_session.State));
        var shown = _session.Waiting ?? _session.State;
        if (script.Any(e => e is not FieldScreen.MapEntryTable) || pending is YesNoQuestion)
        {
            _field!.Adopt(shown, declared is not null, entry: declared, scene: true);
            PlayScene(script, pending as YesNoQuestion);
            return;
        }
        _field!.Adopt(shown, declared is not null, entry: declared);
        Turn(events);
        Next();
    }

    /// <summary>A question whose window is the service screen's or the field menu screen's.</summary>
    private static bool IsServiceQuestion(Question? question) =>
        question is DiamondMenuQuestion or MembersListQuestion or ShopScreenQuestion or EquipMenuQuestion;

    /// <summary>The session's events as the script player's, played sounds and saves taken out.</summary>
    private List<ScriptEvent> Translate(IEnumerable<GameEvent> events)
    {
        var script = new List<ScriptEvent>();
        foreach (var e in events)
            switch (e)
            {
                case MapScriptPlayed played:
                    script.AddRange(played.Events);
                    foreach (var line in played.Events)
                        if (line is DialogueShown or DialogueShownOpen)
                            _sceneLines.Enqueue(line is DialogueShown shown ? shown.Line : ((DialogueShownOpen)line).Line);
                    break;
                // The session repeats a scene's lines as plain lines after it; those are not shown twice.
                case MessageShown message when _sceneLines.TryPeek(out var line) && line == message.Line:
                    _sceneLines.Dequeue();
                    break;
                case MessageShown message:
                    script.Add(new MapEventLine(message.Line, message.Names,
                        message.Number is { } number ? (uint)number : null));
                    break;
                case SpeakerSet speaker:
                    script.Add(new MapSpeakerSet(speaker.Portrait, speaker.SpeechSfx));
                    break;
                case SpeakerPortraitOpened:
                    script.Add(new MapPortraitOpened());
                    break;
                case SpeakerPortraitClosed:
                    script.Add(new MapPortraitClosed());
                    break;
                case MessageWindowClosed or MessageDialogueClosed:
                    script.Add(new MapDialogueClosed());
                    break;
                case MessageSpeedChanged speed:
                    script.Add(new MessageSpeedSet(speed.Speed));
                    break;
                case MapEntitiesDeclared entry:
                    script.Add(new FieldScreen.MapEntryTable(entry));
                    break;
                case MapMusicPlayed music:
                    GD.Print($"MUSIC {music.Music.Command:X4}");
                    _audio?.Play(music.Music);
                    break;
                case SoundPlayed sound:
                    _audio?.Play(sound.Sound);
                    break;
                case SaveRequested:
                    Save();
                    break;
            }
        return script;
    }

    /// <summary>The entities the session turned, turned on the field's walk too.</summary>
    private void Turn(IReadOnlyList<GameEvent> events)
    {
        var roles = _session.State.Field?.Roles;
        foreach (var turned in events.OfType<EntityFacingTurned>())
        {
            var slot = turned.EntitySlot ?? (roles is null ? -1 : FieldScriptPlayer.SlotOrNone(roles, turned.Entity));
            if (slot >= 0) _field!.TurnSlot(slot, turned.Facing);
        }
    }

    /// <summary>Plays a scene of the session on the field; its yes/no answers go back to the session.</summary>
    private void PlayScene(IReadOnlyList<ScriptEvent> events, YesNoQuestion? pending)
    {
        _scenes++;
        _script = _field!.StartGameScript(_autoText, Shots, _field.DrawnAll());
        _script.SessionAnswer = SceneAnswered;
        _script.SessionDone = SceneDone;
        _script.Feed(events, pending, false);
    }

    private void SceneAnswered(Answer answer)
    {
        IReadOnlyList<GameEvent> events;
        try
        {
            events = _session.Answer(answer);
        }
        catch (NotSupportedException refused)
        {
            GD.Print($"STORY REFUSED: {refused.Message}");
            events = [];
        }
        var pending = _session.Pending;
        var end = events.Count;
        if (IsServiceQuestion(pending))
            while (end > 0 && events[end - 1] is MessageShown or SpeakerSet or SpeakerPortraitOpened or SaveRequested)
                end--;
        if (IsServiceQuestion(pending))
            _serviceDue = (events, end, GameStateCopy.Clone(_session.State));
        _script!.Feed(Translate(events.Take(end)), pending as YesNoQuestion, false);
        Turn(events);
    }

    private void SceneDone()
    {
        _field!.ClearGameScript();
        _script = null;
        _sceneLines.Clear();
        if (_session.State.Field is not null) _field.Adopt(_session.Waiting ?? _session.State);
        Next();
    }

    /// <summary>After a call has been shown: the service it opened, its battle, or its next question.</summary>
    private void Next()
    {
        if (_serviceDue is { } due)
        {
            _serviceDue = null;
            OpenService(due.Events, due.First, due.Before);
            return;
        }
        switch (_session.Mode)
        {
            case GameMode.Battle:
                StartBattle($"Story: battle {_session.Battle?.State.Battle} from the field.");
                break;
            case GameMode.Asking when _session.Pending is YesNoQuestion question:
                PlayScene([], question);
                break;
            case GameMode.Asking when _session.Pending is NameAllyQuestion name:
                // The field's naming keeps the name the ally has.
                var current = _session.State.Saved.Combatants[name.Ally].Name;
                GD.Print($"STORY: ally {name.Ally} keeps the name {current}.");
                Call(() => _session.Answer(new NameAllyAnswer(current)));
                break;
            case GameMode.Asking when IsServiceQuestion(_session.Pending):
                OpenService([], 0, GameStateCopy.Clone(_session.State));
                break;
            case GameMode.Finished:
                GD.Print($"STORY: the session has finished on map {_session.State.Saved.Map}.");
                break;
        }
    }

    /// <summary>
    /// The church, the shop or the caravan on the service screen over the field, and the field
    /// menu's questions on the field's own menu screen; either shows the events from
    /// <paramref name="first"/> on.
    /// </summary>
    private void OpenService(IReadOnlyList<GameEvent> events, int first, GameState before)
    {
        var menu = (_session.Pending as DiamondMenuQuestion)?.Menu;
        if (menu is not (DiamondMenu.Church or DiamondMenu.Shop or DiamondMenu.Caravan))
        {
            _menu = _field!.GameMenuScreen();
            _menu.Begin(new SessionMenuRun(_session) { Opened = events.Skip(first).ToList() });
            _services++;
            GD.Print($"STORY: the field menu opens on map {_session.State.Saved.Map}.");
            return;
        }
        var kind = menu == DiamondMenu.Church ? ServiceKind.Church : ServiceKind.Shop;
        int? portrait = null;
        if (menu is DiamondMenu.Church or DiamondMenu.Shop)
        {
            var sprite = kind == ServiceKind.Church ? ChurchSprite : ShopSprite;
            var property = _content.ServiceTables.MapspriteDialogueProperties.FirstOrDefault(
                p => p.Mapsprite == sprite, new MapspriteDialogueProperty(0, 255, 0));
            // 255 is no portrait.
            portrait = property.Portrait != 255 ? property.Portrait : null;
        }
        _service = new ServiceScreen { Audio = _audio, ZIndex = 1001 };
        AddChild(_service);
        _service.Save = state =>
        {
            MarathonHost.Write(_savePath, state, _session.SaveSlot);
            _saves++;
        };
        _service.SetupSession(_content, _session, kind, portrait, menu == DiamondMenu.Shop, before, events, first);
        _services++;
        GD.Print($"STORY: the {(menu is { } m ? m.ToString().ToLowerInvariant() : "field")} screen opens on map {_session.State.Saved.Map}.");
    }

    private void CloseService()
    {
        var service = _service!;
        GD.Print($"STORY: {service.Report()}");
        RemoveChild(service);
        service.QueueFree();
        _service = null;
        Present(service.Leftover);
    }

    /// <summary>The session's battle on the host's battle screen, the field put away under it.</summary>
    private void StartBattle(string note)
    {
        var battle = _session.Battle ?? throw new InvalidOperationException("the session started no battle");
        var number = battle.State.Battle ?? _session.State.Saved.Battle ?? 0;
        if (M2StrengthFixture)
        {
            M2Strength.Apply(battle.State, _content.SessionData().Items);
            note += $" Allies at {M2Strength.Note}.";
        }
        if (DebugLose)
        {
            foreach (var ally in battle.State.Combatants.Where(c => c.Side == Side.Ally && c.IsActive)) ally.Hp = 1;
            note += " Debug lose: every ally enters with 1 HP.";
        }
        if (_field is { } under)
        {
            under.Visible = false;
            under.ProcessMode = ProcessModeEnum.Disabled;
        }
        _battles++;
        _battleScreen = ShowBattleScreen?.Invoke(battle, number, note);
        GD.Print($"STORY: battle {number} begins ({note})");
    }

    /// <summary>A finished battle, once its screen has played out, ends in the session and the field returns.</summary>
    private void TickBattle()
    {
        if (_session.Battle is not { Phase: BattlePhase.Finished } battle || _battleScreen!.Busy) return;
        var events = _session.EndBattle();
        GD.Print($"STORY: battle {battle.State.Battle} {battle.Result}, now {_session.Mode} on map {_session.State.Saved.Map}.");
        RemoveBattleScreen?.Invoke();
        _battleScreen = null;
        if (_session.Mode == GameMode.Finished) return;
        // The battle's map replaced the field's: the field is built again over the session.
        BuildField();
        Present(events);
    }

    /// <summary>Suspends the running battle into the story's save: the state written.</summary>
    public GameState SuspendBattle()
    {
        var state = _session.SuspendBattle();
        MarathonHost.Write(_savePath, state, _session.SaveSlot);
        _saves++;
        return state;
    }

    /// <summary>The session's own save request: the game into the story's save.</summary>
    private void Save()
    {
        StoryHost.Write(_savePath, _session);
        _saves++;
        GD.Print($"STORY: saved into {_savePath} (slot {_session.SaveSlot}, map {_session.State.Saved.Map}).");
    }

    /// <summary>One line on the run.</summary>
    public string Report() =>
        $"map {_session.State.Saved.Map}, mode {_session.Mode}, {_frame} frames, {_steps} steps, {_scenes} scenes, " +
        $"{_battles} battles, {_services} services, {_saves} saves, gold {_session.State.Saved.Gold}" +
        (_field is { } shown ? $", {shown.GameCell()}" : "") +
        (_log is { } log ? $", opening log {log.Done}/{log.Count} commands" : "");

    /// <summary>
    /// Plays a recorded opening: the log's commands, one a line — "step DIRECTION", "face
    /// DIRECTION", "interact", "menu", "yes", "no" and "wait FRAMES", '#' starting a comment.
    /// <paramref name="walkers"/> places the recording's walkers ("SLOT X Y FACING" a line) on the
    /// field first. With <paramref name="display"/> the log plays on the screen as presses would;
    /// without, it runs straight through the session and the field shows where it ended.
    /// <paramref name="shots"/> takes a picture after each command played on screen.
    /// </summary>
    public void PlayOpeningLog(string path, string? shots, string? walkers, bool display)
    {
        if (walkers is not null) PlaceWalkers(walkers);
        _log = new OpeningLog(this, File.ReadAllLines(path), shots);
        GD.Print($"STORY LOG: {path}, {_log.Count} commands{(walkers is null ? "" : $", walkers {walkers}")}, {(display ? "shown" : "run through")}.");
        if (display) return;
        _log.RunThrough();
        BuildField();
        GD.Print($"STORY LOG: done at {_field!.GameCell()}, mode {_session.Mode}.");
        LogFinished?.Invoke();
    }

    /// <summary>The recording's walkers put where it had them, before the log plays.</summary>
    private void PlaceWalkers(string path)
    {
        var field = _session.State.Field ?? throw new InvalidOperationException("the walkers stand on a field, and the session has none");
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var v = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            if (v.Length != 4) throw new ArgumentException($"{path}: a walker is SLOT X Y FACING, not '{line}'");
            field.Entities[v[0]] = field.Entities[v[0]] with { X = v[1], Y = v[2], Facing = v[3] };
        }
        _field?.Adopt(_session.State);
    }

    /// <summary>A recorded opening's commands, played on the screen or through the session.</summary>
    private sealed class OpeningLog(GameScreen screen, string[] lines, string? shots)
    {
        private readonly string[] _commands = lines.Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#')).ToArray();
        private int _wait;

        /// <summary>The log's commands.</summary>
        public int Count => _commands.Length;

        /// <summary>The commands played so far.</summary>
        public int Done { get; private set; }

        /// <summary>One frame of the shown log: the next command once the screen takes it.</summary>
        public void Tick()
        {
            if (Done >= _commands.Length) return;
            if (_wait > 0)
            {
                _wait--;
                return;
            }
            var parts = _commands[Done].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "wait":
                    _wait = int.Parse(parts[1], CultureInfo.InvariantCulture);
                    break;
                case "yes" or "no":
                    if (screen._script is not { PromptReady: true } script) return;
                    // The prompt's cursor starts on Yes; No is one press to the right.
                    if (parts[0] == "no") script.Press(Command.Right);
                    script.Press(Command.Confirm);
                    break;
                default:
                    if (!screen.Walkable || !screen._field!.InputReady) return;
                    Play(parts);
                    break;
            }
            Done++;
            if (shots is { Length: > 0 })
            {
                Directory.CreateDirectory(shots);
                screen.GetViewport().GetTexture().GetImage().SavePng(Path.Combine(shots, $"log-{Done:D4}.png"));
            }
            if (Done == _commands.Length)
            {
                GD.Print($"STORY LOG: done at {screen._field?.GameCell()}, mode {screen._session.Mode}.");
                screen.LogFinished?.Invoke();
            }
        }

        /// <summary>The whole log against the session, no screen between the commands.</summary>
        public void RunThrough()
        {
            foreach (var command in _commands)
            {
                var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var session = screen._session;
                switch (parts[0])
                {
                    case "wait":
                        break;
                    case "yes" or "no":
                        session.Answer(new YesNoAnswer(parts[0] == "yes"));
                        break;
                    default:
                        var events = Run(session, parts);
                        GD.Print($"STORY LOG {Done + 1}: {command} -> {events.Count} events, map {session.State.Saved.Map}, mode {session.Mode}");
                        break;
                }
                Done++;
            }
        }

        private void Play(string[] parts) => screen.Call(() => Run(screen._session, parts));

        private static IReadOnlyList<GameEvent> Run(GameSession session, string[] parts) => parts[0] switch
        {
            "step" => session.Step(Direction(parts[1])),
            "face" => session.Face(Direction(parts[1])),
            "interact" => session.Interact(),
            "menu" => session.OpenMenu(),
            _ => throw new ArgumentException($"the opening log has no command '{string.Join(' ', parts)}'"),
        };

        private static FieldDirection Direction(string name) =>
            Enum.TryParse<FieldDirection>(name, ignoreCase: true, out var direction)
                ? direction
                : throw new ArgumentException($"the opening log names no direction '{name}'");
    }
}
