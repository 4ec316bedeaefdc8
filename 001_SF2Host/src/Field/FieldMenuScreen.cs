using System.Collections.Immutable;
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
using TileSet = SF2.Core.Data.Graphics.TileSet;

namespace SF2.Host.Field;

/// <summary>
/// The field menu: member, magic, item and search, drawn in tile windows over the field. A menu run
/// (<see cref="IMenuRun"/>) asks the questions; by default Core's <see cref="FieldMenuRules"/> over
/// the field's state. The screen types the run's messages, shows each question's window, turns
/// presses into answers, and hands the run's end state back to the field.
/// </summary>
public partial class FieldMenuScreen : Node2D, IGameFrameTick
{
    private const int DialogueWidth = 29;
    private const int DialogueHeight = 8;

    /// <summary>The sounds of a cursor move, a choice and a refused choice.</summary>
    private const int MoveSound = 66, ChooseSound = 67, RefuseSound = 68;

    /// <summary>An empty item slot and an empty spell slot.</summary>
    private const int NoItem = 127, NoSpell = 63;

    /// <summary>Rows the member list shows at once.</summary>
    private const int ListRows = 5;

    private readonly WindowSlides _slides = new();
    private readonly Dictionary<string, ImageTexture> _textures = new();
    private readonly Queue<GameEvent> _events = new();
    /// <summary>A fixed seed, so the portrait's blinks repeat from run to run.</summary>
    private readonly Random _blinkRandom = new(1527);
    private RomContent _content = null!;
    private Func<GameState> _state = null!;
    private Action<GameState>? _commit;
    private MemberScreenSource _members = null!;
    private IMenuRun? _run;
    private long _tick;

    // The message being typed.
    private MessageShown? _message;
    private DialogueWindow? _dialogue;
    private ImmutableArray<TypeStep> _steps;
    private int _stepIndex = -1;
    private int _wait;
    private bool _waitForButton;
    private DialoguePage? _page;
    private int? _speakerPortrait;
    private int _speechSfx;
    private int _portrait = -1;
    private bool _portraitUp;
    private int _blink = 20;

    // The question on screen and its cursor.
    private Question? _question;
    private DiamondChoice _diamondChoice;
    private int _yesNoChoice;
    private MembersListQuestion? _list;
    private int _listFirst;
    private int _listSelected;
    private int _listPage;
    private int? _picked;
    private int _slotChoice;
    private int _equipChoice;

    /// <summary>Plays a sound command by its word.</summary>
    public AudioService? Audio { get; set; }

    /// <summary>Lets the text run on without waiting for a button.</summary>
    public static bool AutoText { get; set; }

    /// <summary>True while a menu run goes on or its windows are still on screen.</summary>
    public bool Open => _run is not null || _slides.Any;

    public int MenusOpened { get; private set; }
    public int MessagesShown { get; private set; }
    public int QuestionsAsked { get; private set; }
    public int AnswersGiven { get; private set; }

    private GameState State => _run?.State ?? _state();
    private BattleUiGraphics Ui => _content.Ui;
    private Palette UiPalette => _content.SpritePalette;
    private bool Typing => _stepIndex >= 0 && _stepIndex < _steps.Length && !_waitForButton;

    /// <summary>
    /// Ties the menu to the content, the field's state (read when a menu begins) and the hand-back
    /// of a finished run's state.
    /// </summary>
    public void Setup(RomContent content, Func<GameState> state, Action<GameState> commit)
    {
        _content = content;
        _state = state;
        _commit = commit;
        _members = new MemberScreenSource(content, () => State.Saved);
        _slides.OnWindowMoved = Sound;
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
        switch (_question)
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
            case EquipMenuQuestion equip:
                PressEquip(equip, command);
                break;
        }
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
        _list = null;
        _picked = null;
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
            : saved.Combatants.FirstOrDefault(c => c.Side == Side.Ally && c.Index == index) is { } ally ? _members.NameOf(ally) : "";
        Combatant? leader = saved.Combatants.FirstOrDefault(c => c.Side == Side.Ally && c.Index == 0);
        var arguments = new DialogueArguments(
            message.Names.Count > 0 ? message.Names[0] : 0,
            message.Names.Count > 1 ? message.Names[1] : 0,
            (int)message.Number.GetValueOrDefault(),
            Fighter,
            spell => data.Spells.NameOf(spell),
            item => item is >= 0 && (item & 127) < data.Items.Length ? data.Items[item & 127].Name.Replace('\r', ' ').Replace('\n', ' ') : "",
            cls => cls >= 0 && cls < _content.ClassNames.Count ? _content.ClassNames[cls] : "",
            leader is null ? "" : _members.NameOf(leader),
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

    /// <summary>Types the message one step at a time; a button wait holds it until a press.</summary>
    private void TickMessage()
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
            Sound(_speechSfx);
        // A glyph holds for its frames plus the tick that typed it.
        _wait = next.Kind == TypeKind.WaitForButton ? 0 : Math.Max(0, next.Frames - 1 + (next.Kind == TypeKind.Glyph ? 1 : 0));
        _waitForButton = next.Kind == TypeKind.WaitForButton;
    }

    /// <summary>A press pages a waiting message, or finishes the typing at once.</summary>
    private void PressMessage(Command command)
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
        switch (pending)
        {
            case DiamondMenuQuestion diamond:
                _diamondChoice = diamond.Initial;
                break;
            case YesNoQuestion:
                _yesNoChoice = 0;
                break;
            case MembersListQuestion members:
                _list = members;
                _listFirst = 0;
                _listSelected = 0;
                _listPage = 0;
                _picked = null;
                _slotChoice = 0;
                break;
            case EquipMenuQuestion equip:
                _equipChoice = Math.Clamp(equip.Equipped ?? 0, 0, Math.Max(0, equip.Entries.Count - 1));
                break;
            default:
                throw new NotSupportedException($"the field menu has no window for the question {pending.GetType().Name}");
        }
    }

    private void Answer(Answer answer)
    {
        if (_run is not { } run)
            return;
        _question = null;
        _picked = null;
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
                Sound(MoveSound);
                break;
            case Command.Cancel:
                Answer(new DiamondMenuAnswer(null));
                break;
            case Command.Confirm or Command.Info:
                Sound(ChooseSound);
                Answer(new DiamondMenuAnswer(_diamondChoice));
                break;
        }
    }

    private void PressYesNo(Command command)
    {
        switch (command)
        {
            case Command.Left or Command.Right:
                _yesNoChoice = command == Command.Left ? 0 : 1;
                Sound(MoveSound);
                break;
            case Command.Cancel:
                Sound(ChooseSound);
                Answer(new YesNoAnswer(false));
                break;
            case Command.Confirm or Command.Info:
                Sound(ChooseSound);
                Answer(new YesNoAnswer(_yesNoChoice == 0));
                break;
        }
    }

    /// <summary>
    /// The member list: up and down move through the members, left and right turn the list's
    /// page. A pick that needs an item or a spell goes on to its slots: up, left, right and down
    /// pick slots 0 to 3, and cancel goes back to the members.
    /// </summary>
    private void PressMembers(MembersListQuestion question, Command command)
    {
        IReadOnlyList<int> members = question.Members;
        if (members.Count == 0)
        {
            Answer(MembersListAnswer.Cancelled);
            return;
        }
        if (_picked is { } member)
        {
            PressSlot(question, member, command);
            return;
        }
        switch (command)
        {
            case Command.Up:
                if (_listSelected > 0) _listSelected--;
                else if (_listFirst > 0) _listFirst--;
                Sound(MoveSound);
                break;
            case Command.Down:
                if (_listFirst + _listSelected + 1 < members.Count)
                {
                    if (_listSelected + 1 < ListRows) _listSelected++;
                    else _listFirst++;
                }
                Sound(MoveSound);
                break;
            case Command.Left or Command.Right:
                _listPage = 1 - _listPage;
                Sound(MoveSound);
                break;
            case Command.Cancel:
                Sound(ChooseSound);
                Answer(MembersListAnswer.Cancelled);
                break;
            case Command.Confirm or Command.Info:
                int chosen = members[_listFirst + _listSelected];
                if (!PicksSlot(question, chosen))
                {
                    Sound(ChooseSound);
                    Answer(new MembersListAnswer(chosen, null, null));
                    return;
                }
                // A member with nothing to pick is refused.
                if (FirstSlot(question, chosen) is not { } first)
                {
                    Sound(RefuseSound);
                    return;
                }
                Sound(ChooseSound);
                _picked = chosen;
                _slotChoice = first;
                break;
        }
    }

    private void PressSlot(MembersListQuestion question, int member, Command command)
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
            if (Filled(question, member, index))
            {
                _slotChoice = index;
                Sound(MoveSound);
            }
            return;
        }
        if (command == Command.Cancel)
        {
            _picked = null;
            Sound(ChooseSound);
            return;
        }
        Sound(ChooseSound);
        if (question.Page == MembersListPage.Magic)
            Answer(new MembersListAnswer(member, null, Combatant(member).Spells[_slotChoice]));
        else
            Answer(new MembersListAnswer(member, _slotChoice, null));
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

    private void PressEquip(EquipMenuQuestion question, Command command)
    {
        switch (command)
        {
            case Command.Up or Command.Left or Command.Right or Command.Down:
                int choice = command switch { Command.Up => 0, Command.Left => 1, Command.Right => 2, _ => 3 };
                if (choice < question.Entries.Count)
                {
                    _equipChoice = choice;
                    Sound(MoveSound);
                }
                break;
            case Command.Cancel:
                Sound(ChooseSound);
                Answer(new EquipMenuAnswer(null));
                break;
            case Command.Confirm or Command.Info:
                Sound(ChooseSound);
                Answer(new EquipMenuAnswer((DiamondChoice)_equipChoice));
                break;
        }
    }

    private Combatant Combatant(int member) => State.Saved.Combatants[member];

    private void Sound(int word) => Audio?.Play(SoundCommand.FromWord(word));

    private void TickBlink()
    {
        // While a portrait is up the eyes close on the last three ticks of a 30 to 149 tick count.
        if (!_portraitUp)
        {
            _blink = 20;
            return;
        }
        if (--_blink == 0)
            _blink = 30 + _blinkRandom.Next(120);
    }

    public override void _Draw()
    {
        if (_run is not null)
        {
            DrawDialogue();
            if (_question is { } question && _message is null)
                DrawQuestion(question);
        }
        _slides.RequestsDone();
        _slides.Draw(this);
        if (_run is null)
            return;
        if (_message is not null && _waitForButton && _slides.IsUp("menu-dialogue"))
            WaitArrowSprite.Draw(this, Ui, UiPalette);
        if (_question is MembersListQuestion && _message is null && _slides.IsUp("menu-list"))
            DrawListMarker();
    }

    private ImageTexture Texture(string key, Func<ImageTexture> build)
    {
        // The cache is dropped whole once it grows past 300 windows.
        if (!_textures.TryGetValue(key, out ImageTexture? texture))
        {
            if (_textures.Count > 300) _textures.Clear();
            _textures[key] = texture = build();
        }
        return texture;
    }

    private ImageTexture Window(string key, Func<TileWindow> build, IReadOnlyList<IconSlot>? icons = null,
        PortraitGraphics? portrait = null, bool closed = false, TileSet? menuTiles = null) =>
        Texture(key, () => MemberRender.Window(build(), Ui, UiPalette, icons, portrait, closed, menuTiles, false));

    private void DrawDialogue()
    {
        if (_dialogue is not null && _page is { } page)
        {
            string signature = string.Join("/", page.Lines.Select(line => string.Concat(line.Select(glyph => $"{glyph.Symbol}@{glyph.X},"))));
            _slides.Show("menu-dialogue", Texture("menu-dlg|" + signature, () => DialogueImage(page)), 45,
                FieldWindowPlaces.Dialogue.Home, FieldWindowPlaces.Dialogue.From, null, 8, 1, null, false, false, false, null);
        }
        if (_portraitUp && _portrait >= 0)
        {
            bool closed = _blink is > 0 and <= 3;
            int portrait = _portrait;
            _slides.Show("menu-portrait",
                Window($"menu-portrait|{portrait}|{closed}", () => MemberScreen.PortraitWindow(_members), null, _content.Portrait(portrait), closed),
                51, FieldWindowPlaces.MemberPortrait.Home, FieldWindowPlaces.MemberPortrait.From, null, 4, 1, null, true, false, false, null);
        }
    }

    private ImageTexture DialogueImage(DialoguePage page)
    {
        var window = new TileWindow(DialogueWidth, DialogueHeight);
        window.Frame();
        Image image = window.Render(Ui, UiPalette, null).GetImage();
        var (red, green, blue) = UiPalette[15].ToRgb8();
        // The inner 216 by 48 pixels are filled with colour 15 before the 216 by 32 text goes in at (8,8).
        for (int y = 8; y < 56; y++)
            for (int x = 8; x < 224; x++)
                image.SetPixel(x, y, Color.Color8(red, green, blue, 255));
        byte[] pixels = DialogueLayout.Rasterize(page, _content.Text.Font, 3);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 216; x++)
            {
                var (r, g, b) = UiPalette[pixels[y * 216 + x]].ToRgb8();
                image.SetPixel(8 + x, 8 + y, Color.Color8(r, g, b, 255));
            }
        return ImageTexture.CreateFromImage(image);
    }

    private void DrawQuestion(Question question)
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
                break;
            case EquipMenuQuestion equip:
                DrawEquip(equip);
                break;
        }
    }

    private void DrawDiamond(DiamondMenuQuestion question)
    {
        BattlefieldMenuGraphics menu = question.Menu switch
        {
            DiamondMenu.Field => _content.FieldMenu,
            DiamondMenu.Item => _content.ItemMenu,
            DiamondMenu.Caravan => _content.CaravanMenu,
            DiamondMenu.Depot => _content.DepotMenu,
            _ => _content.BattlefieldMenu,
        };
        int choice = (int)_diamondChoice;
        // The diamond's art alternates every half second: 16 ticks on frame 1, 14 on frame 0.
        int frame = _tick % 30 <= 15 ? 1 : 0;
        string name = menu.Names[choice];
        var place = FieldWindowPlaces.Diamond(false);
        _slides.Show("menu-diamond",
            Window($"menu-diamond|{(int)question.Menu}|{choice}|{frame}", () => BattleWindows.Diamond(Ui, name), null, null, false,
                menu.DiamondMenuTiles[choice * 2 + frame]),
            40, place.Home, place.FromSide, () => FieldWindowPlaces.DiamondExit(true), 4, 3, null, true, false, false, null);
    }

    private void DrawYesNo()
    {
        YesNoPromptGraphics yesNo = _content.YesNo;
        // The chosen face blinks on a 20-tick cycle after a first 15-tick count.
        int phase = _tick < 15 ? 15 - (int)_tick : 20 - (int)((_tick - 15) % 20);
        int frame = phase >= 10 ? 1 : 0;
        bool yes = _yesNoChoice == 0, no = _yesNoChoice == 1;
        _slides.Show("menu-yesno",
            Texture($"menu-yesno|{yes}|{no}|{frame}", () => MemberRender.Window(ServiceWindows.YesNo(yesNo, yes, no, frame),
                Ui, UiPalette, null, null, false, ServiceWindows.YesNoFaces(yesNo, yes, no, frame), false)),
            60, FieldWindowPlaces.YesNo.Home, FieldWindowPlaces.YesNo.From, () => FieldWindowPlaces.YesNoExit,
            4, 1, null, true, false, false, null);
    }

    private void DrawMembers(MembersListQuestion question)
    {
        IReadOnlyList<int> list = question.Members;
        if (list.Count == 0)
            return;
        Combatant[] members = list.Select(Combatant).ToArray();
        int first = Math.Clamp(_listFirst, 0, members.Length - 1);
        Combatant who = members[Math.Clamp(first + _listSelected, 0, members.Length - 1)];
        if (_members.PortraitIndex(who) is var face && face >= 0)
            _slides.Show("menu-list-portrait",
                Window($"menu-list-portrait|{who.Index}", () => MemberScreen.PortraitWindow(_members), null, _content.Portrait(face), _blink is > 0 and <= 3),
                51, FieldWindowPlaces.MembersListPortrait.Home, FieldWindowPlaces.MembersListPortrait.From,
                null, 4, 2, "menu-list", true, false, false, null);
        // The summary is made again whenever the member's items or spells change.
        string summaryKey = $"menu-summary|{who.Index}|{question.Page}|" +
            string.Join(",", who.Items.Select(item => $"{item.Item}{(item.Equipped ? "e" : "")}")) + "|" +
            string.Join(",", who.Spells.Select(spell => $"{spell.Spell}.{spell.Level}"));
        MemberWindow summary = question.Page == MembersListPage.Items
            ? new MemberWindow(ServiceWindows.MemberItemSummary(_members, who), Array.Empty<IconSlot>())
            : MemberScreen.Summary(_members, who);
        _slides.Show("menu-summary",
            Texture(summaryKey, () => MemberRender.Window(summary.Window, Ui, UiPalette, summary.Icons, null, false, null, false)),
            52, FieldWindowPlaces.MembersListSummary.Home, FieldWindowPlaces.MembersListSummary.From,
            null, 4, 2, "menu-list", true, false, false, null);
        string listKey = $"menu-list|{first}|{_listPage}|" + string.Join("/", members.Skip(first).Take(ListRows).Select(c => $"{c.Index}.{c.Hp}.{c.Mp}"));
        _slides.Show("menu-list",
            Window(listKey, () => MemberScreen.List(_members, members, first, _listPage, null)),
            50, FieldWindowPlaces.MembersList.Home, FieldWindowPlaces.MembersList.From,
            null, 4, 2, "menu-list", true, false, false, null);
        if (_picked is { } member)
        {
            // The slot being picked, named in a small window over the list.
            Combatant picker = Combatant(member);
            string line = question.Page == MembersListPage.Magic
                ? $"{_members.SpellName(picker.Spells[_slotChoice].Spell)} LV{picker.Spells[_slotChoice].Level}"
                : _members.ItemName(picker.Items[_slotChoice].Item & 127).Replace('\r', ' ').Replace('\n', ' ');
            _slides.Show("menu-slot",
                Texture($"menu-slot|{line}", () => BattleWindows.Text(line.Length + 4, [line]).Render(Ui, UiPalette, null)),
                53, (10, 14), (10, 32), null, 4, 1, null, true, false, false, null);
        }
    }

    private void DrawEquip(EquipMenuQuestion question)
    {
        if (_list is not null)
            DrawMembers(_list);
        Combatant who = Combatant(question.Member);
        var lines = new List<string> { "EQUIP " + _members.NameOf(who) };
        for (int i = 0; i < question.Entries.Count; i++)
        {
            int item = question.Entries[i].Item;
            string name = item is NoItem or 128 ? "Nothing" : _members.ItemName(item).Replace('\r', ' ').Replace('\n', ' ');
            lines.Add((i == _equipChoice ? "> " : "  ") + name);
        }
        int width = lines.Max(line => line.Length) + 4;
        _slides.Show("menu-equip",
            Texture("menu-equip|" + string.Join("/", lines), () => BattleWindows.Text(width, lines).Render(Ui, UiPalette, null)),
            54, (10, 1), (32, 1), null, 4, 1, null, true, false, false, null);
    }

    /// <summary>The highlight on the chosen member's row, shown 14 ticks in 20 and steady while a slot is picked.</summary>
    private void DrawListMarker()
    {
        if (_picked is null && _tick % 20 >= 14)
            return;
        ImageTexture left = Texture("menu-highlight", () => TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 0, 4, 2, UiPalette));
        ImageTexture right = Texture("menu-highlight-mirrored", () => MemberRender.Mirrored(left));
        // Rows are 16 pixels apart from 132 down.
        float y = 132 + 16 * _listSelected;
        DrawTexture(left, new Vector2(28, y));
        DrawTexture(right, new Vector2(60, y));
    }
}
