using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Field;
using SF2.Core.Sound;

namespace SF2.Host.Battle;

/// <summary>One walk that happened while a frame was drained: the combatant
/// and the cells it passes, in order, so the whole move can be played back
/// as one animation.</summary>
public readonly record struct UnitWalk(
    int Combatant,
    System.Collections.Generic.IReadOnlyList<(int X, int Y)> Cells);

/// <summary>A colour laid over the grid for the length of a moment.</summary>
public readonly record struct CellHighlight(int X, int Y, HighlightKind Kind);

/// <summary>The field menu and its incidental screens, wrapped around the inner
/// <see cref="IBattleView"/>, which answers everything the menu does not.</summary>
public sealed class FieldMenu : IBattleView
{
    /// <summary>
    /// The wrapped view, which gets every call the menu does not handle itself and is also what the
    /// menu reads for the actor and the combatants.
    /// </summary>
    readonly IBattleView _inner;
    /// <summary>
    /// Where a data screen returns when it closes: the cursor or the list, whichever opened it.
    /// </summary>
    FieldMode _screenReturn;
    /// <summary>
    /// Set when the screen was opened on the actor's own cell, so closing it closes the whole field
    /// menu.
    /// </summary>
    bool _screenEndsField;
    System.Action<int>? _hostSound;
    /// <summary>
    /// The message settings captured on entering Settings, written back if Settings is cancelled.
    /// </summary>
    int _initialSpeed;
    bool _initialNoMessages;

    /// <summary>
    /// The list page always wraps within 0..1.
    /// </summary>
    const int ListPageCount = 2;
    /// <summary>
    /// Rows shown at once; the selected row stays in 0..4 and ListFirst scrolls the rest.
    /// </summary>
    const int ListRowsVisible = 5;

    public FieldMenu(IBattleView inner)
    {
        _inner = inner;
        ListMembers = System.Array.Empty<Combatant>();
        // A fresh menu starts the eyes open for 20 ticks.
        _blinkCounter = BlinkInterval;
        // A fixed seed, so the blink timing repeats the same way for each new menu.
        _blinkRandom = new Random(1522);
    }

    /// <summary>Where the display is, or <see cref="FieldMode.None"/> when the
    /// field is in front.</summary>
    public FieldMode Mode { get; private set; }

    /// <summary>Which of the four choices the cursor is on: 0 up, 1 left,
    /// 2 right, 3 down.</summary>
    public int MenuSelection { get; private set; }

    /// <summary>Index of the first row drawn, and of the selected one below it.</summary>
    public int ListFirst { get; private set; }
    /// <summary>
    /// The member shown is ListMembers[ListFirst + ListSelected], and that sum stays below
    /// ListMembers.Count.
    /// </summary>
    public int ListSelected { get; private set; }

    /// <summary>Which of the two list pages is shown.</summary>
    public int ListPage { get; private set; }

    public IReadOnlyList<Combatant> ListMembers { get; private set; }

    public Combatant? ScreenOf { get; private set; }

    /// <summary>Whether the info panel is open over the cursor; the next
    /// Confirm, Info or Cancel there closes it.</summary>
    public bool ShowInfo { get; private set; }

    /// <summary>Put the info panel back away, as Confirm or Cancel does.</summary>
    public void CloseInfo() => ShowInfo = false;

    /// <summary>How many times the menu has opened, for a host's own log.</summary>
    public int MenusOpened { get; private set; }
    public int ListsOpened { get; private set; }
    public int ScreensOpened { get; private set; }
    public int MapsOpened { get; private set; }
    public int SettingsOpened { get; private set; }
    public int SettingsChanged { get; private set; }
    public int QuitPrompts { get; private set; }

    /// <summary>How long the current mode has been on: zeroed when one is
    /// entered, counted by <see cref="TickFrame"/>.</summary>
    public int ModeAge { get; private set; }

    /// <summary>The sound command a moved selection (66) or a confirmed
    /// choice (67) stands for; handed on to the inner view as well.</summary>
    public System.Action<int>? HostSound
    {
        get => _hostSound;
        // The same callback is handed to the inner view, so both report the same sounds.
        set
        {
            _hostSound = value;
            _inner.HostSound = value;
        }
    }

    public System.Action<int>? Bleep
    {
        get => _inner.Bleep;
        set => _inner.Bleep = value;
    }

    /// <summary>A selection moved.</summary>
    void SelectionMoved() => HostSound?.Invoke(66);

    /// <summary>A choice taken.</summary>
    void ChoiceConfirmed() => HostSound?.Invoke(67);

    /// <summary>Which of the Settings' two rows the arrows are on.</summary>
    public int SettingsRow { get; private set; }

    /// <summary>Raised, so a host's settings follow.</summary>
    public System.Action<int>? MessageSpeedWritten { get; set; }
    public System.Action<bool>? BattleMessagesWritten { get; set; }

    /// <summary>Which side of the prompt the human has chosen: 0 is suspend,
    /// 1 is keep playing (the prompt always opens on "suspend").</summary>
    public int SuspendChoice { get; private set; }

    /// <summary>Whether Confirm, Info or Cancel arrived while the suspend
    /// text was still typing.</summary>
    public bool TypingSkipped { get; private set; }

    /// <summary>A request, raised when the human chose to suspend: the host
    /// saves and ends. Nothing here saves or quits.</summary>
    public bool QuitRequested { get; private set; }

    void Enter(FieldMode mode)
    {
        Mode = mode;
        ModeAge = 0;
    }

    /// <summary>Moves from the typing suspend text to its prompt, with
    /// "suspend" chosen.</summary>
    public void FinishSuspendText()
    {
        // Does nothing unless the suspend text is up, so a late call cannot jump to the prompt
        // from elsewhere.
        if (Mode != FieldMode.SuspendText) return;
        SuspendChoice = 0;
        Enter(FieldMode.SuspendPrompt);
    }

    public bool Active => Mode != FieldMode.None;

    /// <summary>Whether a menu window, rather than the bare cursor, is in front.</summary>
    public bool Modal => Mode is FieldMode.Menu or FieldMode.Settings
        or FieldMode.SuspendText or FieldMode.SuspendPrompt
        or FieldMode.List or FieldMode.Screen or FieldMode.Minimap;

    /// <summary>Whether the field-side cursor is open with no window over it.</summary>
    public bool CursorVisible => Mode == FieldMode.Cursor;

    // Everything below answers from the frame underneath, because the display
    // is read-only: a modal window changes no data, and a host reads state from
    // whoever it launched.
    public BattleState State => _inner.State;
    public int Revision => _inner.Revision;
    public IReadOnlyList<string> Log => _inner.Log;

    /// <summary>Empty while the menu is open.</summary>
    public string Prompt => Active ? "" : _inner.Prompt;

    /// <summary>Nothing drawn over the matrix while the menu is open.</summary>
    public IReadOnlyList<CellHighlight> Highlights => Active ? System.Array.Empty<CellHighlight>() : _inner.Highlights;

    /// <summary>While the menu has the display there are no option rows.</summary>
    public IReadOnlyList<string> Menu => Active ? System.Array.Empty<string>() : _inner.Menu;

    /// <summary>
    /// While the menu is up the loop underneath sees only Observe, so it does not wait on a choice.
    /// </summary>
    public ViewStage Stage => Active ? ViewStage.Observe : _inner.Stage;
    public int Actor => _inner.Actor;

    /// <summary>Steering goes straight to the inner loop.</summary>
    public void SteerFacing(int facing)
    {
        _inner.SteerFacing(facing);
    }

    /// <summary>
    /// No walking while the menu holds the display.
    /// </summary>
    public bool CanWalk(int x, int y) => !Active && _inner.CanWalk(x, y);

    public (int X, int Y) ActorStart => _inner.ActorStart;
    public IReadOnlyList<(int X, int Y)> PathFromStart(int x, int y) => _inner.PathFromStart(x, y);

    public int MenuStart => _inner.MenuStart;
    public IReadOnlyList<bool> MenuEnabled => _inner.MenuEnabled;
    public MenuMode MenuMode => _inner.MenuMode;
    public IReadOnlyList<SpellOption> SpellOptions => _inner.SpellOptions;
    public IReadOnlyList<ItemOption> ItemOptions => _inner.ItemOptions;
    public string SpellNameAsStored(int spell) => _inner.SpellNameAsStored(spell);
    public string ItemNameAsStored(int item) => _inner.ItemNameAsStored(item);
    public int SpellMpCost(int slot, int level) => _inner.SpellMpCost(slot, level);
    public int LandEffectPercent(int x, int y) => _inner.LandEffectPercent(x, y);

    public IReadOnlyList<UnitWalk> DrainWalks() => _inner.DrainWalks();
    public IReadOnlyList<SoundCommand> DrainSounds() => _inner.DrainSounds();

    public bool Busy => _inner.Busy;

    public bool ActorWindowsUp => _inner.ActorWindowsUp;

    public int TargetFocus => _inner.TargetFocus;
    public bool TargetWindowUp => _inner.TargetWindowUp;

    public bool ActorBlinking => _inner.ActorBlinking;
    public bool ActorFacesDown => _inner.ActorFacesDown;
    public IReadOnlyList<int> Dying => _inner.Dying;
    public IReadOnlyCollection<int> PendingDeaths => _inner.PendingDeaths;
    public (int X, int Y) PendingDeathCell(int combatant) => _inner.PendingDeathCell(combatant);
    public int DeathFrame => _inner.DeathFrame;
    public int CursorRadius => _inner.CursorRadius;

    public int ReturnFocus => _inner.ReturnFocus;
    public (int X, int Y) ReturnCell => _inner.ReturnCell;

    public int AiTurnsShown => _inner.AiTurnsShown;

    public BattlesceneShow Scene => _inner.Scene;

    public void AdvanceScene() => _inner.AdvanceScene();

    public void SetSceneButtonHeld(bool anyButton, bool actionButton)
        => _inner.SetSceneButtonHeld(anyButton, actionButton);

    public int FieldFade => _inner.FieldFade;
    public int ScenesShown => _inner.ScenesShown;
    public bool TakeBattleMusicDue() => _inner.TakeBattleMusicDue();

    public int SceneReturns => _inner.SceneReturns;

    public CutscenePlayback Cutscene => _inner.Cutscene;
    public int CutscenesShown => _inner.CutscenesShown;
    public int CutsceneDialogues => _inner.CutsceneDialogues;
    public void Tick(bool settled)
    {
        _inner.Tick(settled);
    }

    public void ChooseMenuItem(int index)
    {
        _inner.ChooseMenuItem(index);
    }

    public void ChooseSpellAtLevel(int index, int level)
    {
        _inner.ChooseSpellAtLevel(index, level);
    }

    public bool OpenGive() => _inner.OpenGive();
    public void BeginGive(int slot) => _inner.BeginGive(slot);
    public IReadOnlyList<ItemOption> TradeOptions => _inner.TradeOptions;
    public IReadOnlyList<EquipOption> EquipOptions(EquipKind kind) => _inner.EquipOptions(kind);
    public void Equip(EquipKind kind, int? slot) => _inner.Equip(kind, slot);
    public void Drop(int slot) => _inner.Drop(slot);

    public void Open()
    {
        // This sets Mode directly, so ModeAge is not zeroed here, and the menu choice and list
        // position stay as they were.
        Mode = FieldMode.Cursor;
        ShowInfo = false;
        ScreenOf = null;
    }

    void Close()
    {
        Mode = FieldMode.None;
        ShowInfo = false;
        ScreenOf = null;
    }

    Combatant? LivingAt(int x, int y)
        => _inner.State.Combatants.FirstOrDefault(c => c.IsActive && c.X == x && c.Y == y);

    public void Confirm(int x, int y)
    {
        // With the menu shut, Confirm belongs to the inner view.
        if (!Active) { _inner.Confirm(x, y); return; }
        if (Mode != FieldMode.Cursor) return;

        // An open info panel takes the press and closes.
        if (ShowInfo) { ShowInfo = false; return; }

        var occupant = LivingAt(x, y);
        if (occupant is not null)
        {
            // Confirming on the actor's own cell shuts the menu and hands control back to the
            // inner view. On anyone else it opens their info panel.
            if (occupant.Index == _inner.Actor) Close();
            else ShowInfo = true;
            return;
        }

        OpenMenu();
    }

    public void Info(int x, int y)
    {
        // Info does nothing unless the bare cursor is up.
        if (Mode != FieldMode.Cursor) return;

        if (ShowInfo) { ShowInfo = false; return; }

        // Over a character opens that character's screen, otherwise the menu.
        var occupant = LivingAt(x, y);
        // A screen opened on the actor closes straight to the field, not back to the cursor.
        if (occupant is not null) OpenScreen(occupant, FieldMode.Cursor, endsField: occupant.Index == _inner.Actor);
        else OpenMenu();
    }

    public void Cancel()
    {
        // With the menu shut, Cancel belongs to the inner view.
        if (!Active) { _inner.Cancel(); return; }

        // Outside the cursor, Cancel backs out of the window in front.
        if (Mode != FieldMode.Cursor)
        {
            Press(Command.Cancel);
            return;
        }

        if (ShowInfo) { ShowInfo = false; return; }
        Close();
    }

    void OpenMenu()
    {
        Mode = FieldMode.Menu;
        MenuSelection = 0;
        MenusOpened++;
    }

    void OpenScreen(Combatant who, FieldMode returnTo, bool endsField)
    {
        ScreenOf = who;
        _screenReturn = returnTo;
        _screenEndsField = endsField;
        Mode = FieldMode.Screen;
        ScreensOpened++;
    }

    // ---- menu input

    /// <summary>One menu command: the directionals step the pointer, Confirm
    /// and Info take a choice, Cancel backs out - a data screen to where it
    /// opened from, Settings and the suspend prompt to the menu, the menu to
    /// the cursor.</summary>
    public void Press(Command command)
    {
        switch (Mode)
        {
            case FieldMode.Menu: PressMenu(command); break;
            case FieldMode.Minimap:
                if (command is Command.Cancel or Command.Confirm or Command.Info)
                    BackToMenu();
                break;
            case FieldMode.Settings: PressSettings(command); break;
            case FieldMode.SuspendText:
                // A button while the text is typing only marks it skipped;
                // nothing is chosen.
                if (command is Command.Cancel or Command.Confirm or Command.Info)
                    TypingSkipped = true;
                break;
            case FieldMode.SuspendPrompt: PressSuspend(command); break;
            case FieldMode.List: PressList(command); break;
            case FieldMode.Screen: PressScreen(command); break;
        }
    }

    void PressMenu(Command command)
    {
        switch (command)
        {
            case Command.Up: MenuSelection = 0; SelectionMoved(); break;
            case Command.Left: MenuSelection = 1; SelectionMoved(); break;
            case Command.Right: MenuSelection = 2; SelectionMoved(); break;
            case Command.Down: MenuSelection = 3; SelectionMoved(); break;
            // This sets Mode directly, so ModeAge goes on counting from the menu.
            case Command.Cancel: Mode = FieldMode.Cursor; break;
            case Command.Confirm or Command.Info:
                ChoiceConfirmed();
                switch (MenuSelection)
                {
                    case 0: OpenList(); break;
                    case 1: MapsOpened++; Enter(FieldMode.Minimap); break;
                    case 2: SettingsOpened++; SettingsRow = 0;
                        // The values on entry are kept so Cancel can restore them, since Step
                        // writes each change at once.
                        _initialSpeed = HostSettings.MessageSpeed;
                        _initialNoMessages = HostSettings.NoBattleMessages;
                        Enter(FieldMode.Settings); break;

                    // Suspend: offered only while a battle is set, otherwise
                    // back to the menu.
                    default:
                        // No battle (null or 0) means there is nothing to suspend, so the press
                        // only resets the menu.
                        if (State.Battle is null or 0) BackToMenu();
                        else { QuitPrompts++; TypingSkipped = false; Enter(FieldMode.SuspendText); }
                        break;
                }
                break;
        }
    }

    void BackToMenu()
    {
        MenuSelection = 0;
        Enter(FieldMode.Menu);
    }

    void PressSettings(Command command)
    {
        switch (command)
        {
            case Command.Right: Step(1); SelectionMoved(); break;
            case Command.Left: Step(-1); SelectionMoved(); break;
            // Only two rows exist, so Up and Down both swap between 0 and 1.
            case Command.Up or Command.Down: SettingsRow ^= 1; SelectionMoved(); break;

            // Cancel writes what was on entry back and leaves.
            case Command.Cancel:
                HostSettings.MessageSpeed = _initialSpeed;
                HostSettings.NoBattleMessages = _initialNoMessages;
                MessageSpeedWritten?.Invoke(HostSettings.MessageSpeed);
                BattleMessagesWritten?.Invoke(HostSettings.NoBattleMessages);
                BackToMenu();
                break;
            // Confirm keeps the values, which each change already wrote.
            case Command.Confirm or Command.Info:
                ChoiceConfirmed();
                BackToMenu();
                break;
        }
    }

    void Step(int by)
    {
        if (SettingsRow == 0)
        {
            // Wraps through 0..3 both ways: 3 + 1 gives 4 & 3 = 0, and 0 - 1 gives -1 & 3 = 3.
            HostSettings.MessageSpeed = (HostSettings.MessageSpeed + by) & 3;
            MessageSpeedWritten?.Invoke(HostSettings.MessageSpeed);
        }
        else
        {
            // Adding 1 or -1 then masking with 1 flips the flag either way: 0 - 1 gives -1 & 1 =
            // 1.
            HostSettings.NoBattleMessages = (((HostSettings.NoBattleMessages ? 1 : 0) + by) & 1) != 0;
            BattleMessagesWritten?.Invoke(HostSettings.NoBattleMessages);
        }

        // Counts every step, including one that lands back on the starting value.
        SettingsChanged++;
    }

    void PressSuspend(Command command)
    {
        switch (command)
        {
            case Command.Left: SuspendChoice = 0; SelectionMoved(); break;
            case Command.Right: SuspendChoice = 1; SelectionMoved(); break;
            case Command.Cancel: BackToMenu(); break;
            case Command.Confirm or Command.Info:
                ChoiceConfirmed();
                // This only raises the request. Nothing in this class clears it or changes the
                // mode, so the host must act on it.
                if (SuspendChoice == 0) QuitRequested = true;
                else BackToMenu();
                break;
        }
    }

    void OpenList()
    {
        // Party indices that match no party combatant are dropped, so the list can be shorter than
        // the membership.
        var party = SF2.Core.Battle.Loop.BattleParty.Members(_inner.State)
            .Select(i => _inner.State.Combatants.FirstOrDefault(c => c.Side == Side.Ally && c.Index == i))
            .OfType<Combatant>().ToArray();
        // With no members the list does not open and the menu stays as it is, so SelectedMember is
        // never read from an empty list.
        if (party.Length == 0) return;

        ListMembers = party;
        // The last scroll position is kept between openings. It resets to the top only if it would
        // point past a now-shorter party.
        if (ListFirst + ListSelected >= party.Length) { ListFirst = 0; ListSelected = 0; }
        Mode = FieldMode.List;
        ListsOpened++;
    }

    /// <summary>
    /// Throws if the list is empty. OpenList and PressList keep the index in range.
    /// </summary>
    public Combatant SelectedMember => ListMembers[ListFirst + ListSelected];

    void PressList(Command command)
    {
        int count = ListMembers.Count;
        switch (command)
        {
            // Left and right turn the page.
            case Command.Right: ListPage = (ListPage + 1) % ListPageCount; SelectionMoved(); break;
            case Command.Left: ListPage = (ListPage + ListPageCount - 1) % ListPageCount; SelectionMoved(); break;

            // Five rows are visible; moving past either edge scrolls the list.
            case Command.Up:
                // At the top row the list scrolls up instead, and it stops at the first member.
                if (ListSelected > 0) ListSelected--;
                else if (ListFirst > 0) ListFirst--;
                SelectionMoved();
                break;
            case Command.Down:
                // Below the fifth row the window scrolls. With 7 members, ListFirst stops at 2,
                // showing members 2..6.
                if (ListSelected + 1 < ListRowsVisible)
                { if (ListFirst + ListSelected + 1 < count) ListSelected++; }
                else if (ListFirst + ListSelected + 1 < count) ListFirst++;
                SelectionMoved();
                break;

            case Command.Confirm or Command.Info: ChoiceConfirmed(); OpenScreen(SelectedMember, FieldMode.List, endsField: false); break;
            // This sets Mode directly, so ModeAge goes on counting from the list.
            case Command.Cancel: Mode = FieldMode.Menu; break;
        }
    }

    void PressScreen(Command command)
    {
        // Confirm, Info or Cancel closes the screen.
        if (command is not (Command.Confirm or Command.Info or Command.Cancel)) return;

        // ScreenOf is cleared either way, so nothing reads a closed screen's member.
        if (_screenEndsField) Close();
        else Mode = _screenReturn;
        ScreenOf = null;
    }

    // ---- sprite life, which only means anything while the unit sheet is open

    int _blinkCounter;
    readonly Random _blinkRandom;

    /// <summary>The eye-open tick, counting down from 20 and rolling
    /// 30 + Random(120) when it lapses.</summary>
    const int BlinkInterval = 20;

    /// <summary>Whether the portrait has its eyes shut at this tick: the last
    /// three ticks before the counter runs out.</summary>
    public bool EyesClosed => _blinkCounter is > 0 and <= 3;

    /// <summary>One frame: ModeAge on every tick, whichever mode is up, and
    /// the unit sheet's blink counter only while a screen is open; otherwise
    /// the counter is reset.</summary>
    public void TickFrame()
    {
        ModeAge++;
        // Each time a screen opens, the eyes start open for the full 20 ticks.
        if (Mode != FieldMode.Screen) { _blinkCounter = BlinkInterval; return; }
        // A lapsed counter re-rolls to 30..149 ticks. EyesClosed is true on its last values, 3, 2
        // and 1.
        if (--_blinkCounter == 0) _blinkCounter = 30 + _blinkRandom.Next(120);
    }
}

/// <summary>The host-side settings: the message speed and whether battle
/// messages are off, shared by every host of the process.</summary>
public static class HostSettings
{
    /// <summary>The boot default.</summary>
    public const int InitialMessageSpeed = 2;

    /// <summary>
    /// Static, so the value is shared by every FieldMenu in the process.
    /// </summary>
    public static bool NoBattleMessages { get; set; }

    /// <summary>The per-character wait a message speed stands for.</summary>
    public static int MessageWaitFrames => 1 << (8 - Math.Clamp(MessageSpeed, 0, 3));

    /// <summary>0 is the slowest (256 per character), 3 the fastest (32).</summary>
    public static int MessageSpeed { get; set; } = InitialMessageSpeed;
}
