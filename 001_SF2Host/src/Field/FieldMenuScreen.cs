using Godot;
using SF2.Core.Battle;
using SF2.Core.Data.Graphics;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using SF2.Core.Game.Rules;
using SF2.Core.Sound;
using SF2.Core.Text;
using SF2.Host.Audio;
using SF2.Host.Battle;
using SF2.Host.Services;
using Side = SF2.Core.Battle.Side;

namespace SF2.Host.Field;

/// <summary>
/// The field menu: member, magic, item and search, drawn in tile windows over the field. A menu run
/// (<see cref="IMenuRun"/>) asks the questions; by default Core's <see cref="FieldMenuRules"/> over
/// the field's state. The screen types the run's messages, shows each question's window, turns
/// presses into answers, and hands the run's end state back to the field. The windows and the
/// cursors are the ones every question screen shares (<see cref="QuestionScreen"/>).
/// </summary>
public partial class FieldMenuScreen : QuestionScreen, IGameFrameTick
{
    /// <summary>The sounds of a cursor move, a choice and a refused choice.</summary>
    private const int MoveSound = 66, ChooseSound = 67, RefuseSound = 68;

    /// <summary>An empty item slot and an empty spell slot.</summary>
    private const int NoItem = 127, NoSpell = 63;

    private readonly Queue<GameEvent> _events = new();
    private List<GameEvent> _leftover = new();
    private Func<GameState> _state = null!;
    private Action<GameState>? _commit;
    private IMenuRun? _run;

    // The speaker of the message being typed.
    private int? _speakerPortrait;
    private int _speechSfx;

    /// <summary>A menu whose portrait blinks as from seed 1527.</summary>
    public FieldMenuScreen() : base(1527)
    {
    }

    /// <summary>Plays a sound command by its word.</summary>
    public AudioService? Audio { get; set; }

    /// <summary>Lets the text run on without waiting for a button.</summary>
    public static bool AutoText { get; set; }

    /// <summary>True while a menu run goes on or its windows are still on screen.</summary>
    public bool Open => _run is not null || _slides.Any;

    /// <summary>Takes a press: a menu run shows a line or a question, and nothing slides.</summary>
    public bool InputReady => _run is not null && !_slides.Busy && (_message is not null || _question is not null);

    /// <summary>Nothing slides, types or waits to be typed.</summary>
    public bool Settled => !_slides.Busy && _message is null && !Typing && _events.Count == 0;

    /// <summary>The events of the last menu run this screen does not show (a map's entry after
    /// EGRESS, a map script), in order, for a game's host to play once the menu has closed.</summary>
    public IReadOnlyList<GameEvent> Leftover => _leftover;

    /// <summary>The menus opened, for the report.</summary>
    public int MenusOpened { get; private set; }
    /// <summary>The messages shown, for the report.</summary>
    public int MessagesShown { get; private set; }
    /// <summary>The questions asked, for the report.</summary>
    public int QuestionsAsked { get; private set; }
    /// <summary>The answers given, for the report.</summary>
    public int AnswersGiven { get; private set; }

    /// <inheritdoc/>
    protected override GameState State => _run?.State ?? _state();

    /// <inheritdoc/>
    protected override bool AutoTyping => AutoText;

    /// <summary>
    /// Ties the menu to the content, the field's state (read when a menu begins) and the hand-back
    /// of a finished run's state.
    /// </summary>
    public void Setup(RomContent content, Func<GameState> state, Action<GameState> commit)
    {
        _content = content;
        _state = state;
        _commit = commit;
        _memberSource = new MemberScreenSource(content, () => State.Saved);
        _slides.OnWindowMoved = HostSound;
    }

    /// <summary>
    /// Opens the menu over a run: the given one, or the field menu's rules over a copy of the
    /// field's state. The run's opening events are shown first.
    /// </summary>
    public void Begin(IMenuRun? run = null)
    {
        if (_run is not null)
            return;
        run ??= new ServiceMenuRun(new ServiceRun(
            context => FieldMenuRules.FieldMenu(context, _content.FieldData.Menu(context.State)), _state()));
        _run = run;
        _leftover = new();
        MenusOpened++;
        ClearWindows();
        IReadOnlyList<GameEvent> opened;
        try
        {
            opened = run.Start();
        }
        catch (NotSupportedException refused)
        {
            Refuse(refused);
            return;
        }
        Enqueue(opened);
        GD.Print($"FIELD MENU open: {opened.Count} event(s), {(run.Pending is { } pending ? "asks " + pending.GetType().Name : "asks nothing")}");
    }

    /// <summary>A press: it pages the message being shown, or moves or answers the question.</summary>
    public void Press(Command command)
    {
        if (_run is null || _slides.Busy)
            return;
        if (_message is not null)
        {
            PressMessage(command);
            return;
        }
        // The field menu sounds the choice of a diamond's arm; it has no shop.
        if (_question is DiamondMenuQuestion && command is (Command.Confirm or Command.Info))
            HostSound(ChooseSound);
        if (_question is { } question and not ShopScreenQuestion)
            PressQuestion(question, command);
    }

    /// <summary>What the menu did, for the host's report.</summary>
    public string Report() =>
        $"FIELD MENU: {MenusOpened} opened, {MessagesShown} messages, {QuestionsAsked} questions, {AnswersGiven} answers; " +
        $"{(Open ? "open" : "closed")}{(_question is { } question ? ", asking " + question.GetType().Name : "")}";

    public void GameFrame()
    {
        if (!Open)
            return;
        _tick++;
        _slides.Frame(false);
        if (_run is not null)
        {
            TickMessage();
            while (_message is null && _events.Count > 0)
                Take(_events.Dequeue());
            if (_message is null && _events.Count == 0)
                Settle();
        }
        TickBlink();
        QueueRedraw();
    }

    /// <summary>The run's next step once its messages are shown: the pending question, or the end.</summary>
    private void Settle()
    {
        if (_run is not { } run || _question is not null || Typing)
            return;
        if (run.Pending is { } pending)
        {
            // A yes/no stays under the line that asked it; every other question clears the text.
            if (pending is not YesNoQuestion)
                CloseDialogue();
            Prepare(pending);
            return;
        }
        if (run.Finished)
            End();
    }

    /// <summary>Hands the run's state back to the field and lets the windows slide away.</summary>
    private void End()
    {
        if (_run is not { } run)
            return;
        _run = null;
        ClearWindows();
        _commit?.Invoke(run.State);
        GD.Print("FIELD MENU closed: " + Report());
    }

    /// <summary>A run the rules refuse ends the menu with the field's state left as it was.</summary>
    private void Refuse(NotSupportedException refused)
    {
        GD.Print("FIELD MENU REFUSED: " + refused.Message.Replace('\n', ' '));
        _run = null;
        ClearWindows();
    }

    private void ClearWindows()
    {
        _events.Clear();
        _message = null;
        _question = null;
        _members = null;
        _memberPicked = null;
        _pickItemSlot = false;
        CloseDialogue();
    }

    private void CloseDialogue()
    {
        _dialogue = null;
        _page = null;
        _stepIndex = -1;
        _portraitUp = false;
    }

    private void Enqueue(IReadOnlyList<GameEvent> events)
    {
        foreach (GameEvent e in events)
            _events.Enqueue(e);
    }

    /// <summary>One of the run's events: a message starts typing, the others take effect at once.</summary>
    private void Take(GameEvent e)
    {
        switch (e)
        {
            case MessageShown message:
                BeginMessage(message);
                break;
            case SoundPlayed sound:
                Audio?.Play(sound.Sound);
                break;
            case MapMusicPlayed music:
                Audio?.Play(music.Music);
                break;
            case SpeakerSet speaker:
                _speakerPortrait = speaker.DrawnPortrait ?? speaker.Portrait;
                _speechSfx = speaker.SpeechSfx;
                break;
            case SpeakerPortraitOpened:
                if (_speakerPortrait is { } face)
                {
                    _portrait = face;
                    _portraitUp = true;
                }
                break;
            case SpeakerPortraitClosed:
                _portraitUp = false;
                break;
            case MessageWindowClosed or MessageDialogueClosed:
                CloseDialogue();
                break;
            default:
                GD.Print($"FIELD MENU not shown: {e.GetType().Name}");
                _leftover.Add(e);
                break;
        }
    }

    private void BeginMessage(MessageShown message)
    {
        TextData text = _content.Text;
        var data = _content.BattleData;
        BattleState saved = State.Saved;
        string Fighter(int index) => index >= 30
            ? _content.EnemyName(index)
            : saved.Combatants.FirstOrDefault(c => c.Side == Side.Ally && c.Index == index) is { } ally ? _memberSource.NameOf(ally) : "";
        Combatant? leader = saved.Combatants.FirstOrDefault(c => c.Side == Side.Ally && c.Index == 0);
        var arguments = new DialogueArguments(
            message.Names.Count > 0 ? message.Names[0] : 0,
            message.Names.Count > 1 ? message.Names[1] : 0,
            (int)message.Number.GetValueOrDefault(),
            Fighter,
            spell => data.Spells.NameOf(spell),
            item => item is >= 0 && (item & 127) < data.Items.Length ? data.Items[item & 127].Name.Replace('\r', ' ').Replace('\n', ' ') : "",
            cls => cls >= 0 && cls < _content.ClassNames.Count ? _content.ClassNames[cls] : "",
            leader is null ? "" : _memberSource.NameOf(leader),
            message.Names);
        // A message naming its own portrait brings it up; a new speaker gets a fresh window.
        if (message.Portrait is { } face && (_portrait != face || !_portraitUp))
        {
            _portrait = face;
            _portraitUp = true;
            _dialogue = null;
        }
        _dialogue ??= new DialogueWindow(text.SymbolMap, text.Font, 3);
        _steps = _dialogue.Type(text.String(message.Line), arguments, State.MessageSpeed);
        _stepIndex = -1;
        _wait = 0;
        _waitForButton = false;
        _message = message;
        MessagesShown++;
    }

    /// <summary>
    /// Types the message one step at a time; a button wait holds it until a press, and a
    /// speaker's bleeps sound their effect.
    /// </summary>
    protected override void TickMessage()
    {
        if (_message is null)
            return;
        if (_stepIndex >= 0 && _stepIndex < _steps.Length)
        {
            if (_waitForButton)
            {
                if (!AutoText)
                    return;
                _waitForButton = false;
            }
            else if (_wait > 0 && !AutoText)
            {
                _wait--;
                return;
            }
        }
        if (++_stepIndex >= _steps.Length)
        {
            // The finished page stays in the window until something closes it.
            _message = null;
            _stepIndex = -1;
            return;
        }
        TypeStep next = _steps[_stepIndex];
        _page = next.Page;
        if (Typewriter.Bleeps(next) && _speechSfx != 0)
            HostSound(_speechSfx);
        // A glyph holds for its frames plus the tick that typed it.
        _wait = next.Kind == TypeKind.WaitForButton ? 0 : Math.Max(0, next.Frames - 1 + (next.Kind == TypeKind.Glyph ? 1 : 0));
        _waitForButton = next.Kind == TypeKind.WaitForButton;
    }

    /// <summary>A press pages a waiting message, or types the rest of its page at once.</summary>
    protected override void PressMessage(Command command)
    {
        if (command is not (Command.Confirm or Command.Cancel or Command.Info))
            return;
        if (_waitForButton)
        {
            _waitForButton = false;
            return;
        }
        // The rest of the page is typed at once, stopping at its next button wait.
        while (_stepIndex + 1 < _steps.Length)
        {
            TypeStep next = _steps[++_stepIndex];
            _page = next.Page;
            if (next.Kind == TypeKind.WaitForButton)
            {
                _waitForButton = true;
                return;
            }
        }
        _wait = 0;
    }

    private void Prepare(Question pending)
    {
        _question = pending;
        QuestionsAsked++;
        // The equip cursor starts on the worn entry, else the first; the field menu has no shop.
        if (pending is EquipMenuQuestion equip)
            _equipChoice = Math.Clamp(equip.Equipped ?? 0, 0, Math.Max(0, equip.Entries.Count - 1));
        else if (pending is ShopScreenQuestion || !PrepareCursor(pending))
            throw new NotSupportedException($"the field menu has no window for the question {pending.GetType().Name}");
    }

    /// <inheritdoc/>
    protected override void Answer(Answer answer)
    {
        if (_run is not { } run)
            return;
        _question = null;
        _memberPicked = null;
        _pickItemSlot = false;
        AnswersGiven++;
        try
        {
            Enqueue(run.Answer(answer));
        }
        catch (NotSupportedException refused)
        {
            Refuse(refused);
        }
    }

    /// <summary>
    /// A pick that needs an item or a spell goes on to its slots (<see cref="PressItemSlot"/>); a
    /// member with nothing to pick is refused.
    /// </summary>
    protected override void ConfirmMember(MembersListQuestion question, int chosen)
    {
        if (!PicksSlot(question, chosen))
        {
            HostSound(ChooseSound);
            Answer(new MembersListAnswer(chosen, null, null));
            return;
        }
        // A member with nothing to pick is refused.
        if (FirstSlot(question, chosen) is not { } first)
        {
            HostSound(RefuseSound);
            return;
        }
        HostSound(ChooseSound);
        _memberPicked = chosen;
        _pickItemSlot = true;
        _itemSlotChoice = first;
    }

    /// <summary>
    /// The picked member's slots: up, left, right and down pick slots 0 to 3 of the items or the
    /// spells, cancel goes back to the members, and any other press answers with the slot.
    /// </summary>
    protected override void PressItemSlot(Command command)
    {
        MembersListQuestion question = _members!;
        int member = _memberPicked!.Value;
        if (SlotOf(command) is { } index)
        {
            if (Filled(question, member, index))
            {
                _itemSlotChoice = index;
                HostSound(MoveSound);
            }
            return;
        }
        if (command == Command.Cancel)
        {
            _memberPicked = null;
            _pickItemSlot = false;
            HostSound(ChooseSound);
            return;
        }
        HostSound(ChooseSound);
        if (question.Page == MembersListPage.Magic)
            Answer(new MembersListAnswer(member, null, Combatant(member).Spells[_itemSlotChoice]));
        else
            Answer(new MembersListAnswer(member, _itemSlotChoice, null));
    }

    /// <summary>
    /// Whether a pick goes on to a slot: every pick of the magic page, and on the item page a
    /// use or a give, or a receiver whose four slots are full.
    /// </summary>
    private bool PicksSlot(MembersListQuestion question, int member) => question.Page switch
    {
        MembersListPage.Magic => true,
        MembersListPage.Items => question.Action switch
        {
            ItemAction.Use or ItemAction.Give => true,
            ItemAction.Receive => Enumerable.Range(0, 4).All(slot => Filled(question, member, slot)),
            _ => false,
        },
        _ => false,
    };

    private int? FirstSlot(MembersListQuestion question, int member)
    {
        for (int slot = 0; slot < 4; slot++)
            if (Filled(question, member, slot))
                return slot;
        return null;
    }

    private bool Filled(MembersListQuestion question, int member, int slot)
    {
        Combatant who = Combatant(member);
        return question.Page == MembersListPage.Magic
            ? slot < who.Spells.Length && who.Spells[slot].Spell != NoSpell
            : slot < who.Items.Length && who.Items[slot].Item != NoItem;
    }

    private Combatant Combatant(int member) => State.Saved.Combatants[member];

    /// <inheritdoc/>
    protected override void HostSound(int word) => Audio?.Play(SoundCommand.FromWord(word));

    public override void _Draw()
    {
        if (_run is not null)
        {
            DrawMessage(this);
            DrawPortrait(this);
            if (_question is { } question and not ShopScreenQuestion && _message is null)
                DrawQuestion(this, question);
        }
        _slides.RequestsDone();
        _slides.Draw(this);
        if (_run is null)
            return;
        if (_message is not null && _waitForButton && _slides.IsUp("dialogue"))
            WaitArrowSprite.Draw(this, Ui, UiPalette);
        if (_question is MembersListQuestion && _message is null && _slides.IsUp("list"))
            DrawRowHighlight(this);
    }

    /// <summary>The field menu's diamonds, the item menu's, the caravan's and the depot's; any other is the battlefield menu's.</summary>
    protected override BattlefieldMenuGraphics DiamondArt(DiamondMenu menu) => menu switch
    {
        DiamondMenu.Field => _content.FieldMenu,
        DiamondMenu.Item => _content.ItemMenu,
        DiamondMenu.Caravan => _content.CaravanMenu,
        DiamondMenu.Depot => _content.DepotMenu,
        _ => _content.BattlefieldMenu,
    };

    /// <summary>The yes/no window: the chosen face blinks on a 20-tick cycle after a first 15-tick count.</summary>
    protected override void DrawYesNo()
    {
        int phase = _tick < 15 ? 15 - (int)_tick : 20 - (int)((_tick - 15) % 20);
        ShowYesNo(phase >= 10 ? 1 : 0, 1);
    }

    /// <summary>The members list, and the slot being picked named in a small window over it.</summary>
    protected override void DrawMembers(MembersListQuestion question)
    {
        base.DrawMembers(question);
        if (question.Members.Count > 0 && _memberPicked is { } member)
        {
            // The slot being picked, named in a small window over the list.
            Combatant picker = Combatant(member);
            string line = question.Page == MembersListPage.Magic
                ? $"{_memberSource.SpellName(picker.Spells[_itemSlotChoice].Spell)} LV{picker.Spells[_itemSlotChoice].Level}"
                : _memberSource.ItemName(picker.Items[_itemSlotChoice].Item & 127).Replace('\r', ' ').Replace('\n', ' ');
            _slides.Show("menu-slot",
                Texture($"menu-slot|{line}", () => BattleWindows.Text(line.Length + 4, [line]).Render(Ui, UiPalette, null)),
                53, (10, 14), (10, 32), null, 4, 1, null, true, false, false, null);
        }
    }

    /// <summary>The field menu's equip window: the wearer's name and the entries, the chosen one marked, over the members list.</summary>
    protected override void DrawEquip(EquipMenuQuestion question)
    {
        if (_members is not null)
            DrawMembers(_members);
        Combatant who = Combatant(question.Member);
        var lines = new List<string> { "EQUIP " + _memberSource.NameOf(who) };
        for (int i = 0; i < question.Entries.Count; i++)
        {
            int item = question.Entries[i].Item;
            string name = item is NoItem or 128 ? "Nothing" : _memberSource.ItemName(item).Replace('\r', ' ').Replace('\n', ' ');
            lines.Add((i == _equipChoice ? "> " : "  ") + name);
        }
        int width = lines.Max(line => line.Length) + 4;
        _slides.Show("menu-equip",
            Texture("menu-equip|" + string.Join("/", lines), () => BattleWindows.Text(width, lines).Render(Ui, UiPalette, null)),
            54, (10, 1), (32, 1), null, 4, 1, null, true, false, false, null);
    }
}
