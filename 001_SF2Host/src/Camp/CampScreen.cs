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
public partial class CampScreen : Node2D, IGameFrameTick
{
    private const int DialogueWidth = 29;
    private const int DialogueHeight = 8;
    private const int SummaryX = 10;
    private const int SummaryY = 1;
    private const int HubY = 8;
    private const int NoteY = 20;

    /// <summary>
    /// Read once when the type loads, so changing the variable later has no effect.
    /// </summary>
    private static readonly bool CampLog = System.Environment.GetEnvironmentVariable("SF2_CAMP_LOG") == "1";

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

    /// Where the four item icons sit in the summary window, in tiles.
    public static readonly (int, int)[] CrossPlaces = { (5, 5), (2, 7), (8, 7), (5, 9) };

    private static readonly string[] CampNote =
    {
        "THIS CAMP IS A PREVIEW.",
        "THE GAME'S HEADQUARTERS",
        "COMES IN A LATER BUILD.",
    };

    private static readonly (int, int) ShopInventoryOrigin = (2, 247);
    private static readonly (int, int) ShopInventoryOpen = (2, 1);
    private static readonly (int, int) ShopInfoOrigin = (-10, 6);
    private static readonly ((int, int), (int, int)) ShopGoldPlace = ((32, 23), (22, 23));

    /// The save the player is saving to.
    public string SavePath { get; set; } = "artifacts/camp-save.json";

    /// The game moving on to the battle the player picked.
    public Action? StartBattle { get; set; }
    /// The battle the plan fights next.
    public int Battle => State.Marathon?.NextBattle ?? 0;

    private GameState State => _session.State;

    readonly WindowSlides _slides = new();
    readonly Dictionary<string, ImageTexture> _textures = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StickLatch _stick = new();
    private RomContent _content = null!;
    private MarathonSession _session = null!;
    private AudioService? _audio;
    private Node2D _hud = null!;
    private CampWorld _world = null!;
    private MemberScreenSource _memberSource = null!;
    private long _tick;
    /// A field service the camp opened, running as the screen: the shop or
    /// the church.  Null while the hub itself is up.
    private ServiceScreen? _external;
    private int _hubSelection;
    private Question? _question;
    /// The service running is the caravan.
    private bool _inCaravan;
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
    private MessageShown? _message;
    private readonly List<string> _notice = new();
    private readonly Queue<MessageShown> _messages = new();
    private DialogueWindow? _dialogue;
    private ImmutableArray<TypeStep> _steps;
    private int _stepIndex = -1;
    private int _wait;
    private bool _waitForButton;
    private bool _skipTyping;
    /// The page the typewriter is on.
    private DialoguePage? _page;
    private int _portrait = -1;
    /// The portrait window is up beside the dialogue.
    private bool _portraitUp;
    private DiamondChoice _diamondChoice;
    private int _yesNoChoice; // 0 = yes, 1 = no
    private MembersListQuestion? _members;
    private int _memberFirst;
    private int _memberSelected;
    /// The page of the five-member list being shown: 0 stats, 1 the ring or
    /// weapon the ask depends on.
    private int _memberPage;
    private int _itemSlotChoice;
    /// The member whose items the second list is asking about.
    private int? _memberPicked;
    private bool _pickItemSlot;
    private ShopScreenQuestion? _shop;
    private int _shopPage;
    private int _shopSelection;
    private EquipMenuQuestion? _equip;
    private int _equipChoice; // DiamondChoice order, clamped to what the wearer can use
    private IReadOnlyList<(int Attack, int Defense)> _equipPreview = Array.Empty<(int, int)>();
    /// <summary>
    /// A fixed seed makes blink timing repeat from run to run, as a scripted run needs.
    /// </summary>
    private readonly Random _blinkRandom = new(1525);
    private int _blink = 20;
    private long _iconBlinkStart;
    private int _iconBlinkFrom = 30;

    /// A shop's cell tiles, made once per page of the inventory.
    readonly Dictionary<string, TileSet> _cellTiles = new();
    private CampShopPicker? _picker;
    private string _pickerKey = "";
    /// Bumps when what the hub shows changed, so the window is remade then.
    private int _hubRevision;
    private IReadOnlyList<HubEntry>? _hubEntries;
    private ImageTexture? _hubWindow;
    private int _hubRevisionShown = -1;
    private int _hubSelectionShown = -1;
    private int _hubWidthShown;
    private int _hubXShown;
    /// <summary>
    /// Starts at a value no gold total reaches, so the first draw always counts as a change.
    /// </summary>
    private uint _hubGoldShown = uint.MaxValue;
    private bool _hubWasInHub;

    public bool Busy => _external is null && _slides.Busy;
    public bool InputReady => _external?.InputReady ?? !_slides.Busy;
    /// <summary>
    /// Settled means nothing is sliding, typing or queued. While a field service runs, that screen
    /// answers instead.
    /// </summary>
    public bool Settled => _external?.Settled
        ?? (!_slides.Busy && _message is null && !_typing && _messages.Count == 0);
    public bool HubOpen => _inHub;
    /// <summary>
    /// The hub is up only with no field service, no camp-run service, and the session outside
    /// Service mode.
    /// </summary>
    private bool _inHub => _external is null && !_inService && _session.Mode != GameMode.Asking;
    private bool _typing => _stepIndex >= 0 && _stepIndex < _steps.Length && !_waitForButton;
    private Palette UiPalette => _content.SpritePalette;
    private BattleUiGraphics Ui => _content.Ui;

    public (int, int, int, int) HubWindow { get; private set; }
    public (int, int, int, int) NoteWindow { get; private set; }

    /// Plays a sound command by its word.
    private void HostSound(int word)
    {
        if (CampLog) GD.Print($"CAMPLOG sound {word}");
        _audio?.Play(SF2.Core.Sound.SoundCommand.FromWord(word));
    }

    public string Report()
    {
        var entries = HubEntries();
        var width = entries.Max(entry => entry.Label.Length);
        var widest = entries.First(entry => entry.Label.Length == width).Label;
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

    private CampShopPicker Picker()
    {
        var commands = _session.Commands;
        var shops = string.Join(",", commands.OfType<OpenShop>().Select(shop => shop.Shop));
        // The picker is rebuilt only when the list of opened shops changes. Its key is their ids
        // joined in command order.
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
        Picker().Reset();
        _hubRevision++;
    }

    private IReadOnlyList<HubEntry> HubEntries()
    {
        var entries = new List<HubEntry>();
        var picker = Picker();
        var width = picker.LongestLabel();
        // Several open shops of the same kind share one entry, added where the first of them
        // appears.
        var kinds = new HashSet<MarathonShopKind>();
        foreach (var command in _session.Commands)
            switch (command)
            {
                case OpenShop open:
                    var kind = _session.Schedule.Shops.First(shop => shop.Shop == open.Shop).Kind;
                    if (kinds.Add(kind)) entries.Add(new HubEntry(
                        picker.Label(kind, width), picker.Command(kind), kind));
                    break;
                case OpenCaravan: entries.Add(new HubEntry("CARAVAN", command)); break;
                case OpenChurch: entries.Add(new HubEntry("CHURCH", command)); break;
                case FightBattle: entries.Add(new HubEntry($"BATTLE {Battle}", command)); break;
                case SkipBattle: entries.Add(new HubEntry("SKIP BATTLE", command)); break;
                // Every command the session offers must have a label. An unknown one fails loudly
                // instead of being hidden.
                default:
                    throw new NotSupportedException(
                        $"the camp has no label for {command.GetType().Name}");
            }
        // SAVE carries no command and is always last. OpenHubEntry reads a null command as saving.
        entries.Add(new HubEntry("SAVE", null));
        return entries;
    }

    private sealed record HubEntry(
        string Label,
        CampCommand? Command,
        MarathonShopKind? ShopKind = null);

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
        // Layer 10 puts the HUD above the map, which lives on the default canvas.
        var layer = new CanvasLayer { Layer = 10 };
        _hud = new DrawNode { OnDraw = DrawHud };
        layer.AddChild(_hud);
        AddChild(layer);
        // Sets a static on MemberScreen, so the icon source is shared by everything using it.
        InstallIconSource();
        WarmWindows();
        HostSound(253);
        HostSound(39);
        // Flags 0–31 are counted as the allies who have joined.
        GD.Print($"SF2 camp: before battle {Battle}, {State.Saved.SetFlags.Count(f => f is >= 0 and < 32)} " +
            $"joined allies, {State.Saved.CaravanItems.Length} storehouse items, gold {State.Saved.Gold}, " +
            $"commands {string.Join(",", _session.Commands)}.");
    }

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
        // While a field service runs as the screen, the camp does no ticking of its own, so _tick
        // and every blink driven by it stand still. Once the service finishes it is dropped and
        // the picker is reset so the hub redraws from the new state.
        if (_external is not null)
        {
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
        // Order matters. The current message is typed first, then the next queued one starts, and
        // only when both are empty does the caravan close or a pending question show. This keeps
        // questions from appearing under unfinished text.
        if (_message is null && _messages.Count > 0)
            BeginMessage(_messages.Dequeue());
        if (_message is null && _messages.Count == 0)
        {
            // The camp's own service ends when the session leaves Service mode while the camp
            // still thinks it is in one.
            if (_inService && _session.Mode != GameMode.Asking)
                CommitService();
            else
                SettleQuestion();
        }
        TickBlink();
        _hud.QueueRedraw();
    }

    private void TickBlink()
    {
        if (!_portraitUp)
        {
            _blink = 20;
            return;
        }
        // Counts down while a portrait is up and restarts at 30–149 ticks. The eyes are drawn
        // closed on its last three ticks, values 1 to 3. With no portrait it rests at 20.
        if (--_blink == 0)
            _blink = 30 + _blinkRandom.Next(120);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (_external is not null) return;
        _stick.Accept(@event, null);
        // Start stands in for Confirm only on the bare hub, with no message and no question.
        if (@event.IsActionPressed("sf2_start") && _inHub && _message is null && _question is null)
        {
            Press(Command.Confirm);
            return;
        }
        foreach (var (action, command) in ActionCommands)
        {
            if (!@event.IsActionPressed(action, true)) continue;
            // A press the stick latch refuses is dropped altogether rather than tried against the
            // next action.
            if (!_stick.Accept(@event, action)) return;
            // Key repeats are dropped for commands ordered after Right, so held directions can
            // repeat while held buttons fire once.
            if (@event is InputEventKey key && key.Echo && command > Command.Right) return;
            Press(command);
            return;
        }
    }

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
        // Presses are dropped while windows are sliding. An accepted press also clears the notice
        // line.
        if (_slides.Busy) return;
        _notice.Clear();
        if (_message is not null)
        {
            PressMessage(command);
            return;
        }
        // Questions are answered only off the hub, while the session is in Service mode and has
        // one pending.
        if (!_inHub && _session.Mode == GameMode.Asking && _session.Pending is { } pending)
        {
            PressQuestion(pending, command);
            return;
        }
        if (_inHub) PressHub(command);
    }

    private void PressHub(Command command)
    {
        var count = HubEntries().Count;
        switch (command)
        {
            case Command.Up:
                // Wraps upward. With 5 entries, 0 goes to 4.
                _hubSelection = (_hubSelection + count - 1) % count;
                HostSound(66);
                break;
            case Command.Down:
                _hubSelection = (_hubSelection + 1) % count;
                HostSound(66);
                break;
            case Command.Left:
            case Command.Right:
                // SAVE is always the last entry and never cycles. Only entries carrying a shop
                // kind react to left and right.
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

    private void OpenHubEntry()
    {
        if (CampLog) GD.Print($"CAMPLOG hub {_hubSelection} of {HubEntries().Count}");
        var entries = HubEntries();
        // A selection past the end does nothing except return the cursor to the top.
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
                // The flag is raised before the session is asked and lowered if it refuses, so
                // StartBattle only runs after a battle the session accepted.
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

    private void SaveAtTheCamp()
    {
        MarathonHost.Write(SavePath, State, null);
        SavesMade++;
        GD.Print($"MARATHON: saved at the camp before battle {Battle}");
        ShowNotice("SAVED: " + SavePath);
    }

    private void OpenServiceScreen(ServiceKind kind, CampCommand command)
    {
        var sprite = kind == ServiceKind.Church ? 192 : 193;
        var property = _content.ServiceTables.MapspriteDialogueProperties.FirstOrDefault(
            p => p.Mapsprite == sprite, new MapspriteDialogueProperty(0, 255, 0));
        // A portrait of 255 means none. The fallback property used when no entry matches also
        // carries 255, so an unlisted mapsprite shows no portrait.
        int? portrait = property.Portrait != 255 ? property.Portrait : null;
        // The state is cloned before the command runs, so the service screen is handed the state
        // as it stood before opening.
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
        // The service screen takes over the events, so the camp drops its own queued text,
        // dialogue and question.
        _messages.Clear();
        _message = null;
        _dialogue = null;
        _question = null;
        _portraitUp = false;
    }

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
        // If the session refuses the command, both flags drop back so the hub returns instead of
        // waiting on a service that never began.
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

    private void Enqueue(IReadOnlyList<GameEvent> events)
    {
        foreach (var gameEvent in events)
            switch (gameEvent)
            {
                case MessageShown message:
                    _messages.Enqueue(message);
                    break;
                // The save is written as soon as the event is queued, before any message queued
                // with it is shown.
                case SaveRequested:
                    MarathonHost.Write(SavePath, State, null);
                    SavesMade++;
                    GD.Print($"MARATHON: the church saved before battle {Battle}");
                    break;
                // Any event the camp cannot show throws rather than being skipped.
                default:
                    throw new NotSupportedException(
                        $"the camp does not show the game event {gameEvent.GetType().Name}");
            }
    }

    private void CommitService()
    {
        if (CampLog) GD.Print("CAMPLOG service returned");
        _inService = false;
        _question = null;
        _notice.Clear();
        // Bumps the hub revision through the picker reset, so gold and shop labels shown after the
        // service are current.
        ResetShopPicker();
        if (_inCaravan)
        {
            _inCaravan = false;
            CaravanClosed++;
        }
    }

    private void PressQuestion(Question pending, Command command)
    {
        switch (pending)
        {
            case DiamondMenuQuestion diamond:
                PressDiamond(diamond, command);
                break;
            case YesNoQuestion:
                PressYesNo(command);
                break;
            case MembersListQuestion members:
                PressMembers(members, command);
                break;
            case ShopScreenQuestion shop:
                PressShop(shop, command);
                break;
            case EquipMenuQuestion equip:
                PressEquip(equip, command);
                break;
            default:
                throw new NotSupportedException(
                    $"the camp has no screen for the question {pending.GetType().Name} (task H-05/H-31)");
        }
    }

    private void Answer(Answer answer)
    {
        if (_session.Mode != GameMode.Asking)
            throw new InvalidOperationException("no service is asking");
        // The question and dialogue are cleared before the session answers, so whatever it asks
        // next is prepared from scratch.
        _question = null;
        _dialogue = null;
        _portraitUp = false;
        _page = null;
        try
        {
            Enqueue(_session.Answer(answer));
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
        switch (pending)
        {
            case DiamondMenuQuestion diamond:
                _diamondChoice = diamond.Initial;
                break;
            case YesNoQuestion:
                _yesNoChoice = 0;
                break;
            case MembersListQuestion members:
                _members = members;
                _memberFirst = 0;
                _memberSelected = 0;
                // A members list that receives a known item on the items page opens on page 1, the
                // attack and defense preview.
                _memberPage = members.Page == MembersListPage.Items && members.Action == ItemAction.Receive
                    && members.Item.HasValue ? 1 : 0;
                _memberPicked = null;
                _pickItemSlot = false;
                _itemSlotChoice = 0;
                break;
            case ShopScreenQuestion shop:
                _shop = shop;
                _shopPage = 0;
                _shopSelection = 0;
                break;
            case EquipMenuQuestion equip:
                _equip = equip;
                // With no equipped entry, the cursor starts at 0 when there are four entries and
                // at 3 otherwise.
                _equipChoice = equip.Equipped ?? (equip.Entries.Count == 4 ? 0 : 3);
                // Previews are worked out once per question, in entry order, so drawing only
                // indexes them.
                _equipPreview = equip.Entries.Select(entry =>
                {
                    var preview = EquipWindows.GetEquipNewAttAndDef(
                        State.Saved, _content.BattleData.Items, equip.Member, entry.Item);
                    return (preview.Attack, preview.Defense);
                }).ToList();
                break;
        }
    }

    private void SettleQuestion()
    {
        var pending = _session.Pending;
        if (pending is null || _question is not null) return;
        // The question is held back until the typewriter is done or waiting for a button.
        if (_typing) return;
        // A yes/no keeps the dialogue and portrait up so the question sits under the line that
        // asked it. Every other question clears them first.
        if (pending is not YesNoQuestion)
        {
            _dialogue = null;
            _portraitUp = false;
            _page = null;
        }
        PrepareQuestion(pending);
    }

    private void PressDiamond(DiamondMenuQuestion question, Command command)
    {
        switch (command)
        {
            case Command.Up:
                _diamondChoice = DiamondChoice.Up;
                HostSound(66);
                break;
            case Command.Left:
                _diamondChoice = DiamondChoice.Left;
                HostSound(66);
                break;
            case Command.Right:
                _diamondChoice = DiamondChoice.Right;
                HostSound(66);
                break;
            case Command.Down:
                _diamondChoice = DiamondChoice.Down;
                HostSound(66);
                break;
            case Command.Cancel:
                Answer(new DiamondMenuAnswer(null));
                break;
            case Command.Confirm:
            case Command.Info:
                Answer(new DiamondMenuAnswer(_diamondChoice));
                break;
        }
    }

    private void PressYesNo(Command command)
    {
        switch (command)
        {
            case Command.Left:
                _yesNoChoice = 0;
                HostSound(66);
                break;
            case Command.Right:
                _yesNoChoice = 1;
                HostSound(66);
                break;
            case Command.Cancel:
                HostSound(67);
                Answer(new YesNoAnswer(false));
                break;
            case Command.Confirm:
            case Command.Info:
                HostSound(67);
                Answer(new YesNoAnswer(_yesNoChoice == 0));
                break;
        }
    }

    private void PressMembers(MembersListQuestion question, Command command)
    {
        var members = question.Members;
        // An empty list answers Cancelled on any press.
        if (members.Count == 0)
        {
            Answer(MembersListAnswer.Cancelled);
            return;
        }
        if (_pickItemSlot)
        {
            PressItemSlot(command);
            return;
        }
        switch (command)
        {
            // Five rows are visible. The cursor moves inside them first and only scrolls the list
            // at the top or bottom edge. With 8 members, Down on row 4 with the first shown at 0
            // makes the first shown 1.
            case Command.Up:
                if (_memberSelected > 0) _memberSelected--;
                else if (_memberFirst > 0) _memberFirst--;
                HostSound(66);
                break;
            case Command.Down:
                if (_memberSelected + 1 < 5)
                {
                    if (_memberFirst + _memberSelected + 1 < members.Count) _memberSelected++;
                }
                else if (_memberFirst + _memberSelected + 1 < members.Count) _memberFirst++;
                HostSound(66);
                break;
            case Command.Left:
                // Two pages, so left and right both toggle between 0 and 1.
                _memberPage = (_memberPage + 2 - 1) % 2;
                HostSound(66);
                break;
            case Command.Right:
                _memberPage = (_memberPage + 1) % 2;
                HostSound(66);
                break;
            case Command.Cancel:
                HostSound(67);
                Answer(MembersListAnswer.Cancelled);
                break;
            case Command.Confirm:
            case Command.Info:
                var member = members[_memberFirst + _memberSelected];
                if (question.Page == MembersListPage.Stats)
                {
                    HostSound(67);
                    Answer(new MembersListAnswer(member, null, null));
                    return;
                }
                // Slots holding 127 are not counted as held.
                var held = State.Saved.Combatants[member].Items.Count(slot => slot.Item != 127);
                if (question.Action == ItemAction.Give && held == 0)
                {
                    HostSound(68);
                    return;
                }
                if (question.Action == ItemAction.Equip && !CanEquipAnything(member))
                {
                    HostSound(68);
                    return;
                }
                HostSound(67);
                // Giving always goes through slot picking, since an empty-handed giver was turned
                // away above. Receiving picks a slot only when all four slots are full. Everything
                // else answers at once, with slot 0 for give or receive and no slot for equip.
                if (question.Action == ItemAction.Give ? held > 0 : question.Action == ItemAction.Receive && held == 4)
                {
                    _memberPicked = member;
                    _itemSlotChoice = 0;
                    _pickItemSlot = true;
                    // The 1-tick delay starts the blink on the tick after the member is picked.
                    StartIconBlink(30, 1);
                    return;
                }
                Answer(new MembersListAnswer(member, question.Action != ItemAction.Equip ? 0 : null, null));
                break;
        }
    }

    private bool CanEquipAnything(int member) =>
        ItemMenuActions.EquippableItems(State.Saved, _content.BattleData.Items, member, EquipKind.Weapon).Count > 0
        || ItemMenuActions.EquippableItems(State.Saved, _content.BattleData.Items, member, EquipKind.Ring).Count > 0;

    private void PressItemSlot(Command command)
    {
        // Directions map to slots in the order of CrossPlaces: top, left, right, bottom.
        int? slot = command switch
        {
            Command.Up => 0,
            Command.Left => 1,
            Command.Right => 2,
            Command.Down => 3,
            _ => null,
        };
        if (slot is { } index)
        {
            var items = State.Saved.Combatants[_memberPicked!.Value].Items;
            // Only slots that exist and hold something can be chosen. Other directions are ignored
            // but still consume the press.
            if (index < items.Length && items[index].Item != 127)
            {
                _itemSlotChoice = index;
                StartIconBlink(29);
                HostSound(66);
            }
            return;
        }
        if (command == Command.Cancel)
        {
            _pickItemSlot = false;
            _memberPicked = null;
            HostSound(67);
            return;
        }
        // Every command other than a direction or Cancel answers with the chosen slot.
        Answer(new MembersListAnswer(_memberPicked, _itemSlotChoice, null));
    }

    private void PressShop(ShopScreenQuestion question, Command command)
    {
        var count = question.Items.Count;
        // An empty shop answers "nothing bought" on any press.
        if (count == 0)
        {
            Answer(new ShopScreenAnswer(null));
            return;
        }
        // Six items to a page, rounded up. 13 items make 3 pages.
        var pages = (count + 5) / 6;
        switch (command)
        {
            case Command.Right:
                // Right runs across page ends, so from the sixth cell it moves to the first cell
                // of the next page.
                if (_shopPage * 6 + _shopSelection + 1 < count)
                {
                    _shopSelection++;
                    if (_shopSelection >= 6)
                    {
                        _shopPage++;
                        _shopSelection = 0;
                    }
                    HostSound(66);
                }
                break;
            case Command.Left:
                if (_shopPage * 6 + _shopSelection > 0)
                {
                    if (_shopSelection == 0)
                    {
                        _shopPage--;
                        _shopSelection = 5;
                    }
                    else
                        _shopSelection--;
                    HostSound(66);
                }
                break;
            case Command.Up:
                // Up and down change the page but keep the cell, so on a short last page the cell
                // can sit past the last item. The info window is then simply not drawn.
                if (_shopPage > 0)
                {
                    _shopPage--;
                    HostSound(66);
                }
                break;
            case Command.Down:
                if (_shopPage + 1 < pages)
                {
                    _shopPage++;
                    HostSound(66);
                }
                break;
            case Command.Cancel:
                HostSound(67);
                Answer(new ShopScreenAnswer(null));
                break;
            case Command.Confirm:
            case Command.Info:
                HostSound(67);
                Answer(new ShopScreenAnswer(_shopPage * 6 + _shopSelection));
                break;
        }
    }

    private void PressEquip(EquipMenuQuestion question, Command command)
    {
        switch (command)
        {
            case Command.Up:
                _equipChoice = 0;
                HostSound(66);
                break;
            case Command.Left:
                _equipChoice = 1;
                HostSound(66);
                break;
            case Command.Right:
                _equipChoice = 2;
                HostSound(66);
                break;
            case Command.Down:
                _equipChoice = 3;
                HostSound(66);
                break;
            case Command.Cancel:
                HostSound(67);
                Answer(new EquipMenuAnswer(null));
                break;
            case Command.Confirm:
            case Command.Info:
                HostSound(67);
                Answer(new EquipMenuAnswer((DiamondChoice)_equipChoice));
                break;
        }
    }

    /// Lets the text run on without waiting for a button.
    public static bool AutoText { get; set; }

    public void ShowNotice(string line)
    {
        _notice.Clear();
        _notice.Add(line);
        GD.Print("CAMP: " + line);
    }

    private void BeginMessage(MessageShown message)
    {
        var text = _content.Text;
        var data = _content.BattleData;
        var arguments = new DialogueArguments(
            message.Names.Count > 0 ? message.Names[0] : 0,
            message.Names.Count > 1 ? message.Names[1] : 0,
            (int)message.Number.GetValueOrDefault(),
            index => index >= 30
                ? _content.EnemyName(index)
                : State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == index).Name ?? $"ALLY {index}",
            spell => spell < 0 || spell >= data.Spells.Names.Length ? "" : data.Spells.Names[spell],
            item => data.Items[item & 127].Name.Replace('\r', ' ').Replace('\n', ' '),
            cls => cls >= 0 && cls < _content.ClassNames.Count ? _content.ClassNames[cls] : "",
            State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == 0).Name ?? "Bowie",
            message.Names);
        var portrait = message.Portrait;
        if (portrait is null && _inCaravan && message.Line is >= 90 and <= 104)
            portrait = State.Saved.SetFlags.Contains(70) ? 31 : 11;
        // A new window is made only when the portrait changes or was down. Lines from the same
        // speaker keep the window that is already open.
        if (portrait is { } face && (_portrait != face || !_portraitUp))
        {
            _dialogue = new DialogueWindow(text.SymbolMap, text.Font, 3);
            _portrait = face;
            _portraitUp = true;
            _blink = 20;
        }
        else if (_dialogue is null)
            _dialogue = new DialogueWindow(text.SymbolMap, text.Font, 3);
        if (CampLog) GD.Print($"CAMPLOG line {message.Line}");
        // The current page is taken before typing starts, so the old text stays drawn until the
        // first step of the new line arrives.
        var page = _dialogue.Current;
        _steps = _dialogue.Type(text.String(message.Line), arguments, HostSettings.MessageSpeed);
        _stepIndex = -1;
        _wait = 0;
        _waitForButton = false;
        _skipTyping = false;
        _page = page;
        _message = message;
        MessagesShown++;
    }

    private void TickMessage()
    {
        if (_message is null) return;
        if (_stepIndex >= 0 && _stepIndex < _steps.Length)
        {
            var step = _steps[_stepIndex];
            if (step.Kind == TypeKind.WaitForButton)
            {
                _waitForButton = true;
                // AutoText passes through button waits and frame delays in the same tick, so a
                // script never stalls on text.
                if (!AutoText) return;
                _waitForButton = false;
            }
            else if (_wait > 0)
            {
                if (!AutoText)
                {
                    _wait--;
                    return;
                }
                _wait = 0;
            }
        }
        // Past the last step the message ends but the last page stays in _page, so the dialogue
        // window keeps showing the finished text until something clears it.
        if (++_stepIndex >= _steps.Length)
        {
            _message = null;
            _stepIndex = -1;
            _page = _steps.Length > 0 ? _steps[_steps.Length - 1].Page : null;
            return;
        }
        var next = _steps[_stepIndex];
        _page = next.Page;
        Typewriter.Bleeps(next);
        // A step holds the typewriter for its wait plus the tick that reached it. A glyph of 2
        // frames stays 3 ticks and any other step of 2 frames stays 2. The floor of 0 keeps a
        // zero-frame step to a single tick.
        _wait = next.Kind == TypeKind.WaitForButton
            ? 0
            : Math.Max(0, next.Frames - 1 + (next.Kind == TypeKind.Glyph ? 1 : 0));
        if (next.Kind == TypeKind.WaitForButton) _waitForButton = true;
    }

    private void PressMessage(Command command)
    {
        if (command is not (Command.Confirm or Command.Info or Command.Cancel)) return;
        // While a message is up, the step index is always below the step count, so the first press
        // jumps to the last step or, at a button wait, ends the message. Holding that press to
        // finish typing means a second press is needed to close.
        if (_skipTyping || _waitForButton || _stepIndex < _steps.Length)
        {
            _skipTyping = true;
            if (_waitForButton)
            {
                _waitForButton = false;
                _message = null;
                _stepIndex = _steps.Length;
                _page = _steps.Length > 0 ? _steps[_steps.Length - 1].Page : null;
                return;
            }
            _wait = 0;
            // Landing on the last step lets the next tick end the message, or stop again if that
            // step is itself a button wait.
            _stepIndex = _steps.Length - 1;
            _page = _steps[_steps.Length - 1].Page;
            return;
        }
        _message = null;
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

    private ImageTexture Texture(string key, Func<ImageTexture> build)
    {
        if (!_textures.TryGetValue(key, out var texture))
        {
            // At more than 300 textures the whole cache is dropped before the new one is added,
            // rather than evicting single entries.
            if (_textures.Count > 300) _textures.Clear();
            var start = Perf.Start();
            _textures[key] = texture = build();
            Perf.End("camp.window", start);
        }
        return texture;
    }

    private ImageTexture WindowTexture(string key, Func<TileWindow> build, IReadOnlyList<IconSlot>? icons = null,
        PortraitGraphics? portrait = null, bool closed = false, bool mouth = false, TileSet? menuTiles = null) =>
        Texture(key, () => MemberRender.Window(build(), Ui, UiPalette, icons, portrait, closed, menuTiles, mouth));

    private void InstallIconSource()
    {
        var icons = _content.Icons;
        MemberScreen.IconSource = slot =>
        {
            var art = slot.Kind switch
            {
                IconKind.Item => slot.Broken ? icons.BrokenItemIcon(slot.Index) : icons.ItemIcon(slot.Index, false),
                IconKind.Spell => IconGraphics.HasIcon(IconGraphics.SpellIconNumber(slot.Index))
                    ? icons.SpellIcon(slot.Index, false)
                    : null,
                IconKind.Jewel => icons.Icon(slot.Index == 0 ? 146 : 147, false),
                _ => null,
            };
            return art is null ? null : CornersCleaned(art);
        };
    }

    private void DrawNotice(CanvasItem canvas)
    {
        if (_notice.Count == 0) return;
        var texture = Texture("notice|" + string.Join("/", _notice),
            () => BattleWindows.Text(30, _notice).Render(Ui, UiPalette, null));
        canvas.DrawTexture(texture, new Vector2(8, 8));
    }

    private void StartIconBlink(int from, int delay = 0)
    {
        _iconBlinkStart = _tick + delay;
        _iconBlinkFrom = from;
    }

    private bool IconHighlighted()
    {
        // Frame 0 is the tick after the blink start, so a delay of 1 shows nothing until two ticks
        // after the call.
        var frame = _tick - _iconBlinkStart - 1;
        if (frame < 0) return false;
        // The icon is lit while the countdown value is 15 or more. It counts down from the start
        // value once, then repeats every 30 frames. With a start of 30, frames 0–15 are lit and
        // 16–29 dark, then each 30-frame cycle is lit 16 and dark 14. With 29, the first lit run
        // is frames 0–14.
        return (frame < _iconBlinkFrom ? _iconBlinkFrom - frame : 30 - (frame - _iconBlinkFrom) % 30) >= 15;
    }

    private ImageTexture Sprite(string key, Func<ImageTexture> build) => Texture("sprite|" + key, build);

    private void DrawMarkers(CanvasItem canvas)
    {
        if (_question is ShopScreenQuestion shop && _message is null)
        {
            DrawShopMarkers(canvas, shop);
            return;
        }
        if (_question is not MembersListQuestion members || _message is not null || _members is null) return;
        if (_slides.IsUp("camp-list")) DrawListMarkers(canvas, members);
        if (members.Page == MembersListPage.Items && _slides.IsUp("camp-summary")) DrawItemCross(canvas);
    }

    private void DrawListMarkers(CanvasItem canvas, MembersListQuestion question)
    {
        // The row highlight is shown 14 ticks in every 20 and stays steady while a slot is being
        // picked. Arrows show on ticks 7–19.
        if (_pickItemSlot || _tick % 20 < 14)
        {
            var left = Sprite("highlight",
                () => TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 0, 4, 2, UiPalette));
            var right = Sprite("highlight-mirrored", () => MemberRender.Mirrored(left));
            // Rows are 16 pixels apart starting at 132.
            var y = 132 + 16 * _memberSelected;
            canvas.DrawTexture(left, new Vector2(28, y));
            canvas.DrawTexture(right, new Vector2(60, y));
        }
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
        if (!_slides.IsUp("camp-shop")) return;
        var graphics = _content.Services.Shop;
        var pages = Math.Max(1, (question.Items.Count + 6 - 1) / 6);
        if (_tick % 20 < 14)
        {
            var highlight = Sprite("shop-highlight",
                () => TileWindow.Sprite(graphics.HighlightTiles, 0, 4, 4, UiPalette));
            canvas.DrawTexture(highlight, new Vector2(28 + 32 * _shopSelection, 17));
        }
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

    private ImageTexture ArrowTile(bool flip) =>
        Texture(flip ? "arrowtile-up" : "arrowtile-down", () =>
        {
            var window = new TileWindow(1, 1);
            window.Put(0, 0, 100, false, flip);
            return MemberRender.Window(window, Ui, UiPalette, null, null, false, null, false);
        });

    /// Sets the four corner pixels of a 16x24 icon to colour 15.
    private static IndexedImage CornersCleaned(IndexedImage art)
    {
        // The pixels are copied, so the icon art passed in is left unchanged. Indexing assumes the
        // art is exactly 16 wide.
        var pixels = art.Pixels.ToArray();
        foreach (var (x, y) in new[] { (0, 0), (15, 0), (0, 23), (15, 23) })
            pixels[y * 16 + x] = 15;
        // The copied array is wrapped as the immutable array without another copy.
        return new IndexedImage(16, 24, ImmutableCollectionsMarshal.AsImmutableArray(pixels));
    }

    private void DrawItemCross(CanvasItem canvas)
    {
        var list = _members!.Members;
        // Uses the member being picked from, else the highlighted row, clamped into the list.
        var index = _memberPicked ?? list[Math.Clamp(_memberFirst + _memberSelected, 0, list.Count - 1)];
        var who = State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == index);
        var picking = _pickItemSlot;
        for (var slot = 0; slot < CrossPlaces.Length; slot++)
        {
            var item = slot < who.Items.Length ? who.Items[slot].Item : 127;
            var lit = picking && slot == _itemSlotChoice && IconHighlighted();
            var art = CornersCleaned(_content.Icons.ItemIcon(item, lit));
            var texture = Sprite($"cross|{item}|{lit}", () => MemberRender.Sprite(art, UiPalette));
            var (x, y) = CrossPlaces[slot];
            // Places are in tiles within the summary window. Slot 0 at (5,5) lands at pixel
            // (120,48).
            canvas.DrawTexture(texture, new Vector2((SummaryX + x) * 8, (SummaryY + y) * 8));
        }
        // The slot highlight waits for the same delay as the icon blink.
        if (!picking || _tick - _iconBlinkStart - 1 < 0) return;
        var box = Sprite("pick-highlight",
            () => TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 0, 4, 2, UiPalette));
        var middle = Sprite("pick-highlight-middle",
            () => TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 2, 2, 2, UiPalette));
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
        // The hub is rebuilt when anything it shows changes, and every 60 ticks regardless.
        if (_hubWindow is null || inHub != _hubWasInHub || _hubSelectionShown != _hubSelection
            || _hubRevisionShown != _hubRevision || _hubGoldShown != gold || _tick % 60 == 0)
        {
            var entries = HubEntries();
            var selected = Math.Clamp(_hubSelection, 0, entries.Count - 1);
            var goldLine = $"GOLD {gold}";
            var width = HubWidth(entries, goldLine);
            // Centred on a 32-tile row. A width of 14 puts the window at tile 9.
            var x = (32 - width) / 2;
            _hubWindow = HubTexture(selected, entries, goldLine, width);
            _hubEntries = entries;
            _hubSelectionShown = _hubSelection;
            _hubRevisionShown = _hubRevision;
            _hubGoldShown = gold;
            _hubWidthShown = width;
            _hubXShown = x;
        }
        // Reported in tiles. Rows are the two frame edges, CAMP, GOLD, then one per entry.
        HubWindow = (_hubXShown, HubY, _hubWidthShown, _hubEntries!.Count + 4);
        _hubWasInHub = inHub;
        _slides.Show("camp-hub", _hubWindow, 40, (_hubXShown, HubY), (_hubXShown, 29), null, 4, 3, null,
            true, false, false, null);
    }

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
                if (chosen) window.Put(1, 3 + i, 62, false, false);
            }
            return window;
        });
    }

    /// <summary>
    /// Pre-renders every hub selection, every shop label and the note, so the first moves on the
    /// hub do not stall to build textures.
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
            // Every shop choice of every kind is rendered ahead of time. Together with the step
            // after this loop, a kind with n shops is cycled n times in all.
            for (var shop = 1; shop < picker.Shops(kind).Count; shop++)
            {
                picker.Cycle(kind, 1);
                HubTexture(index, HubEntries(), gold, width);
            }
            picker.Cycle(kind, 1);
        }
        NoteTexture();
    }

    private static int HubWidth(IReadOnlyList<HubEntry> entries, string gold) =>
        Math.Max(entries.Max(entry => entry.Label.Length) + 3, Math.Max(gold.Length + 2, "CAMP".Length + 2));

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
        return WindowTexture("camp-note", () =>
        {
            var window = new TileWindow(width, height);
            window.Frame();
            for (var i = 0; i < CampNote.Length; i++)
                RomText.Write(window, 2, 1 + 2 * i, CampNote[i], false, int.MaxValue);
            return window;
        });
    }

    private void DrawMessage(CanvasItem canvas)
    {
        if (_message is null && _dialogue is null) return;
        if (_dialogue is not null && _page is { } page)
        {
            var texture = Texture("camp-dlg|" + PageSignature(page), () => DialogueImage(page));
            _slides.Show("camp-dialogue", texture, 45, FieldWindowPlaces.Dialogue.Item2,
                FieldWindowPlaces.Dialogue.Item1, null, 8, 1, null, false, false, false, null);
        }
        DrawPortrait(canvas);
    }

    private void DrawPortrait(CanvasItem canvas)
    {
        if (!_portraitUp || _portrait < 0) return;
        var closed = _blink is > 0 and <= 3;
        var portrait = _portrait;
        var texture = WindowTexture($"camp-portrait|{portrait}|{closed}",
            () => MemberScreen.PortraitWindow(_memberSource), null, _content.Portrait(portrait), closed);
        _slides.Show("camp-portrait", texture, 51, (2, 1), (-8, -10), null, 4, 1, null,
            true, false, false, null);
    }

    private ImageTexture DialogueImage(DialoguePage page)
    {
        var window = new TileWindow(DialogueWidth, DialogueHeight);
        window.Frame();
        var image = window.Render(Ui, UiPalette, null).GetImage();
        var (red, green, blue) = UiPalette[15].ToRgb8();
        // The inner area is 216 by 48 pixels, the 29-by-8 tile window less its one-tile frame. It
        // is filled with colour 15 before the 216-by-32 text raster goes in at (8,8).
        for (var y = 8; y < 56; y++)
            for (var x = 8; x < 224; x++)
                image.SetPixel(x, y, Color.Color8(red, green, blue, 255));
        var pixels = DialogueLayout.Rasterize(page, _content.Text.Font, 3);
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 216; x++)
            {
                var (r, g, b) = UiPalette[pixels[y * 216 + x]].ToRgb8();
                image.SetPixel(8 + x, 8 + y, Color.Color8(r, g, b, 255));
            }
        return ImageTexture.CreateFromImage(image);
    }

    private static string PageSignature(DialoguePage page) =>
        string.Join("/", page.Lines.Select(line => string.Concat(line.Select(glyph => $"{glyph.Symbol}@{glyph.X},"))));

    private void DrawQuestion(CanvasItem canvas, Question question)
    {
        switch (question)
        {
            case DiamondMenuQuestion diamond:
                DrawDiamond(diamond);
                break;
            case MembersListQuestion members:
                DrawMembers(members);
                break;
            case ShopScreenQuestion shop:
                DrawShop(shop);
                break;
            case YesNoQuestion:
                DrawYesNo();
                break;
            case EquipMenuQuestion equip:
                DrawEquip(equip);
                break;
        }
    }

    private void DrawDiamond(DiamondMenuQuestion question)
    {
        var menu = question.Menu switch
        {
            DiamondMenu.Caravan => _content.CaravanMenu,
            DiamondMenu.Depot => _content.DepotMenu,
            DiamondMenu.Item => _content.ItemMenu,
            _ => new BattlefieldMenuGraphics(_content.BattlefieldMenu.DiamondMenuTiles, _content.BattlefieldMenu.Names),
        };
        var choice = (int)_diamondChoice;
        // The diamond art alternates every half-second of 30 ticks, 16 ticks on frame 1 and 14 on
        // frame 0. The tile index is choice * 2 + frame.
        var frame = _tick % 30 <= 15 ? 1 : 0;
        var name = menu.Names[choice];
        var texture = WindowTexture($"camp-diamond|{(int)question.Menu}|{choice}|{frame}",
            () => BattleWindows.Diamond(Ui, name), null, null, false, false, menu.DiamondMenuTiles[choice * 2 + frame]);
        var place = FieldWindowPlaces.Diamond(false);
        _slides.Show("camp-diamond", texture, 40, place.Item2, place.Item1,
            () => FieldWindowPlaces.DiamondExit(true), 4, 3, null, true, false, false, null);
    }

    private void DrawMembers(MembersListQuestion question)
    {
        var list = question.Members;
        if (list.Count == 0) return;
        var first = Math.Clamp(_memberFirst, 0, Math.Max(0, list.Count - 1));
        var members = list.Select(i => State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == i)).ToArray();
        var who = members[Math.Clamp(first + _memberSelected, 0, members.Length - 1)];
        if (_memberSource.PortraitIndex(who) >= 0)
            _slides.Show("camp-list-portrait",
                WindowTexture("camp-list-portrait|" + who.Index, () => MemberScreen.PortraitWindow(_memberSource), null,
                    _content.Portrait(_memberSource.PortraitIndex(who)), _blink is > 0 and <= 3),
                51, FieldWindowPlaces.MembersListPortrait.Item2, FieldWindowPlaces.MembersListPortrait.Item1,
                null, 4, 2, "camp-list", true, false, false, null);
        // Held items are part of the key, so the summary is remade when a member's items change.
        var summaryKey = $"camp-summary|{who.Index}|{_memberPage}|{question.Page}|" +
            string.Join(",", who.Items.Select(i => $"{i.Item}{(i.Equipped ? "e" : "")}"));
        var summary = question.Page == MembersListPage.Items ? ItemSummary(who) : MemberScreen.Summary(_memberSource, who);
        _slides.Show("camp-summary",
            Texture(summaryKey, () => MemberRender.Window(summary.Window, Ui, UiPalette, summary.Icons, null, false, null, false)),
            52, FieldWindowPlaces.MembersListSummary.Item2, FieldWindowPlaces.MembersListSummary.Item1,
            null, 4, 2, "camp-list", true, false, false, null);
        var listKey = $"camp-list|{first}|{_memberPage}|{question.Page}|{question.Action}|{question.Item}|" +
            string.Join("/", members.Skip(first).Take(5).Select(c => c.Index));
        _slides.Show("camp-list",
            WindowTexture(listKey, () => PreviewList(question) && _memberPage == 1
                ? PreviewPage(list, first)
                : MemberScreen.List(_memberSource, members, first, _memberPage, null)),
            50, FieldWindowPlaces.MembersList.Item2, FieldWindowPlaces.MembersList.Item1,
            null, 4, 2, "camp-list", true, false, false, null);
    }

    private bool PreviewList(MembersListQuestion question) =>
        question.Item is { } item
        && _content.BattleData.Items[item & 127] is { } definition
        && (definition.IsWeapon || definition.IsRing);

    private TileWindow PreviewPage(IReadOnlyList<int> members, int first)
    {
        var window = new TileWindow(DialogueWidth, 13);
        window.Frame();
        RomText.Write(window, 2, 1, "NAME    ATTACK    DEFENSE", false, int.MaxValue);
        for (var row = 0; row < 5 && first + row < members.Count; row++)
        {
            var index = members[first + row];
            var who = State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == index);
            var y = 3 + 2 * row;
            window.Put(1, y, 176, false, false);
            RomText.Write(window, 2, y, _memberSource.NameOf(who), who.Hp == 0, 7);
            var preview = EquipWindows.GetEquipNewAttAndDef(
                State.Saved, _content.BattleData.Items, who.Index, _members!.Item!.Value);
            if (!preview.Equippable)
                RomText.Write(window, 10, y, "unequippable", true, int.MaxValue);
            else
            {
                RomText.WriteStat(window, 10, y, who.Attack.Current, 2);
                window.Put(13, y, 62, false, false);
                RomText.WriteStat(window, 14, y, preview.Attack, 2);
                RomText.WriteStat(window, 18, y, who.Defense.Current, 2);
                window.Put(21, y, 62, false, false);
                RomText.WriteStat(window, 22, y, preview.Defense, 2);
            }
        }
        return window;
    }

    private MemberWindow ItemSummary(Combatant who) =>
        new(ServiceWindows.MemberItemSummary(_memberSource, who), Array.Empty<IconSlot>());

    private void DrawShop(ShopScreenQuestion question)
    {
        var graphics = _content.Services.Shop;
        var items = question.Items;
        var count = items.Count;
        // The page is clamped to those the stock fills, at least page 0.
        var page = Math.Clamp(_shopPage, 0, Math.Max(0, (count - 1) / 6));
        var selection = Math.Clamp(_shopSelection, 0, 5);
        var start = page * 6;
        var data = _content.BattleData;
        // One cell set per page of stock, keyed by page number and the items on it.
        var key = $"{page}|" + string.Join(",", items.Skip(start).Take(6));
        if (!_cellTiles.TryGetValue(key, out var cells))
        {
            // Same cap rule as the texture cache, at more than 60 cell sets.
            if (_cellTiles.Count > 60) _cellTiles.Clear();
            _cellTiles[key] = cells = ServiceWindows.ShopCells(graphics, _content.Icons, items, start,
                item => data.Items[item].Price);
        }
        var inventory = Texture("camp-shop-window|" + key,
            () => ServiceWindows.ShopInventory(graphics).Render(Ui, UiPalette, cells));
        _slides.Show("camp-shop", inventory, 42, ShopInventoryOpen, ShopInventoryOrigin,
            () => ShopInventoryOrigin, 4, 1, null, true, false, false, null);
        var index = start + selection;
        if (index < count)
        {
            var item = items[index];
            var info = Texture($"camp-shop-info|{item}",
                () => ServiceWindows.ItemNameAndPrice(data.Items[item].Name, data.Items[item].Price).Render(Ui, UiPalette, null));
            _slides.Show("camp-shop-info", info, 43, (1 + 4 * selection, 6), ShopInfoOrigin,
                () => ShopInfoOrigin, 4, 1, null, true, false, false, null);
        }
        var gold = Texture("camp-gold|" + State.Saved.Gold,
            () => ServiceWindows.Gold(State.Saved.Gold).Render(Ui, UiPalette, null));
        _slides.Show("camp-gold", gold, 46, ShopGoldPlace.Item2, ShopGoldPlace.Item1,
            () => ShopGoldPlace.Item1, 4, 1, null, true, false, false, null);
    }

    private static string Short(string text, int width) =>
        text.Length > width ? text.Substring(0, width) : text;

    private void DrawYesNo()
    {
        var graphics = _content.YesNo;
        var phase = (int)(_tick % 40);
        // Over a 40-tick cycle the chosen face is lit at phases 0–5, 15–25 and 35–39, and dark at
        // 6–14 and 26–34. Because 39 wraps to 0, that gives two lit runs of 11 ticks and two dark
        // runs of 9.
        var lit = (phase < 15 ? 15 - phase : 20 - (phase - 15) % 20) >= 10 ? 1 : 0;
        var yes = _yesNoChoice == 0 ? lit : 0;
        var no = _yesNoChoice == 1 ? lit : 0;
        var label = _yesNoChoice == 0 ? "Yes" : "No ";
        var texture = Texture($"camp-yesno|{yes}|{no}|{label}", () =>
        {
            var window = new TileWindow(14, 3);
            for (var i = 0; i < graphics.Window.Length; i++)
            {
                var tile = graphics.Window[i];
                if (tile.TileIndex != 0 || tile.Priority)
                    window.Put(i % 14, i / 14, tile);
            }
            RomText.Write(window, 10, 1, label, false, int.MaxValue);
            var faces = ImmutableArray.CreateBuilder<byte>(1152);
            for (var i = 0; i < 9; i++)
                faces.AddRange(graphics.Faces.Tile(yes * 9 + i).ToArray());
            for (var i = 0; i < 9; i++)
                faces.AddRange(graphics.Faces.Tile((2 + no) * 9 + i).ToArray());
            return MemberRender.Window(window, Ui, UiPalette, null, null, false, new TileSet(faces.MoveToImmutable()), false);
        });
        _slides.Show("camp-yesno", texture, 60, FieldWindowPlaces.YesNo.Item2, FieldWindowPlaces.YesNo.Item1,
            () => FieldWindowPlaces.YesNoExit, 4, 2, null, true, false, false, null);
    }

    private void DrawEquip(EquipMenuQuestion question)
    {
        // The member list is drawn first so it stays behind the equip summary.
        if (_members is not null) DrawMembers(_members);
        var choice = Math.Clamp(_equipChoice, 0, question.Entries.Count - 1);
        var entry = question.Entries[choice];
        // 127 and 128 both show as "Nothing" with no icon.
        var itemName = entry.Item is 127 or 128
            ? "Nothing"
            : _content.BattleData.Items[entry.Item].Name.Replace('\r', ' ').Replace('\n', ' ');
        var who = State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == question.Member);
        var stats = choice < _equipPreview.Count
            ? _equipPreview[choice]
            : (who.Attack.Current, who.Defense.Current);
        var key = $"camp-equip|{question.Member}|{choice}|{itemName}|{stats.Item1}|{stats.Item2}";
        var texture = Texture(key, () =>
        {
            var window = new TileWindow(21, 13);
            window.Frame();
            var x = RomText.Write(window, 1, 1, _memberSource.NameOf(who), false, int.MaxValue) + 1;
            x = RomText.Write(window, x, 1, _memberSource.ClassName(who), false, int.MaxValue) + 1;
            window.Put(x++, 1, 76, false, false);
            // The level takes two digits from 10 on.
            RomText.WriteNumber(window, x, 1, who.Level, who.Level >= 10 ? 2 : 1);
            RomText.Write(window, 1, 3, "EQUIPMENT", false, int.MaxValue);
            RomText.Write(window, 1, 4, Short(itemName, 9), false, int.MaxValue);
            RomText.Write(window, 1, 6, "ATT", false, int.MaxValue);
            RomText.WriteNumber(window, 4, 6, stats.Item1, 3);
            RomText.Write(window, 1, 8, "DEF", false, int.MaxValue);
            RomText.WriteNumber(window, 4, 8, stats.Item2, 3);
            RomText.Write(window, 1, 10, "AGI", false, int.MaxValue);
            RomText.WriteNumber(window, 4, 10, who.Agility.Current & 127, 3);
            RomText.Write(window, 1, 12, "MOV", false, int.MaxValue);
            RomText.WriteNumber(window, 4, 12, who.Move.Current, 3);
            var icons = new List<IconSlot>();
            if (entry.Item is not (127 or 128))
                icons.Add(new IconSlot(17, 1, IconKind.Item, entry.Item, false));
            return MemberRender.Window(window, Ui, UiPalette, icons, null, false, null, false);
        });
        _slides.Show("camp-summary", texture, 52, FieldWindowPlaces.MembersListSummary.Item2,
            FieldWindowPlaces.MembersListSummary.Item1, null, 4, 2, "camp-list", true, false, false, null);
    }
}
