using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Services;
using SF2.Core.Field.Services;
using SF2.Core.Game;
using SF2.Core.Game.Rules;
using SF2.Core.Text;
using SF2.Host.Audio;
using SF2.Host.Battle;
using Side = SF2.Core.Battle.Side;
using TileSet = SF2.Core.Data.Graphics.TileSet;

namespace SF2.Host.Services;

/// <summary>
/// The shop and the church as a screen: the routine Core runs (<see cref="Shop"/>,
/// <see cref="Church"/>) tells its lines and asks its questions, and this screen types the
/// lines, shows the keeper's portrait and answers each question through its window — the
/// diamond menu, yes/no, the members list, the shop's stock and the equip menu.
/// </summary>
/// <remarks>
/// Two ways in: <see cref="Setup"/> runs the service on its own over a state
/// (<see cref="ServiceRun"/>), reading the pad itself; <see cref="SetupSession"/> serves a
/// running game whose session is asking (the camp, the story), and its host hands it the presses.
/// </remarks>
public partial class ServiceScreen : Node2D, IGameFrameTick
{
    private const int DialogueWidth = ServiceWindows.DialogueWidth;
    private const int DialogueHeight = ServiceWindows.DialogueHeight;
    private const int SummaryX = 10;
    private const int SummaryY = 1;

    /// <summary>Where the four item icons sit in the item summary, in tiles: up, left, right, down.</summary>
    private static readonly (int X, int Y)[] CrossPlaces = { (5, 5), (2, 7), (8, 7), (5, 9) };

    private static readonly (int, int) ShopInventoryOrigin = (2, 247);
    private static readonly (int, int) ShopInventoryOpen = (2, 1);
    private static readonly (int, int) ShopInfoOrigin = (-10, 6);
    private static readonly ((int, int), (int, int)) GoldPlace = ((32, 23), (22, 23));

    /// <summary>Lets the text run on without waiting for a button.</summary>
    public static bool AutoText { get; set; }

    /// <summary>Plays the service's sounds and the windows' slides.</summary>
    public AudioService? Audio { get; set; }

    /// <summary>Writes the game when the service asks to be saved (the church's SAVE).</summary>
    public Action<GameState>? Save { get; set; }

    /// <summary>The service has ended and its last line has been read.</summary>
    public bool Finished { get; private set; }

    /// <summary>Takes a press: nothing slides and the service still runs.</summary>
    public bool InputReady => !Finished && !_slides.Busy;

    /// <summary>Nothing slides, types or waits to be typed.</summary>
    public bool Settled => !_slides.Busy && _message is null && !Typing && _messages.Count == 0;

    /// <summary>The events this screen does not show (a map script's own steps after the service),
    /// in order, for the host to play once the screen has finished.</summary>
    public IReadOnlyList<GameEvent> Leftover => _leftover;

    /// <summary>The questions answered, the lines shown and the saves asked for.</summary>
    public int AnswersGiven { get; private set; }
    public int MessagesShown { get; private set; }
    public int SavesMade { get; private set; }

    private readonly WindowSlides _slides = new();
    private readonly Dictionary<string, ImageTexture> _textures = new();
    private readonly Dictionary<string, TileSet> _cellTiles = new();
    private readonly Queue<MessageShown> _messages = new();
    private readonly List<string> _notice = new();
    private readonly List<GameEvent> _leftover = new();
    /// <summary>A fixed seed makes the portrait's blinks repeat from run to run.</summary>
    private readonly Random _blinkRandom = new(1525);
    private RomContent _content = null!;
    private MemberScreenSource _memberSource = null!;
    private Node2D _hud = null!;
    private ServiceKind _kind;
    private int? _keeperPortrait;
    private bool _showGold;
    private bool _readsPad;
    private GameState _before = null!;
    private Func<GameState> _state = null!;
    private Func<Question?> _pending = null!;
    private Func<Answer, IReadOnlyList<GameEvent>> _answer = null!;
    private long _tick;

    private Question? _question;
    private MessageShown? _message;
    private DialogueWindow? _dialogue;
    private ImmutableArray<TypeStep> _steps;
    private int _stepIndex = -1;
    private int _wait;
    private bool _waitForButton;
    private DialoguePage? _page;
    private int _portrait = -1;
    private bool _portraitUp;
    private int _blink = 20;

    private DiamondChoice _diamondChoice;
    private int _yesNoChoice;
    private MembersListQuestion? _members;
    private int _memberFirst;
    private int _memberSelected;
    private int _memberPage;
    private int? _memberPicked;
    private bool _pickItemSlot;
    private int _itemSlotChoice;
    private int _shopPage;
    private int _shopSelection;
    private EquipMenuQuestion? _equip;
    private int _equipChoice;
    private IReadOnlyList<(int Attack, int Defense)> _equipPreview = Array.Empty<(int, int)>();

    private GameState State => _state();
    private Palette UiPalette => _content.SpritePalette;
    private BattleUiGraphics Ui => _content.Ui;
    private bool Typing => _stepIndex >= 0 && _stepIndex < _steps.Length && !_waitForButton;

    /// <summary>
    /// Runs the service on its own over <paramref name="state"/>: the church, or the shop with
    /// inventory <paramref name="shop"/>. The keeper's portrait is <paramref name="portrait"/>
    /// (none when null); <paramref name="showGold"/> keeps the party's gold in view.
    /// </summary>
    public void Setup(RomContent content, GameState state, ServiceKind kind, int shop, int? portrait, bool showGold)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(state);
        var routine = kind == ServiceKind.Church
            ? Church.Menu(content.BattleData)
            : Shop.Menu(content.BattleData, content.ServiceTables.Shops[shop]);
        var run = new ServiceRun(routine, state);
        Begin(content, kind, portrait, showGold, GameStateCopy.Clone(state),
            () => run.State, () => run.Pending, run.Answer);
        _readsPad = true;
        Enqueue(run.Start(), 0);
        GD.Print($"SF2 services: the {Name} runs on its own, {(run.Finished ? "finished at once" : $"asking {run.Pending?.GetType().Name}")}.");
    }

    /// <summary>
    /// Serves a running game whose session asks for the service: the events it told when the
    /// service opened (those from <paramref name="shown"/> on are this screen's to show), the
    /// state <paramref name="before"/> it, and the session to answer.
    /// </summary>
    public void SetupSession(RomContent content, IGameSession session, ServiceKind kind, int? portrait, bool showGold,
        GameState before, IReadOnlyList<GameEvent> events, int shown)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(events);
        // A story session keeps the service's own copy of the game while it asks (GameSession.Waiting).
        Begin(content, kind, portrait, showGold, before,
            () => session is GameSession { Waiting: { } waiting } ? waiting : session.State,
            () => session.Mode == GameMode.Asking ? session.Pending : null,
            session.Answer);
        _readsPad = false;
        Enqueue(events, shown);
    }

    private string Name => _kind == ServiceKind.Church ? "church" : "shop";

    private void Begin(RomContent content, ServiceKind kind, int? portrait, bool showGold, GameState before,
        Func<GameState> state, Func<Question?> pending, Func<Answer, IReadOnlyList<GameEvent>> answer)
    {
        _content = content;
        _kind = kind;
        _keeperPortrait = portrait;
        _showGold = showGold;
        _before = before;
        _state = state;
        _pending = pending;
        _answer = answer;
        _memberSource = new MemberScreenSource(content, () => State.Saved);
        _slides.OnWindowMoved = word => Sound(word);
        // Above the field and the camp's world: the windows sit on their own layer.
        var layer = new CanvasLayer { Layer = 10 };
        _hud = new DrawNode { OnDraw = Draw };
        layer.AddChild(_hud);
        AddChild(layer);
        InstallIconSource();
        if (portrait is { } face) OpenPortrait(face);
    }

    /// <summary>One line on what the service did.</summary>
    public string Report() =>
        $"{Name}: {_tick} frames, {MessagesShown} lines, {AnswersGiven} answers, {SavesMade} saves, " +
        $"gold {_before.Saved.Gold} -> {State.Saved.Gold}, finished {Finished}" +
        (_notice.Count > 0 ? $", notice \"{string.Join(" ", _notice)}\"" : "");

    public void GameFrame()
    {
        _tick++;
        if (_readsPad && PadInput.Command is { } command) Press(command);
        _slides.Frame(false);
        TickMessage();
        // The next line waits for the one being typed, and a question waits for every line before it.
        if (_message is null && _messages.Count > 0) BeginMessage(_messages.Dequeue());
        if (_message is null && _messages.Count == 0 && !Finished)
        {
            if (_pending() is { } pending) SettleQuestion(pending);
            else Finish();
        }
        TickBlink();
        _hud.QueueRedraw();
    }

    private void Finish()
    {
        Finished = true;
        _question = null;
        _dialogue = null;
        _portraitUp = false;
        _slides.Clear();
        GD.Print($"SF2 services: {Report()}");
    }

    private void Sound(int word) => Audio?.Play(SF2.Core.Sound.SoundCommand.FromWord(word));

    /// <summary>A press: it finishes or closes the line up, else answers the question up.</summary>
    public void Press(Command command)
    {
        if (Finished || _slides.Busy) return;
        _notice.Clear();
        if (_message is not null)
        {
            PressMessage(command);
            return;
        }
        if (_question is { } question) PressQuestion(question, command);
    }

    private void Enqueue(IReadOnlyList<GameEvent> events, int first)
    {
        for (var i = first; i < events.Count; i++)
            switch (events[i])
            {
                case MessageShown message:
                    _messages.Enqueue(message);
                    break;
                case SaveRequested:
                    Save?.Invoke(GameStateCopy.Clone(State));
                    SavesMade++;
                    GD.Print($"SF2 services: the {Name} saved the game.");
                    break;
                case SpeakerSet { Portrait: { } face }:
                    OpenPortrait(face);
                    break;
                case SpeakerPortraitClosed:
                    _portraitUp = false;
                    break;
                // The rest (a map script's own steps after the service) is the host's to play.
                default:
                    _leftover.Add(events[i]);
                    break;
            }
    }

    private void OpenPortrait(int face)
    {
        _portrait = face;
        _portraitUp = true;
        _blink = 20;
    }

    private void Answer(Answer answer)
    {
        _question = null;
        _dialogue = null;
        _page = null;
        IReadOnlyList<GameEvent> events;
        try
        {
            events = _answer(answer);
        }
        catch (NotSupportedException e)
        {
            // A step the game has no port for (the church's suspend to the witch) is a notice; the
            // question stays up.
            ShowNotice(e.Message);
            return;
        }
        AnswersGiven++;
        Enqueue(events, 0);
    }

    private void ShowNotice(string line)
    {
        _notice.Clear();
        _notice.Add(line);
        GD.Print("SF2 services: " + line);
    }

    private void SettleQuestion(Question pending)
    {
        if (_question is not null || Typing) return;
        // A yes/no sits under the line that asked it; every other question clears the dialogue.
        if (pending is not YesNoQuestion)
        {
            _dialogue = null;
            _page = null;
        }
        _question = pending;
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
                _memberPage = 0;
                _memberPicked = null;
                _pickItemSlot = false;
                _itemSlotChoice = 0;
                break;
            case ShopScreenQuestion:
                _shopPage = 0;
                _shopSelection = 0;
                break;
            case EquipMenuQuestion equip:
                _equip = equip;
                _equipChoice = equip.Equipped ?? (equip.Entries.Count == 4 ? 0 : 3);
                _equipPreview = equip.Entries.Select(entry =>
                {
                    var preview = EquipWindows.GetEquipNewAttAndDef(State.Saved, _content.BattleData.Items, equip.Member, entry.Item);
                    return (preview.Attack, preview.Defense);
                }).ToList();
                break;
            default:
                throw new NotSupportedException($"the {Name} screen has no window for the question {pending.GetType().Name}");
        }
    }

    private void PressQuestion(Question question, Command command)
    {
        switch (question)
        {
            case DiamondMenuQuestion:
                PressDiamond(command);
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
        }
    }

    private void PressDiamond(Command command)
    {
        switch (command)
        {
            case Command.Up or Command.Left or Command.Right or Command.Down:
                _diamondChoice = command switch
                {
                    Command.Up => DiamondChoice.Up,
                    Command.Left => DiamondChoice.Left,
                    Command.Right => DiamondChoice.Right,
                    _ => DiamondChoice.Down,
                };
                Sound(66);
                break;
            case Command.Cancel:
                Answer(new DiamondMenuAnswer(null));
                break;
            case Command.Confirm or Command.Info:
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
                Sound(66);
                break;
            case Command.Right:
                _yesNoChoice = 1;
                Sound(66);
                break;
            case Command.Cancel:
                Sound(67);
                Answer(new YesNoAnswer(false));
                break;
            case Command.Confirm or Command.Info:
                Sound(67);
                Answer(new YesNoAnswer(_yesNoChoice == 0));
                break;
        }
    }

    private void PressMembers(MembersListQuestion question, Command command)
    {
        var members = question.Members;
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
            // Five rows show; the cursor moves inside them and scrolls the list at an edge.
            case Command.Up:
                if (_memberSelected > 0) _memberSelected--;
                else if (_memberFirst > 0) _memberFirst--;
                Sound(66);
                break;
            case Command.Down:
                if (_memberFirst + _memberSelected + 1 < members.Count)
                {
                    if (_memberSelected + 1 < 5) _memberSelected++;
                    else _memberFirst++;
                }
                Sound(66);
                break;
            case Command.Left or Command.Right:
                _memberPage = 1 - _memberPage;
                Sound(66);
                break;
            case Command.Cancel:
                Sound(67);
                Answer(MembersListAnswer.Cancelled);
                break;
            case Command.Confirm or Command.Info:
                var member = members[_memberFirst + _memberSelected];
                if (question.Page == MembersListPage.Stats)
                {
                    Sound(67);
                    Answer(new MembersListAnswer(member, null, null));
                    return;
                }
                var held = State.Saved.Combatants[member].Items.Count(slot => slot.Item != 127);
                // A giver with nothing to give, or a member who can wear nothing, is refused.
                if (question.Action == ItemAction.Give && held == 0
                    || question.Action == ItemAction.Equip && !CanEquipAnything(member))
                {
                    Sound(68);
                    return;
                }
                Sound(67);
                // A giver picks the slot; a receiver picks one only when its hands are full.
                if (question.Action == ItemAction.Give ? held > 0 : question.Action == ItemAction.Receive && held == 4)
                {
                    _memberPicked = member;
                    _itemSlotChoice = 0;
                    _pickItemSlot = true;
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
            if (index < items.Length && items[index].Item != 127)
            {
                _itemSlotChoice = index;
                Sound(66);
            }
            return;
        }
        if (command == Command.Cancel)
        {
            _pickItemSlot = false;
            _memberPicked = null;
            Sound(67);
            return;
        }
        Sound(67);
        Answer(new MembersListAnswer(_memberPicked, _itemSlotChoice, null));
    }

    private void PressShop(ShopScreenQuestion question, Command command)
    {
        var count = question.Items.Count;
        if (count == 0)
        {
            Answer(new ShopScreenAnswer(null));
            return;
        }
        // Six items to a page, the last page short.
        var pages = (count + 5) / 6;
        switch (command)
        {
            case Command.Right when _shopPage * 6 + _shopSelection + 1 < count:
                if (++_shopSelection >= 6)
                {
                    _shopPage++;
                    _shopSelection = 0;
                }
                Sound(66);
                break;
            case Command.Left when _shopPage * 6 + _shopSelection > 0:
                if (--_shopSelection < 0)
                {
                    _shopPage--;
                    _shopSelection = 5;
                }
                Sound(66);
                break;
            case Command.Up when _shopPage > 0:
                _shopPage--;
                Sound(66);
                break;
            case Command.Down when _shopPage + 1 < pages:
                _shopPage++;
                // A short last page keeps the cursor on its last item.
                _shopSelection = Math.Min(_shopSelection, count - 1 - _shopPage * 6);
                Sound(66);
                break;
            case Command.Cancel:
                Sound(67);
                Answer(new ShopScreenAnswer(null));
                break;
            case Command.Confirm or Command.Info when _shopPage * 6 + _shopSelection < count:
                Sound(67);
                Answer(new ShopScreenAnswer(_shopPage * 6 + _shopSelection));
                break;
        }
    }

    private void PressEquip(EquipMenuQuestion question, Command command)
    {
        switch (command)
        {
            case Command.Up or Command.Left or Command.Right or Command.Down:
                var choice = command switch { Command.Up => 0, Command.Left => 1, Command.Right => 2, _ => 3 };
                if (choice < question.Entries.Count)
                {
                    _equipChoice = choice;
                    Sound(66);
                }
                break;
            case Command.Cancel:
                Sound(67);
                Answer(new EquipMenuAnswer(null));
                break;
            case Command.Confirm or Command.Info:
                Sound(67);
                Answer(new EquipMenuAnswer((DiamondChoice)_equipChoice));
                break;
        }
    }

    private void BeginMessage(MessageShown message)
    {
        var text = _content.Text;
        var data = _content.BattleData;
        var allies = State.Saved.Combatants;
        var arguments = new DialogueArguments(
            message.Names.Count > 0 ? message.Names[0] : 0,
            message.Names.Count > 1 ? message.Names[1] : 0,
            (int)message.Number.GetValueOrDefault(),
            index => index >= 30
                ? _content.EnemyName(index)
                : allies.FirstOrDefault(c => c.Side == Side.Ally && c.Index == index)?.Name ?? $"ALLY {index}",
            spell => spell < 0 || spell >= data.Spells.Names.Length ? "" : data.Spells.Names[spell],
            item => data.Items[item & 127].Name.Replace('\r', ' ').Replace('\n', ' '),
            cls => cls >= 0 && cls < _content.ClassNames.Count ? _content.ClassNames[cls] : "",
            allies.FirstOrDefault(c => c.Side == Side.Ally && c.Index == 0)?.Name ?? "Bowie",
            message.Names);
        if (message.Portrait is { } face && (_portrait != face || !_portraitUp)) OpenPortrait(face);
        _dialogue ??= new DialogueWindow(text.SymbolMap, text.Font, 3);
        _page = _dialogue.Current;
        _steps = _dialogue.Type(text.String(message.Line), arguments, HostSettings.MessageSpeed);
        _stepIndex = -1;
        _wait = 0;
        _waitForButton = false;
        _message = message;
        MessagesShown++;
    }

    private void TickMessage()
    {
        if (_message is null) return;
        if (_stepIndex >= 0 && _stepIndex < _steps.Length)
        {
            if (_steps[_stepIndex].Kind == TypeKind.WaitForButton)
            {
                _waitForButton = true;
                if (!AutoText) return;
                _waitForButton = false;
            }
            else if (_wait > 0 && !AutoText)
            {
                _wait--;
                return;
            }
        }
        // Past the last step the line ends and its last page stays up.
        if (++_stepIndex >= _steps.Length)
        {
            EndMessage();
            return;
        }
        var next = _steps[_stepIndex];
        _page = next.Page;
        Typewriter.Bleeps(next);
        _wait = next.Kind == TypeKind.WaitForButton ? 0 : Math.Max(0, next.Frames - 1 + (next.Kind == TypeKind.Glyph ? 1 : 0));
        if (next.Kind == TypeKind.WaitForButton) _waitForButton = true;
    }

    private void EndMessage()
    {
        _message = null;
        _stepIndex = -1;
        _waitForButton = false;
        _page = _steps.Length > 0 ? _steps[^1].Page : null;
    }

    private void PressMessage(Command command)
    {
        if (command is not (Command.Confirm or Command.Info or Command.Cancel)) return;
        // At a button wait the press closes the line; while typing it jumps to the last step.
        if (_waitForButton || _steps.Length == 0)
        {
            EndMessage();
            return;
        }
        _wait = 0;
        _stepIndex = _steps.Length - 1;
        _page = _steps[^1].Page;
    }

    private void TickBlink()
    {
        if (!_portraitUp)
        {
            _blink = 20;
            return;
        }
        // The eyes close on the count's last three ticks, then it restarts at 30 to 149.
        if (--_blink == 0) _blink = 30 + _blinkRandom.Next(120);
    }

    private void InstallIconSource()
    {
        var icons = _content.Icons;
        MemberScreen.IconSource = slot =>
        {
            var art = slot.Kind switch
            {
                IconKind.Item => slot.Broken ? icons.BrokenItemIcon(slot.Index) : icons.ItemIcon(slot.Index, false),
                IconKind.Spell => IconGraphics.HasIcon(IconGraphics.SpellIconNumber(slot.Index)) ? icons.SpellIcon(slot.Index, false) : null,
                IconKind.Jewel => icons.Icon(slot.Index == 0 ? 146 : 147, false),
                _ => null,
            };
            return art is null ? null : CornersCleaned(art);
        };
    }

    /// <summary>The four corner pixels of a 16x24 icon set to colour 15, on a copy.</summary>
    private static IndexedImage CornersCleaned(IndexedImage art)
    {
        var pixels = art.Pixels.ToArray();
        foreach (var (x, y) in new[] { (0, 0), (15, 0), (0, 23), (15, 23) })
            pixels[y * 16 + x] = 15;
        return new IndexedImage(16, 24, ImmutableCollectionsMarshal.AsImmutableArray(pixels));
    }

    private ImageTexture Texture(string key, Func<ImageTexture> build)
    {
        if (!_textures.TryGetValue(key, out var texture))
        {
            // Past 300 pictures the cache starts over rather than evicting one by one.
            if (_textures.Count > 300) _textures.Clear();
            _textures[key] = texture = build();
        }
        return texture;
    }

    private ImageTexture WindowTexture(string key, Func<TileWindow> build, IReadOnlyList<IconSlot>? icons = null,
        PortraitGraphics? portrait = null, bool closed = false, TileSet? menuTiles = null) =>
        Texture(key, () => MemberRender.Window(build(), Ui, UiPalette, icons, portrait, closed, menuTiles, false));

    private void Draw(CanvasItem canvas)
    {
        if (Finished) return;
        DrawDialogue();
        DrawPortrait();
        if (_showGold) DrawGold();
        if (_question is { } question && _message is null) DrawQuestion(canvas, question);
        DrawNotice(canvas);
        _slides.Draw(canvas);
    }

    private void DrawDialogue()
    {
        if (_dialogue is null || _page is not { } page) return;
        var texture = Texture("svc-dlg|" + PageSignature(page), () => DialogueImage(page));
        _slides.Show("svc-dialogue", texture, 45, FieldWindowPlaces.Dialogue.Home, FieldWindowPlaces.Dialogue.From,
            null, 8, 1, null, false, false, false, null);
    }

    private void DrawPortrait()
    {
        if (!_portraitUp || _portrait < 0) return;
        var closed = _blink is > 0 and <= 3;
        var portrait = _portrait;
        var texture = WindowTexture($"svc-portrait|{portrait}|{closed}",
            () => MemberScreen.PortraitWindow(_memberSource), null, _content.Portrait(portrait), closed);
        _slides.Show("svc-portrait", texture, 51, (2, 1), (-8, -10), null, 4, 1, null, true, false, false, null);
    }

    private void DrawGold()
    {
        var gold = State.Saved.Gold;
        var texture = Texture("svc-gold|" + gold, () => ServiceWindows.Gold(gold).Render(Ui, UiPalette, null));
        _slides.Show("svc-gold", texture, 46, GoldPlace.Item2, GoldPlace.Item1, () => GoldPlace.Item1, 4, 1, null,
            true, false, false, null);
    }

    private void DrawNotice(CanvasItem canvas)
    {
        if (_notice.Count == 0) return;
        var texture = Texture("svc-notice|" + string.Join("/", _notice),
            () => BattleWindows.Text(30, _notice).Render(Ui, UiPalette, null));
        canvas.DrawTexture(texture, new Vector2(8, 8));
    }

    private ImageTexture DialogueImage(DialoguePage page)
    {
        var window = new TileWindow(DialogueWidth, DialogueHeight);
        window.Frame();
        var image = window.Render(Ui, UiPalette, null).GetImage();
        var (red, green, blue) = UiPalette[15].ToRgb8();
        // The frame's inside (216 by 48 pixels) takes colour 15, then the text raster at (8,8).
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
            case YesNoQuestion:
                DrawYesNo();
                break;
            case MembersListQuestion members:
                DrawMembers(members);
                DrawListMarkers(canvas, members);
                break;
            case ShopScreenQuestion shop:
                DrawShop(canvas, shop);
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
            DiamondMenu.Church => _content.Services.ChurchMenu,
            DiamondMenu.Shop => _content.Services.ShopMenu,
            DiamondMenu.Caravan => _content.CaravanMenu,
            DiamondMenu.Depot => _content.DepotMenu,
            DiamondMenu.Item => _content.ItemMenu,
            _ => _content.FieldMenu,
        };
        var choice = (int)_diamondChoice;
        // The diamond's art alternates every half second: 16 ticks on frame 1, 14 on frame 0.
        var frame = _tick % 30 <= 15 ? 1 : 0;
        var name = menu.Names[choice];
        var texture = WindowTexture($"svc-diamond|{(int)question.Menu}|{choice}|{frame}",
            () => ServiceWindows.Diamond(Ui, name), null, null, false, menu.DiamondMenuTiles[choice * 2 + frame]);
        var place = FieldWindowPlaces.Diamond(false);
        _slides.Show("svc-diamond", texture, 40, place.Home, place.FromSide,
            () => FieldWindowPlaces.DiamondExit(true), 4, 3, null, true, false, false, null);
    }

    private void DrawYesNo()
    {
        var graphics = _content.YesNo;
        // The chosen face blinks: lit on 11 ticks of each 20, dark on 9.
        var phase = (int)(_tick % 40);
        var lit = (phase < 15 ? 15 - phase : 20 - (phase - 15) % 20) >= 10 ? 1 : 0;
        var yes = _yesNoChoice == 0;
        var texture = Texture($"svc-yesno|{_yesNoChoice}|{lit}", () => MemberRender.Window(
            ServiceWindows.YesNo(graphics, yes, !yes, lit), Ui, UiPalette, null, null, false,
            ServiceWindows.YesNoFaces(graphics, yes, !yes, lit), false));
        _slides.Show("svc-yesno", texture, 60, FieldWindowPlaces.YesNo.Home, FieldWindowPlaces.YesNo.From,
            () => FieldWindowPlaces.YesNoExit, 4, 2, null, true, false, false, null);
    }

    private Combatant Ally(int index) => State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == index);

    private void DrawMembers(MembersListQuestion question)
    {
        var list = question.Members;
        if (list.Count == 0) return;
        var members = list.Select(Ally).ToArray();
        var first = Math.Clamp(_memberFirst, 0, members.Length - 1);
        var who = _memberPicked is { } picked ? Ally(picked) : members[Math.Clamp(first + _memberSelected, 0, members.Length - 1)];
        if (_memberSource.PortraitIndex(who) is var face and >= 0)
            _slides.Show("svc-list-portrait",
                WindowTexture("svc-list-portrait|" + who.Index, () => MemberScreen.PortraitWindow(_memberSource), null,
                    _content.Portrait(face), _blink is > 0 and <= 3),
                51, FieldWindowPlaces.MembersListPortrait.Home, FieldWindowPlaces.MembersListPortrait.From,
                null, 4, 2, "svc-list", true, false, false, null);
        var itemsPage = question.Page == MembersListPage.Items;
        var summary = itemsPage
            ? new MemberWindow(ServiceWindows.MemberItemSummary(_memberSource, who), Array.Empty<IconSlot>())
            : MemberScreen.Summary(_memberSource, who);
        var summaryKey = $"svc-summary|{who.Index}|{itemsPage}|" +
            string.Join(",", who.Items.Select(i => $"{i.Item}{(i.Equipped ? "e" : "")}"));
        _slides.Show("svc-summary",
            Texture(summaryKey, () => MemberRender.Window(summary.Window, Ui, UiPalette, summary.Icons, null, false, null, false)),
            52, FieldWindowPlaces.MembersListSummary.Home, FieldWindowPlaces.MembersListSummary.From,
            null, 4, 2, "svc-list", true, false, false, null);
        var listKey = $"svc-list|{first}|{_memberPage}|" + string.Join("/", members.Skip(first).Take(5).Select(c => $"{c.Index}:{c.Hp}"));
        _slides.Show("svc-list",
            WindowTexture(listKey, () => MemberScreen.List(_memberSource, members, first, _memberPage, null)),
            50, FieldWindowPlaces.MembersList.Home, FieldWindowPlaces.MembersList.From,
            null, 4, 2, "svc-list", true, false, false, null);
    }

    private void DrawListMarkers(CanvasItem canvas, MembersListQuestion question)
    {
        if (!_slides.IsUp("svc-list")) return;
        // The row highlight shows 14 ticks in 20 and stays lit while a slot is picked.
        if (_pickItemSlot || _tick % 20 < 14)
        {
            var left = Texture("svc-highlight",
                () => TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 0, 4, 2, UiPalette));
            var right = Texture("svc-highlight-mirrored", () => MemberRender.Mirrored(left));
            var y = 132 + 16 * _memberSelected;
            canvas.DrawTexture(left, new Vector2(28, y));
            canvas.DrawTexture(right, new Vector2(60, y));
        }
        if (!_pickItemSlot || !_slides.IsUp("svc-summary") || _memberPicked is not { } picked) return;
        var who = Ally(picked);
        for (var slot = 0; slot < CrossPlaces.Length; slot++)
        {
            var item = slot < who.Items.Length ? who.Items[slot].Item : 127;
            var lit = slot == _itemSlotChoice && _tick % 30 < 16;
            var art = CornersCleaned(_content.Icons.ItemIcon(item, lit));
            var texture = Texture($"svc-cross|{item}|{lit}", () => MemberRender.Sprite(art, UiPalette));
            var (x, y) = CrossPlaces[slot];
            canvas.DrawTexture(texture, new Vector2((SummaryX + x) * 8, (SummaryY + y) * 8));
        }
    }

    private void DrawShop(CanvasItem canvas, ShopScreenQuestion question)
    {
        var graphics = _content.Services.Shop;
        var items = question.Items;
        var count = items.Count;
        var page = Math.Clamp(_shopPage, 0, Math.Max(0, (count - 1) / 6));
        var start = page * 6;
        var data = _content.BattleData;
        var key = $"{page}|" + string.Join(",", items.Skip(start).Take(6));
        if (!_cellTiles.TryGetValue(key, out var cells))
        {
            if (_cellTiles.Count > 60) _cellTiles.Clear();
            _cellTiles[key] = cells = ServiceWindows.ShopCells(graphics, _content.Icons, items, start, item => data.Items[item].Price);
        }
        var inventory = Texture("svc-shop|" + key, () => ServiceWindows.ShopInventory(graphics).Render(Ui, UiPalette, cells));
        _slides.Show("svc-shop", inventory, 42, ShopInventoryOpen, ShopInventoryOrigin,
            () => ShopInventoryOrigin, 4, 1, null, true, false, false, null);
        var index = start + _shopSelection;
        if (index < count)
        {
            var item = items[index];
            var info = Texture($"svc-shop-info|{item}",
                () => ServiceWindows.ItemNameAndPrice(data.Items[item].Name, data.Items[item].Price).Render(Ui, UiPalette, null));
            _slides.Show("svc-shop-info", info, 43, (1 + 4 * _shopSelection, 6), ShopInfoOrigin,
                () => ShopInfoOrigin, 4, 1, null, true, false, false, null);
        }
        if (!_slides.IsUp("svc-shop") || _tick % 20 >= 14) return;
        var highlight = Texture("svc-shop-highlight", () => TileWindow.Sprite(graphics.HighlightTiles, 0, 4, 4, UiPalette));
        canvas.DrawTexture(highlight, new Vector2(28 + 32 * _shopSelection, 17));
    }

    private void DrawEquip(EquipMenuQuestion question)
    {
        var choice = Math.Clamp(_equipChoice, 0, question.Entries.Count - 1);
        var entry = question.Entries[choice];
        // 127 and 128 are both "Nothing", with no icon.
        var itemName = entry.Item is 127 or 128
            ? "Nothing"
            : _content.BattleData.Items[entry.Item].Name.Replace('\r', ' ').Replace('\n', ' ');
        var who = Ally(question.Member);
        var stats = choice < _equipPreview.Count ? _equipPreview[choice] : (who.Attack.Current, who.Defense.Current);
        var key = $"svc-equip|{question.Member}|{choice}|{itemName}|{stats.Item1}|{stats.Item2}";
        var texture = Texture(key, () =>
        {
            var window = new TileWindow(21, 13);
            window.Frame();
            var x = RomText.Write(window, 1, 1, _memberSource.NameOf(who)) + 1;
            x = RomText.Write(window, x, 1, _memberSource.ClassName(who)) + 1;
            window.Put(x++, 1, 76, false, false);
            RomText.WriteNumber(window, x, 1, who.Level, who.Level >= 10 ? 2 : 1);
            RomText.Write(window, 1, 3, "EQUIPMENT");
            RomText.Write(window, 1, 4, itemName.Length > 9 ? itemName[..9] : itemName);
            RomText.Write(window, 1, 6, "ATT");
            RomText.WriteNumber(window, 4, 6, stats.Item1, 3);
            RomText.Write(window, 1, 8, "DEF");
            RomText.WriteNumber(window, 4, 8, stats.Item2, 3);
            RomText.Write(window, 1, 10, "AGI");
            RomText.WriteNumber(window, 4, 10, who.Agility.Current & 127, 3);
            RomText.Write(window, 1, 12, "MOV");
            RomText.WriteNumber(window, 4, 12, who.Move.Current, 3);
            var icons = new List<IconSlot>();
            if (entry.Item is not (127 or 128)) icons.Add(new IconSlot(17, 1, IconKind.Item, entry.Item, false));
            return MemberRender.Window(window, Ui, UiPalette, icons, null, false, null, false);
        });
        _slides.Show("svc-summary", texture, 52, FieldWindowPlaces.MembersListSummary.Home,
            FieldWindowPlaces.MembersListSummary.From, null, 4, 2, "svc-list", true, false, false, null);
    }
}
