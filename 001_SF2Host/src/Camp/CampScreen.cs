/*
 * Runs the camp hub a player uses between battles: each game frame either passes pad presses to an
 * open shop or church screen, or advances the camp map, the sliding windows, the queued message
 * lines and any question the session is asking. Presses go, in order, to the open service screen,
 * then a message being typed, then the session's pending question, and only then to the hub list.
 * The hub list is rebuilt from the session's commands, and choosing an entry runs that command on
 * the session. Its events come back as messages to queue, a save to write or a child service
 * screen. Setup must run before the first frame, because the session, world and HUD fields are
 * only assigned there.
 */
using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Services;
using SF2.Core.Game;
using SF2.Core.Game.Marathon;
using SF2.Core.Game.Rules;
using SF2.Core.Text;
using SF2.Host.Audio;
using SF2.Host.Battle;
using SF2.Host.Marathon;
using SF2.Host.Services;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Side = SF2.Core.Battle.Side;
using TileSet = SF2.Core.Data.Graphics.TileSet;

namespace SF2.Host.Camp;

/// <summary>
/// The camp as something a player can play: a hub of the shops opened today,
/// the church, battle, save, and the caravan, drawn over the camp's map.
/// One frame per tick, so the hub can be driven from a script exactly as a
/// person does.
/// </summary>
public partial class CampScreen : QuestionScreen, IGameFrameTick
{
    /// <summary>
    /// Top tile rows of the hub and note windows; each window is also given row 29 as its other
    /// slide position.
    /// </summary>
    private const int HubY = 8;
    private const int NoteY = 20;

    /// <summary>
    /// Read once when the type is first used; only the exact value "1" turns on the CAMPLOG prints.
    /// </summary>
    private static readonly bool CampLog = System.Environment.GetEnvironmentVariable("SF2_CAMP_LOG") == "1";

    /// <summary>
    /// The input loop stops at the first pressed action in this order; A gives Info, B gives Cancel
    /// and C gives Confirm.
    /// </summary>
    private static readonly (string, Command)[] ActionCommands =
    {
        ("sf2_up", Command.Up),
        ("sf2_down", Command.Down),
        ("sf2_left", Command.Left),
        ("sf2_right", Command.Right),
        ("sf2_a", Command.Info),
        ("sf2_b", Command.Cancel),
        ("sf2_c", Command.Confirm),
    };

    /// <summary>
    /// The note window's size comes from these lines: the longest line plus 4 tiles wide, and 2
    /// rows per line plus 1 tall.
    /// </summary>
    private static readonly string[] CampNote =
    {
        "THIS CAMP IS A PREVIEW.",
        "THE GAME'S HEADQUARTERS",
        "COMES IN A LATER BUILD.",
    };

    /// The save the player is saving to.
    public string SavePath { get; set; } = "artifacts/camp-save.json";

    /// The game moving on to the battle the player picked.
    public Action? StartBattle { get; set; }
    /// The battle the plan fights next.
    public int Battle => State.Marathon?.NextBattle ?? 0;

    /// <summary>
    /// Read through the session each time, so the camp always shows the state the session's
    /// commands have changed.
    /// </summary>
    protected override GameState State => _session.State;

    /// <summary>
    /// Only used by Report, to give frames per second and milliseconds per frame.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StickLatch _stick = new();
    /// <summary>
    /// Assigned in Setup; these fields are not usable before it.
    /// </summary>
    private MarathonSession _session = null!;
    private AudioService? _audio;
    private Node2D _hud = null!;
    private CampWorld _world = null!;
    /// A field service the camp opened, running as the screen: the shop or
    /// the church.  Null while the hub itself is up.
    private ServiceScreen? _external;
    /// <summary>
    /// Index into HubEntries; the last entry is always SAVE.
    /// </summary>
    private int _hubSelection;
    /// The service running is the caravan.
    private bool _inCaravan;
    /// <summary>
    /// True from EnterService until CommitService runs, which happens once the session stops asking
    /// and every queued message has been shown.
    /// </summary>
    private bool _inService; // a service run through the camp's own windows
    public int ServicesOpened { get; private set; }
    public int ActionsMade { get; private set; }
    public int MessagesShown { get; private set; }
    public int QuestionsAsked { get; private set; }
    public int SavesMade { get; private set; }
    public int CaravanOpened { get; private set; }
    public int CaravanClosed { get; private set; }
    public bool NextBattleRequested { get; private set; }
    public bool Quitting { get; set; }
    /// <summary>
    /// Lines waiting to be typed; CampFrame starts the next one only after the current message has
    /// finished.
    /// </summary>
    private readonly Queue<MessageShown> _messages = new();
    /// <summary>
    /// Cached picker, plus the comma-joined shop ids it was built for; Picker rebuilds it when that
    /// list changes.
    /// </summary>
    private CampShopPicker? _picker;
    private string _pickerKey = "";
    /// Bumps when what the hub shows changed, so the window is remade then.
    private int _hubRevision;
    private IReadOnlyList<HubEntry>? _hubEntries;
    private ImageTexture? _hubWindow;
    /// <summary>
    /// These hold what the cached hub picture was drawn from; DrawHub remakes the picture when any
    /// of them differs from the live value.
    /// </summary>
    private int _hubRevisionShown = -1;
    private int _hubSelectionShown = -1;
    private int _hubWidthShown;
    private int _hubXShown;
    private uint _hubGoldShown = uint.MaxValue;
    private bool _hubWasInHub;

    /// <summary>
    /// Only reports the camp's own slides; while a service screen runs, the camp counts as not
    /// busy.
    /// </summary>
    public bool Busy => _external is null && _slides.Busy;
    public bool InputReady => _external?.InputReady ?? !_slides.Busy;
    /// <summary>
    /// With no service screen open, the camp is settled only when no window is sliding, no line is
    /// showing or typing and no line is waiting.
    /// </summary>
    public bool Settled => _external?.Settled
        ?? (!_slides.Busy && _message is null && !Typing && _messages.Count == 0);
    public bool HubOpen => _inHub;
    /// <summary>
    /// The hub is up only when no service screen is open, no in-camp service runs and the session
    /// is not asking anything.
    /// </summary>
    private bool _inHub => _external is null && !_inService && _session.Mode != GameMode.Asking;

    /// <summary>
    /// Tile rectangles as (x, y, width, height), recorded when drawn and printed by Report.
    /// </summary>
    public (int, int, int, int) HubWindow { get; private set; }
    public (int, int, int, int) NoteWindow { get; private set; }

    /// Plays a sound command by its word.
    protected override void HostSound(int word)
    {
        if (CampLog) GD.Print($"CAMPLOG sound {word}");
        _audio?.Play(SF2.Core.Sound.SoundCommand.FromWord(word));
    }

    /// <summary>
    /// HubEntries always ends with SAVE, so the Max and First calls always have an entry to work
    /// on.
    /// </summary>
    public string Report()
    {
        var entries = HubEntries();
        var width = entries.Max(entry => entry.Label.Length);
        var widest = entries.First(entry => entry.Label.Length == width).Label;
        // Rates divide by at least one second and at least one frame. For example, 30 frames after
        // 0.5 s are reported as 30.0 frames/s, not 60.
        return $"CAMP: {_tick} frames in {_clock.Elapsed.TotalSeconds:F1} s " +
               $"({_tick / Math.Max(1.0, _clock.Elapsed.TotalSeconds):F1} frames/s, " +
               $"{1000.0 * _clock.Elapsed.TotalSeconds / Math.Max(1, _tick):F2} ms/frame), " +
               $"world camera ({_world.Camera.Item1:F0},{_world.Camera.Item2:F0}) of " +
               $"({_world.WorldWidth},{_world.WorldHeight}), " +
               $"{_world.TexturesHeld} map pictures ({_world.PeakTextures} peak, " +
               $"{_world.TexturesAtWidest} at the widest zoom), zoom {_world.Zoom:F2}x\n" +
               $"CAMP WINDOWS: hub {HubWindow.Item3}x{HubWindow.Item4} at " +
               $"({HubWindow.Item1},{HubWindow.Item2}) for {entries.Count} entries " +
               $"widest \"{widest}\" gold {State.Saved.Gold}; " +
               $"note {NoteWindow.Item3}x{NoteWindow.Item4} at " +
               $"({NoteWindow.Item1},{NoteWindow.Item2})";
    }

    public void SaveWorldAtlas(string path) => _world.SaveAtlas(path);

    /// <summary>
    /// The key is the comma-joined ids of the OpenShop commands, for example "3,5". If the session
    /// later offers only shop 3, the key becomes "3" and a new picker replaces the old one,
    /// together with its cycle positions.
    /// </summary>
    private CampShopPicker Picker()
    {
        var commands = _session.Commands;
        var shops = string.Join(",", commands.OfType<OpenShop>().Select(shop => shop.Shop));
        if (_picker is null || shops != _pickerKey)
        {
            _picker = new CampShopPicker(commands, _session.Schedule);
            _pickerKey = shops;
        }
        return _picker;
    }

    /// Forgets the shop picker and everything remade from it: after a service
    /// closed, the camp has to redraw from what it did.
    private void ResetShopPicker()
    {
        // Bumping the revision makes DrawHub rebuild the hub picture on the next draw.
        Picker().Reset();
        _hubRevision++;
    }

    /// <summary>
    /// Builds the hub list in the session's command order. A shop's kind comes from the schedule;
    /// First throws if the shop is not scheduled.
    /// </summary>
    private IReadOnlyList<HubEntry> HubEntries()
    {
        var entries = new List<HubEntry>();
        var picker = Picker();
        var width = picker.LongestLabel();
        var kinds = new HashSet<MarathonShopKind>();
        foreach (var command in _session.Commands)
            switch (command)
            {
                case OpenShop open:
                    var kind = _session.Schedule.Shops.First(shop => shop.Shop == open.Shop).Kind;
                    // Only the first shop of each kind adds an entry, so two shops of one kind
                    // share a single row. The player cycles between them with Left and Right, and
                    // the row's label and command come from the picker.
                    if (kinds.Add(kind)) entries.Add(new HubEntry(
                        picker.Label(kind, width), picker.Command(kind), kind));
                    break;
                case OpenCaravan: entries.Add(new HubEntry("CARAVAN", command)); break;
                case OpenChurch: entries.Add(new HubEntry("CHURCH", command)); break;
                case FightBattle: entries.Add(new HubEntry($"BATTLE {Battle}", command)); break;
                case SkipBattle: entries.Add(new HubEntry("SKIP BATTLE", command)); break;
                // Any command without a label here stops the camp instead of being left off the
                // list.
                default:
                    throw new NotSupportedException(
                        $"the camp has no label for {command.GetType().Name}");
            }
        // SAVE carries no command, and OpenHubEntry treats a null command as the save entry.
        entries.Add(new HubEntry("SAVE", null));
        return entries;
    }

    private sealed record HubEntry(
        string Label,
        CampCommand? Command,
        MarathonShopKind? ShopKind = null);

    /// <summary>
    /// The map world is added as a child before the HUD layer is made. WarmWindows then builds the
    /// hub and note pictures before the first draw.
    /// </summary>
    public void Setup(RomContent content, MarathonSession session, Shader shader, AudioService audio)
    {
        _content = content;
        _session = session;
        _audio = audio;
        _memberSource = new MemberScreenSource(content, () => State.Saved);
        _slides.OnWindowMoved = (int word) => HostSound(word);
        _world = new CampWorld(content, shader,
            flag => State.Saved.SetFlags.Contains(flag));
        AddChild(_world);
        _hud = ScreenLayers.Hud(this, DrawHud);
        InstallIconSource();
        WarmWindows();
        HostSound(253);
        HostSound(39);
        // Set flags from 0 to 31 are counted as joined allies in this startup line.
        GD.Print($"SF2 camp: before battle {Battle}, {State.Saved.SetFlags.Count(f => f is >= 0 and < 32)} " +
            $"joined allies, {State.Saved.CaravanItems.Length} storehouse items, gold {State.Saved.Gold}, " +
            $"commands {string.Join(",", _session.Commands)}.");
    }

    /// <summary>
    /// The finally block ends the timing even when CampFrame throws.
    /// </summary>
    public void GameFrame()
    {
        var start = Perf.Start();
        try
        {
            CampFrame();
        }
        finally
        {
            Perf.End("camp.physics", start);
        }
    }

    private void CampFrame()
    {
        // While a service screen runs, the camp's own tick, map, slides and messages all stand
        // still.
        if (_external is not null)
        {
            // As under the story's screen, the player's presses go to the service (SetupSession reads no pad).
            if (!_external.Finished && PadInput.Command is { } command) _external.Press(command);
            // A finished service screen is removed and freed, and the shop picker is reset so the
            // hub is redrawn from what the service did.
            if (_external.Finished)
            {
                GD.Print("CAMP: " + _external.Report());
                RemoveChild(_external);
                _external.QueueFree();
                _external = null;
                ResetShopPicker();
            }
            _hud.QueueRedraw();
            return;
        }
        _tick++;
        PadInput.WindowHidingOff = true;
        _world.Frame();
        _slides.Frame(false);
        TickMessage();
        // At most one new line starts per frame, and only once the previous one has closed.
        if (_message is null && _messages.Count > 0)
            BeginMessage(_messages.Dequeue());
        // Once every line is done, a finished in-camp service is committed. Otherwise any question
        // the session has pending is prepared.
        if (_message is null && _messages.Count == 0)
        {
            if (_inService && _session.Mode != GameMode.Asking)
                CommitService();
            else
                SettleQuestion();
        }
        TickBlink();
        _hud.QueueRedraw();
    }

    /// <summary>
    /// Ignored while a service screen runs, because CampFrame already forwards the pad's command to
    /// it.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (_external is not null) return;
        _stick.Accept(@event, null);
        // Start acts as Confirm only on the bare hub, with no line showing and no question open.
        if (@event.IsActionPressed("sf2_start") && _inHub && _message is null && _question is null)
        {
            Press(Command.Confirm);
            return;
        }
        foreach (var (action, command) in ActionCommands)
        {
            if (!@event.IsActionPressed(action, true)) continue;
            if (!_stick.Accept(@event, action)) return;
            // Key repeats are dropped for any command whose enum value is above Right.
            if (@event is InputEventKey key && key.Echo && command > Command.Right) return;
            Press(command);
            return;
        }
    }

    /// <summary>
    /// Quitting blocks every press. A press while windows slide is dropped, and any accepted press
    /// clears the notice line.
    /// </summary>
    public void Press(Command command)
    {
        if (Quitting) return;
        if (CampLog)
            GD.Print($"CAMPLOG press {command} slides {_slides.Busy} message {_message?.Line.ToString() ?? "-"} " +
                $"pending {_session.Pending?.GetType().Name ?? "-"}");
        if (_external is not null)
        {
            _external.Press(command);
            return;
        }
        if (_slides.Busy) return;
        _notice.Clear();
        if (_message is not null)
        {
            PressMessage(command);
            return;
        }
        if (!_inHub && _session.Mode == GameMode.Asking && _session.Pending is { } pending)
        {
            // A pending question that the base screen cannot handle stops the camp with an
            // exception.
            if (!PressQuestion(pending, command))
                throw new NotSupportedException(
                    $"the camp has no screen for the question {pending.GetType().Name} (task H-05/H-31)");
            return;
        }
        if (_inHub) PressHub(command);
    }

    /// <summary>
    /// Up and Down wrap around the list. For example, with 4 entries and entry 0 selected, Up gives
    /// (0 + 4 − 1) % 4 = 3, which is SAVE.
    /// </summary>
    private void PressHub(Command command)
    {
        var count = HubEntries().Count;
        switch (command)
        {
            case Command.Up:
                _hubSelection = (_hubSelection + count - 1) % count;
                HostSound(66);
                break;
            case Command.Down:
                _hubSelection = (_hubSelection + 1) % count;
                HostSound(66);
                break;
            case Command.Left:
            case Command.Right:
                // The last entry (SAVE) is never cycled. Only shop rows carry a kind, and the
                // revision bumps only when Cycle reports a change.
                var selected = _hubSelection < count - 1 ? HubEntries()[_hubSelection] : null;
                if (selected?.ShopKind is { } kind && Picker().Cycle(kind, command == Command.Left ? -1 : 1))
                {
                    _hubRevision++;
                    HostSound(66);
                }
                break;
            case Command.Confirm:
            case Command.Info:
                HostSound(67);
                OpenHubEntry();
                break;
        }
        if (CampLog)
            GD.Print($"CAMPLOG hub {_hubSelection} [{string.Join("|", HubEntries().Select(entry => entry.Label.TrimEnd()))}] after {command}");
    }

    /// <summary>
    /// A selection past the end, which can happen after the list shrinks, goes back to the top and
    /// opens nothing.
    /// </summary>
    private void OpenHubEntry()
    {
        if (CampLog) GD.Print($"CAMPLOG hub {_hubSelection} of {HubEntries().Count}");
        var entries = HubEntries();
        if (_hubSelection >= entries.Count)
        {
            _hubSelection = 0;
            return;
        }
        var entry = entries[_hubSelection];
        if (entry.Command is null)
        {
            SaveAtTheCamp();
            return;
        }
        switch (entry.Command)
        {
            case FightBattle:
                // The flag is set before the session runs the command and is cleared again if the
                // session rejects it. StartBattle is called only on success.
                NextBattleRequested = true;
                try
                {
                    _session.Do(entry.Command);
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or NotSupportedException)
                {
                    NextBattleRequested = false;
                    ShowNotice(e.Message);
                    return;
                }
                ShowNotice($"NEXT BATTLE: battle {Battle}");
                StartBattle?.Invoke();
                return;
            case OpenChurch:
                OpenServiceScreen(ServiceKind.Church, entry.Command);
                return;
            case OpenShop shop:
                if (CampLog)
                    GD.Print($"CAMPLOG open shop {shop.Shop} stock {string.Join(",", _content.ServiceTables.Shops[shop.Shop].Items)}");
                OpenServiceScreen(ServiceKind.Shop, shop);
                return;
            case OpenCaravan:
                _inCaravan = true;
                CaravanOpened++;
                EnterService(entry.Command);
                return;
            // Any other command, such as SkipBattle, runs on the session here. Its events are
            // queued as lines and the cursor goes back to the top.
            default:
                try
                {
                    Enqueue(_session.Do(entry.Command));
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or NotSupportedException)
                {
                    ShowNotice(e.Message);
                }
                _hubSelection = 0;
                return;
        }
    }

    /// <summary>
    /// Writes the whole state to SavePath at once and shows the path as the notice.
    /// </summary>
    private void SaveAtTheCamp()
    {
        MarathonHost.Write(SavePath, State, null);
        SavesMade++;
        GD.Print($"MARATHON: saved at the camp before battle {Battle}");
        ShowNotice("SAVED: " + SavePath);
    }

    /// <summary>
    /// The church and the shop each look up a different mapsprite in the dialogue table. When no
    /// row matches, the fallback has portrait 255, which here means no portrait.
    /// </summary>
    private void OpenServiceScreen(ServiceKind kind, CampCommand command)
    {
        var sprite = kind == ServiceKind.Church ? 192 : 193;
        var property = _content.ServiceTables.MapspriteDialogueProperties.FirstOrDefault(
            p => p.Mapsprite == sprite, new MapspriteDialogueProperty(0, 255, 0));
        int? portrait = property.Portrait != 255 ? property.Portrait : null;
        // A copy of the state from before the command is handed to the service screen, along with
        // the events the command returned.
        var before = GameStateCopy.Clone(State);
        IReadOnlyList<GameEvent> events;
        try
        {
            events = _session.Do(command);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or NotSupportedException)
        {
            ShowNotice(e.Message);
            return;
        }
        _external = new ServiceScreen { Audio = _audio };
        AddChild(_external);
        _external.Save = state => MarathonHost.Write(SavePath, state, null);
        _external.SetupSession(_content, _session, kind, portrait, kind == ServiceKind.Shop, before, events, 0);
        ServicesOpened++;
        // The camp's own line, dialogue and question are dropped so that nothing old is left
        // showing when the service closes.
        _messages.Clear();
        _message = null;
        _dialogue = null;
        _question = null;
        _portraitUp = false;
    }

    /// <summary>
    /// Clears the camp's dialogue. Setting the portrait to -1 means the next line with a face opens
    /// it anew.
    /// </summary>
    private void EnterService(CampCommand command)
    {
        _inService = true;
        _question = null;
        _messages.Clear();
        _message = null;
        _dialogue = null;
        _portrait = -1;
        _portraitUp = false;
        ServicesOpened++;
        try
        {
            Enqueue(_session.Do(command));
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or NotSupportedException)
        {
            ShowNotice(e.Message);
            _inService = false;
            _inCaravan = false;
        }
    }

    /// <summary>
    /// Lines are queued in order, and a save request is written right away. Any other event stops
    /// the camp with an exception.
    /// </summary>
    private void Enqueue(IReadOnlyList<GameEvent> events)
    {
        foreach (var gameEvent in events)
            switch (gameEvent)
            {
                case MessageShown message:
                    _messages.Enqueue(message);
                    break;
                case SaveRequested:
                    MarathonHost.Write(SavePath, State, null);
                    SavesMade++;
                    GD.Print($"MARATHON: the church saved before battle {Battle}");
                    break;
                default:
                    throw new NotSupportedException(
                        $"the camp does not show the game event {gameEvent.GetType().Name}");
            }
    }

    /// <summary>
    /// Runs once the session has stopped asking. The shop picker is reset because the service may
    /// have changed what the hub shows.
    /// </summary>
    private void CommitService()
    {
        if (CampLog) GD.Print("CAMPLOG service returned");
        _inService = false;
        _question = null;
        _notice.Clear();
        ResetShopPicker();
        if (_inCaravan)
        {
            _inCaravan = false;
            CaravanClosed++;
        }
    }

    /// <summary>
    /// The current question, dialogue and page are cleared before the answer goes to the session,
    /// so any lines it returns start on a clean screen.
    /// </summary>
    protected override void Answer(Answer answer)
    {
        if (_session.Mode != GameMode.Asking)
            throw new InvalidOperationException("no service is asking");
        _question = null;
        _dialogue = null;
        _portraitUp = false;
        _page = null;
        try
        {
            Enqueue(_session.Answer(answer));
            // Each logged item word keeps the low 7 bits of the item and sets bit 7 when it is
            // equipped, printed as four hex digits.
            if (CampLog && answer is MembersListAnswer)
                foreach (var member in new[] { 0, 1 })
                    GD.Print($"CAMPLOG items {member}: " + string.Join(' ', State.Saved.Combatants
                        .First(c => c.Side == Side.Ally && c.Index == member).Items
                        .Select(i => ((i.Item & 127) | (i.Equipped ? 128 : 0)).ToString("X4"))));
        }
        catch (NotSupportedException e)
        {
            ShowNotice(e.Message);
            return;
        }
        ActionsMade++;
        if (CampLog) GD.Print($"CAMPLOG answered {answer}");
    }

    private void PrepareQuestion(Question pending)
    {
        _question = pending;
        QuestionsAsked++;
        if (CampLog)
            GD.Print($"CAMPLOG ask {pending}{(pending is MembersListQuestion asked ? " members [" + string.Join(",", asked.Members) + "]" : "")}");
        PrepareCursor(pending);
    }

    /// <summary>
    /// Acts only when the session has a question, none is prepared yet and no text is still typing.
    /// </summary>
    private void SettleQuestion()
    {
        var pending = _session.Pending;
        if (pending is null || _question is not null) return;
        if (Typing) return;
        // A yes/no question keeps the dialogue window, portrait and page that are up. Any other
        // question clears them first.
        if (pending is not YesNoQuestion)
        {
            _dialogue = null;
            _portraitUp = false;
            _page = null;
        }
        PrepareQuestion(pending);
    }

    /// Lets the text run on without waiting for a button.
    public static bool AutoText { get; set; }

    /// <inheritdoc/>
    protected override bool AutoTyping => AutoText;

    /// <summary>The camp's pictures are timed as camp.window.</summary>
    protected override string? TextureTiming => "camp.window";

    /// <summary>The camp's members list previews a weapon's or ring's attack and defense.</summary>
    protected override bool PreviewsEquipment => true;

    /// <summary>
    /// The camp's shop cursor keeps its cell on a short last page, and its equip cursor takes any
    /// direction.
    /// </summary>
    protected override bool CursorStaysOnOffer => false;

    /// <summary>
    /// Keeps a single notice line, replacing any earlier one, and also prints it to the log.
    /// </summary>
    public void ShowNotice(string line)
    {
        _notice.Clear();
        _notice.Add(line);
        GD.Print("CAMP: " + line);
    }

    private void BeginMessage(MessageShown message)
    {
        var text = _content.Text;
        // Name indexes of 30 and up are enemy names; lower ones are allies from the saved
        // combatants. An unnamed ally shows as "ALLY n", and an unnamed ally 0 shows as "Bowie".
        var arguments = Arguments(message,
            index => index >= 30
                ? _content.EnemyName(index)
                : State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == index).Name ?? $"ALLY {index}",
            State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == 0).Name ?? "Bowie");
        var portrait = message.Portrait;
        if (portrait is null && _inCaravan && message.Line is >= 90 and <= 104)
            portrait = State.Saved.SetFlags.Contains(70) ? 31 : 11;
        // A new dialogue window and portrait open only when the face changes or no portrait is up;
        // the same face on the next line keeps its window.
        if (portrait is { } face && (_portrait != face || !_portraitUp))
        {
            _dialogue = new DialogueWindow(text.SymbolMap, text.Font, 3);
            OpenPortrait(face);
        }
        if (CampLog) GD.Print($"CAMPLOG line {message.Line}");
        TypeLine(message, arguments, HostSettings.MessageSpeed);
        MessagesShown++;
    }

    private void DrawHud(CanvasItem canvas)
    {
        var start = Perf.Start();
        try
        {
            DrawHudCore(canvas);
        }
        finally
        {
            Perf.End("camp.hud", start);
        }
    }

    /// <summary>
    /// The drawing order is the layering order, so later calls paint over earlier ones. Nothing is
    /// drawn here while a service screen draws itself.
    /// </summary>
    private void DrawHudCore(CanvasItem canvas)
    {
        if (_external is not null) return;
        DrawHub(canvas);
        DrawNote(canvas);
        DrawMessage(canvas);
        DrawPortrait(canvas);
        if (_question is { } question && _message is null)
            DrawQuestion(canvas, question);
        DrawNotice(canvas);
        _slides.Draw(canvas);
        DrawMarkers(canvas);
    }

    /// <summary>
    /// Shop markers take precedence. Member-list markers need a members question, no line showing
    /// and a members screen loaded.
    /// </summary>
    private void DrawMarkers(CanvasItem canvas)
    {
        if (_question is ShopScreenQuestion shop && _message is null)
        {
            DrawShopMarkers(canvas, shop);
            return;
        }
        if (_question is not MembersListQuestion members || _message is not null || _members is null) return;
        if (_slides.IsUp("list")) DrawListMarkers(canvas, members);
        if (members.Page == MembersListPage.Items && _slides.IsUp("summary")) DrawItemCross(canvas);
    }

    /// <summary>
    /// Arrows blink: they show when the tick modulo 20 is 7 to 19, which is 13 of every 20 ticks.
    /// The list shows 5 rows, so with 7 members and the first row at 1, 1 + 5 = 6 &lt; 7 and the
    /// down arrow shows.
    /// </summary>
    private void DrawListMarkers(CanvasItem canvas, MembersListQuestion question)
    {
        DrawRowHighlight(canvas);
        // Arrows show on ticks 7–19.
        if (!_pickItemSlot && _tick % 20 >= 7)
        {
            if (_memberFirst > 0)
                canvas.DrawTexture(Sprite("arrow-up", () => ArrowTile(true)), new Vector2(23, 132));
            if (_memberFirst + 5 < question.Members.Count)
                canvas.DrawTexture(Sprite("arrow-down", () => ArrowTile(false)), new Vector2(23, 205));
        }
    }

    private void DrawShopMarkers(CanvasItem canvas, ShopScreenQuestion question)
    {
        if (!_slides.IsUp("shop")) return;
        // Pages of 6 items, rounded up and at least 1. For example, 13 items give (13 + 5) / 6 = 3
        // pages, and 0 items give 1 page.
        var pages = Math.Max(1, (question.Items.Count + 6 - 1) / 6);
        DrawShopHighlight(canvas);
        if (_tick % 20 >= 7)
        {
            if (_shopPage > 0)
                canvas.DrawTexture(Sprite("shop-up", () => TileWindow.Sprite(Ui.BaseTiles, 100, 1, 1, UiPalette)),
                    new Vector2(24, 16));
            if (_shopPage + 1 < pages)
                canvas.DrawTexture(Sprite("shop-down", () => TileWindow.Sprite(Ui.BaseTiles, 100, 1, 1, UiPalette)),
                    new Vector2(216, 40));
        }
    }

    /// <summary>
    /// One tile, 100, with the flip flag set for the up arrow. Each direction is cached under its
    /// own key.
    /// </summary>
    private ImageTexture ArrowTile(bool flip) =>
        Texture(flip ? "arrowtile-up" : "arrowtile-down", () =>
        {
            var window = new TileWindow(1, 1);
            window.Put(0, 0, 100, false, flip);
            return MemberRender.Window(window, Ui, UiPalette, null, null, false, null, false);
        });

    private void DrawItemCross(CanvasItem canvas)
    {
        var list = _members!.Members;
        // A member already picked wins over the cursor row, and the row is clamped into the list.
        var index = _memberPicked ?? list[Math.Clamp(_memberFirst + _memberSelected, 0, list.Count - 1)];
        var who = State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == index);
        var picking = _pickItemSlot;
        DrawCrossIcons(canvas, who, slot => picking && slot == _itemSlotChoice && IconHighlighted());
        // The slot highlight appears only while picking a slot, starting from the tick after the
        // icon blink started.
        if (!picking || _tick - _iconBlinkStart - 1 < 0) return;
        var box = Sprite("pick-highlight",
            () => TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 0, 4, 2, UiPalette));
        var middle = Sprite("pick-highlight-middle",
            () => TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 2, 2, 2, UiPalette));
        // Each item slot is 16 pixels lower; for example, slot 2 has its top at 40 + 32 = 72. The
        // box, middle and mirrored box are drawn at x 172, 204 and 212.
        var top = 40 + 16 * _itemSlotChoice;
        canvas.DrawTexture(box, new Vector2(172, top));
        canvas.DrawTexture(middle, new Vector2(204, top));
        canvas.DrawTexture(Sprite("pick-highlight-mirrored", () => MemberRender.Mirrored(box)), new Vector2(212, top));
    }

    private void DrawHub(CanvasItem canvas)
    {
        if (!_inHub) return;
        var gold = State.Saved.Gold;
        var inHub = _inHub;
        // The picture is remade when the hub reappears, the selection, revision or gold changes,
        // or on every 60th tick.
        if (_hubWindow is null || inHub != _hubWasInHub || _hubSelectionShown != _hubSelection
            || _hubRevisionShown != _hubRevision || _hubGoldShown != gold || _tick % 60 == 0)
        {
            var entries = HubEntries();
            var selected = Math.Clamp(_hubSelection, 0, entries.Count - 1);
            var goldLine = $"GOLD {gold}";
            var width = HubWidth(entries, goldLine);
            // Centres the window in 32 tiles; for example, a width of 14 gives x = (32 − 14) / 2 =
            // 9.
            var x = (32 - width) / 2;
            _hubWindow = HubTexture(selected, entries, goldLine, width);
            _hubEntries = entries;
            _hubSelectionShown = _hubSelection;
            _hubRevisionShown = _hubRevision;
            _hubGoldShown = gold;
            _hubWidthShown = width;
            _hubXShown = x;
        }
        // Height is the entries plus 4 rows: the frame's top and bottom, the CAMP line and the
        // gold line.
        HubWindow = (_hubXShown, HubY, _hubWidthShown, _hubEntries!.Count + 4);
        _hubWasInHub = inHub;
        _slides.Show("camp-hub", _hubWindow, 40, (_hubXShown, HubY), (_hubXShown, 29), null, 4, 3, null,
            true, false, false, null);
    }

    /// <summary>
    /// The cache key holds the selection, position, width, gold line and every label, so each
    /// different look is built once and then reused.
    /// </summary>
    private ImageTexture HubTexture(int selected, IReadOnlyList<HubEntry> entries, string gold, int width)
    {
        var x = (32 - width) / 2;
        var key = $"hub|{selected}|{x}|{width}|{gold}|" + string.Join("/", entries.Select(entry => entry.Label));
        return WindowTexture(key, () =>
        {
            var window = new TileWindow(width, entries.Count + 4);
            window.Frame();
            RomText.Write(window, 1, 1, "CAMP", false, int.MaxValue);
            RomText.Write(window, 1, 2, gold, false, int.MaxValue);
            for (var i = 0; i < entries.Count; i++)
            {
                var chosen = i == selected;
                RomText.Write(window, 2, 3 + i, entries[i].Label, chosen, int.MaxValue);
                // Tile 62 marks the chosen row in column 1, to the left of its label.
                if (chosen) window.Put(1, 3 + i, 62, false, false);
            }
            return window;
        });
    }

    /// <summary>
    /// Builds a picture for every selected row. Then, for each shop kind with n shops, it cycles n
    /// − 1 times to build the other shops' row, and one last cycle makes n cycles in all.
    /// </summary>
    public void WarmWindows()
    {
        var entries = HubEntries();
        var gold = $"GOLD {State.Saved.Gold}";
        var width = HubWidth(entries, gold);
        for (var i = 0; i < entries.Count; i++)
            HubTexture(i, entries, gold, width);
        var picker = Picker();
        foreach (var kind in picker.Kinds)
        {
            var index = entries.ToList().FindIndex(entry => entry.ShopKind == kind);
            for (var shop = 1; shop < picker.Shops(kind).Count; shop++)
            {
                picker.Cycle(kind, 1);
                HubTexture(index, HubEntries(), gold, width);
            }
            picker.Cycle(kind, 1);
        }
        NoteTexture();
    }

    /// <summary>
    /// For example, "SKIP BATTLE" (11 letters) gives 14, "GOLD 1200" gives 11 and "CAMP" gives 6,
    /// so the width is 14.
    /// </summary>
    private static int HubWidth(IReadOnlyList<HubEntry> entries, string gold) =>
        Math.Max(entries.Max(entry => entry.Label.Length) + 3, Math.Max(gold.Length + 2, "CAMP".Length + 2));

    /// <summary>
    /// The three lines are 23 letters each, so the note is 27 wide and 7 tall at x = (32 − 27) / 2
    /// = 2.
    /// </summary>
    private void DrawNote(CanvasItem canvas)
    {
        if (!_inHub) return;
        var width = CampNote.Max(line => line.Length) + 4;
        var height = CampNote.Length * 2 + 1;
        var x = (32 - width) / 2;
        NoteWindow = (x, NoteY, width, height);
        _slides.Show("camp-note", NoteTexture(), 41, (x, NoteY), (x, 29), null, 4, 1, null,
            true, false, false, null);
    }

    private ImageTexture NoteTexture()
    {
        var width = CampNote.Max(line => line.Length) + 4;
        var height = CampNote.Length * 2 + 1;
        // A single fixed key, since the note's text never changes.
        return WindowTexture("camp-note", () =>
        {
            var window = new TileWindow(width, height);
            window.Frame();
            for (var i = 0; i < CampNote.Length; i++)
                RomText.Write(window, 2, 1 + 2 * i, CampNote[i], false, int.MaxValue);
            return window;
        });
    }

    /// <summary>The caravan's, the depot's and the item menu's diamonds; any other is the battlefield menu's.</summary>
    protected override BattlefieldMenuGraphics DiamondArt(DiamondMenu menu) => menu switch
    {
        DiamondMenu.Caravan => _content.CaravanMenu,
        DiamondMenu.Depot => _content.DepotMenu,
        DiamondMenu.Item => _content.ItemMenu,
        _ => new BattlefieldMenuGraphics(_content.BattlefieldMenu.DiamondMenuTiles, _content.BattlefieldMenu.Names),
    };

    /// <inheritdoc/>
    protected override void DrawEquip(EquipMenuQuestion question)
    {
        // The members screen is drawn first, so the equip menu from the base draw sits on top of
        // it.
        if (_members is not null) DrawMembers(_members);
        base.DrawEquip(question);
    }
}
