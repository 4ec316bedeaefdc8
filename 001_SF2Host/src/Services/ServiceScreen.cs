using Godot;
using SF2.Core.Battle;
using SF2.Core.Data.Graphics;
using SF2.Core.Field.Services;
using SF2.Core.Game;
using SF2.Host.Audio;
using SF2.Host.Battle;
using Side = SF2.Core.Battle.Side;

namespace SF2.Host.Services;

/// <summary>
/// The shop and the church as a screen: the routine Core runs (<see cref="Shop"/>,
/// <see cref="Church"/>) tells its lines and asks its questions, and this screen types the
/// lines, shows the keeper's portrait and answers each question through its window — the
/// diamond menu, yes/no, the members list, the shop's stock and the equip menu
/// (<see cref="QuestionScreen"/>).
/// </summary>
/// <remarks>
/// Two ways in: <see cref="Setup"/> runs the service on its own over a state
/// (<see cref="ServiceRun"/>), reading the pad itself; <see cref="SetupSession"/> serves a
/// running game whose session is asking (the camp, the story), and its host hands it the presses.
/// </remarks>
public partial class ServiceScreen : QuestionScreen, IGameFrameTick
{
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

    /// <summary>The questions answered.</summary>
    public int AnswersGiven { get; private set; }
    /// <summary>The lines shown.</summary>
    public int MessagesShown { get; private set; }
    /// <summary>The saves asked for.</summary>
    public int SavesMade { get; private set; }

    private readonly Queue<MessageShown> _messages = new();
    private readonly List<GameEvent> _leftover = new();
    private Node2D _hud = null!;
    private ServiceKind _kind;
    private int? _keeperPortrait;
    private bool _showGold;
    private bool _readsPad;
    private GameState _before = null!;
    private Func<GameState> _state = null!;
    private Func<Question?> _pending = null!;
    private Func<Answer, IReadOnlyList<GameEvent>> _answer = null!;

    /// <inheritdoc/>
    protected override GameState State => _state();

    /// <inheritdoc/>
    protected override bool AutoTyping => AutoText;

    /// <summary>A service answers a picked item slot with the choice's sound.</summary>
    protected override bool SoundsSlotAnswer => true;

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
        _slides.OnWindowMoved = word => HostSound(word);
        // Above the field and the camp's world: the windows sit on their own layer.
        _hud = ScreenLayers.Hud(this, Draw);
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

    /// <inheritdoc/>
    protected override void HostSound(int word) => Audio?.Play(SF2.Core.Sound.SoundCommand.FromWord(word));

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

    /// <inheritdoc/>
    protected override void Answer(Answer answer)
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
        if (!PrepareCursor(pending))
            throw new NotSupportedException($"the {Name} screen has no window for the question {pending.GetType().Name}");
    }

    private void BeginMessage(MessageShown message)
    {
        var allies = State.Saved.Combatants;
        var arguments = Arguments(message,
            index => index >= 30
                ? _content.EnemyName(index)
                : allies.FirstOrDefault(c => c.Side == Side.Ally && c.Index == index)?.Name ?? $"ALLY {index}",
            allies.FirstOrDefault(c => c.Side == Side.Ally && c.Index == 0)?.Name ?? "Bowie");
        if (message.Portrait is { } face && (_portrait != face || !_portraitUp)) OpenPortrait(face);
        TypeLine(message, arguments, HostSettings.MessageSpeed);
        MessagesShown++;
    }

    private void Draw(CanvasItem canvas)
    {
        if (Finished) return;
        DrawMessage(canvas);
        DrawPortrait(canvas);
        if (_showGold) DrawGold();
        if (_question is { } question && _message is null) DrawQuestion(canvas, question);
        DrawNotice(canvas);
        _slides.Draw(canvas);
    }

    /// <summary>
    /// The service draws the members list's markers and the shop's highlight with the windows,
    /// before they are painted.
    /// </summary>
    protected override void DrawQuestion(CanvasItem canvas, Question question)
    {
        base.DrawQuestion(canvas, question);
        if (question is MembersListQuestion && _slides.IsUp("list"))
        {
            // The row highlight shows 14 ticks in 20 and stays lit while a slot is picked; the
            // picked member's items show around it, the chosen one lit 16 ticks in 30.
            DrawRowHighlight(canvas);
            if (_pickItemSlot && _slides.IsUp("summary") && _memberPicked is { } picked)
                DrawCrossIcons(canvas, Ally(picked), slot => slot == _itemSlotChoice && _tick % 30 < 16);
        }
        if (question is ShopScreenQuestion && _slides.IsUp("shop")) DrawShopHighlight(canvas);
    }

    /// <summary>The church's and the shop's own diamonds, the caravan's, the depot's and the item menu's; any other is the field menu's.</summary>
    protected override BattlefieldMenuGraphics DiamondArt(DiamondMenu menu) => menu switch
    {
        DiamondMenu.Church => _content.Services.ChurchMenu,
        DiamondMenu.Shop => _content.Services.ShopMenu,
        DiamondMenu.Caravan => _content.CaravanMenu,
        DiamondMenu.Depot => _content.DepotMenu,
        DiamondMenu.Item => _content.ItemMenu,
        _ => _content.FieldMenu,
    };

    private Combatant Ally(int index) => State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == index);
}
