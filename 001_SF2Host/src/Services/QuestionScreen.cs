using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Graphics;
using SF2.Core.Game;
using SF2.Core.Game.Rules;
using SF2.Host.Battle;
using Side = SF2.Core.Battle.Side;
using TileSet = SF2.Core.Data.Graphics.TileSet;

namespace SF2.Host.Services;

/// <summary>
/// A screen that answers the game's questions through their windows, under the speaker's
/// portrait — the camp, the shop and the church, and the field menu: the diamond menu, yes/no,
/// the members list with its item-slot pick, the shop's stock, the equip menu and the gold. The
/// cursors, the presses that move them and answer, and the windows are kept here once; each
/// screen answers through its own session or run.
/// </summary>
public abstract partial class QuestionScreen : DialogueScreen
{
    private const int SummaryX = 10;
    private const int SummaryY = 1;

    /// Where the four item icons sit in the summary window, in tiles.
    public static readonly (int, int)[] CrossPlaces = { (5, 5), (2, 7), (8, 7), (5, 9) };

    private static readonly (int, int) ShopInventoryOrigin = (2, 247);
    private static readonly (int, int) ShopInventoryOpen = (2, 1);
    private static readonly (int, int) ShopInfoOrigin = (-10, 6);
    private static readonly ((int, int), (int, int)) ShopGoldPlace = ((32, 23), (22, 23));

    /// <summary>The windows on screen and their slides.</summary>
    protected readonly WindowSlides _slides = new();
    /// <summary>The members' names, portraits and windows.</summary>
    protected MemberScreenSource _memberSource = null!;
    /// <summary>The question whose window is up; null for none.</summary>
    protected Question? _question;
    /// <summary>The lines of the notice over the screen.</summary>
    protected readonly List<string> _notice = new();
    /// <summary>The speaker's portrait; -1 for none.</summary>
    protected int _portrait = -1;
    /// The portrait window is up beside the dialogue.
    protected bool _portraitUp;
    /// <summary>The diamond menu's cursor.</summary>
    protected DiamondChoice _diamondChoice;
    /// <summary>The yes/no cursor: 0 = yes, 1 = no.</summary>
    protected int _yesNoChoice;
    /// <summary>The last members list asked.</summary>
    protected MembersListQuestion? _members;
    /// <summary>The member shown on the list's top row.</summary>
    protected int _memberFirst;
    /// <summary>The cursor's row among the five shown.</summary>
    protected int _memberSelected;
    /// <summary>
    /// The page of the five-member list being shown: 0 stats, 1 the ring or
    /// weapon the ask depends on.
    /// </summary>
    protected int _memberPage;
    /// <summary>The item slot (or spell slot) the cursor is on while one is picked.</summary>
    protected int _itemSlotChoice;
    /// The member whose items the second list is asking about.
    protected int? _memberPicked;
    /// <summary>A slot of the picked member is being picked.</summary>
    protected bool _pickItemSlot;
    private ShopScreenQuestion? _shop;
    /// <summary>The page of the shop's stock on show.</summary>
    protected int _shopPage;
    /// <summary>The shop's cell the cursor is on, 0 to 5.</summary>
    protected int _shopSelection;
    private EquipMenuQuestion? _equip;
    /// <summary>The equip menu's cursor, in DiamondChoice order.</summary>
    protected int _equipChoice; // DiamondChoice order, clamped to what the wearer can use
    private IReadOnlyList<(int Attack, int Defense)> _equipPreview = Array.Empty<(int, int)>();
    /// <summary>
    /// A fixed seed makes blink timing repeat from run to run, as a scripted run needs.
    /// </summary>
    private readonly Random _blinkRandom;
    /// <summary>The portrait's blink count: the eyes are closed on its values 1 to 3.</summary>
    protected int _blink = 20;
    /// <summary>The tick the item icon's blink starts from.</summary>
    protected long _iconBlinkStart;
    private int _iconBlinkFrom = 30;

    /// A shop's cell tiles, made once per page of the inventory.
    readonly Dictionary<string, TileSet> _cellTiles = new();

    /// <summary>A screen whose portrait blinks as from seed 1525.</summary>
    protected QuestionScreen() : this(1525)
    {
    }

    /// <summary>A screen whose portrait blinks as from <paramref name="blinkSeed"/>.</summary>
    protected QuestionScreen(int blinkSeed)
    {
        _blinkRandom = new Random(blinkSeed);
    }

    /// <summary>The game's state the windows show.</summary>
    protected abstract GameState State { get; }

    /// <summary>Plays a sound command by its word.</summary>
    protected abstract void HostSound(int word);

    /// <summary>Answers the question up.</summary>
    protected abstract void Answer(Answer answer);

    /// <summary>The diamond art and names of <paramref name="menu"/>.</summary>
    protected abstract BattlefieldMenuGraphics DiamondArt(DiamondMenu menu);

    /// <summary>
    /// A members list about a weapon or ring shows the attack and defense it would give on its
    /// second page, and one that receives such an item opens on it (the camp).
    /// </summary>
    protected virtual bool PreviewsEquipment => false;

    /// <summary>
    /// The shop's and the equip menu's cursors stay on what is offered: a short last page of stock
    /// keeps the cursor on its last item, and a choice past the equip menu's entries is not taken.
    /// </summary>
    protected virtual bool CursorStaysOnOffer => true;

    /// <summary>Answering with the picked item slot sounds the choice.</summary>
    protected virtual bool SoundsSlotAnswer => false;

    /// <summary>Brings the portrait <paramref name="face"/> up, its eyes open.</summary>
    protected void OpenPortrait(int face)
    {
        _portrait = face;
        _portraitUp = true;
        _blink = 20;
    }

    /// <summary>The portrait's blink, a tick on.</summary>
    protected void TickBlink()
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

    /// <summary>
    /// Puts the cursor of <paramref name="pending"/>'s window on its first place; false for a
    /// question with no window here.
    /// </summary>
    protected bool PrepareCursor(Question pending)
    {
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
                _memberPage = PreviewsEquipment && members.Page == MembersListPage.Items && members.Action == ItemAction.Receive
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
            default:
                return false;
        }
        return true;
    }

    /// <summary>A press on <paramref name="pending"/>'s window; false for a question with no window here.</summary>
    protected bool PressQuestion(Question pending, Command command)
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
                return false;
        }
        return true;
    }

    /// <summary>Directions pick the diamond's arms; Confirm answers with the arm, Cancel with none.</summary>
    protected void PressDiamond(DiamondMenuQuestion question, Command command)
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

    /// <summary>Left and right pick yes or no; Confirm answers the pick, Cancel no.</summary>
    protected void PressYesNo(Command command)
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

    /// <summary>
    /// The members list: up and down move through the members, left and right turn the list's
    /// page, Confirm picks the member (<see cref="ConfirmMember"/>); while a slot is picked the
    /// presses go to <see cref="PressItemSlot"/>.
    /// </summary>
    protected void PressMembers(MembersListQuestion question, Command command)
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
                ConfirmMember(question, members[_memberFirst + _memberSelected]);
                break;
        }
    }

    /// <summary>
    /// The member under the cursor is picked: on the stats page it is the answer; on the items
    /// page a giver, or a receiver with full hands, goes on to pick a slot.
    /// </summary>
    protected virtual void ConfirmMember(MembersListQuestion question, int member)
    {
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
    }

    private bool CanEquipAnything(int member) =>
        ItemMenuActions.EquippableItems(State.Saved, _content.BattleData.Items, member, EquipKind.Weapon).Count > 0
        || ItemMenuActions.EquippableItems(State.Saved, _content.BattleData.Items, member, EquipKind.Ring).Count > 0;

    /// <summary>The slot a direction picks, in the order of CrossPlaces: top, left, right, bottom; null for any other press.</summary>
    protected static int? SlotOf(Command command) => command switch
    {
        Command.Up => 0,
        Command.Left => 1,
        Command.Right => 2,
        Command.Down => 3,
        _ => null,
    };

    /// <summary>
    /// A press while the picked member's item slot is picked: a direction moves to a held slot,
    /// Cancel goes back to the members, anything else answers with the slot.
    /// </summary>
    protected virtual void PressItemSlot(Command command)
    {
        // Directions map to slots in the order of CrossPlaces: top, left, right, bottom.
        if (SlotOf(command) is { } index)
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
        if (SoundsSlotAnswer) HostSound(67);
        Answer(new MembersListAnswer(_memberPicked, _itemSlotChoice, null));
    }

    /// <summary>The shop's stock: the cursor runs over six cells a page; Confirm buys, Cancel buys nothing.</summary>
    protected void PressShop(ShopScreenQuestion question, Command command)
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
                // can sit past the last item (unless the cursor stays on the stock). The info
                // window is then simply not drawn.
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
                    if (CursorStaysOnOffer) _shopSelection = Math.Min(_shopSelection, count - 1 - _shopPage * 6);
                    HostSound(66);
                }
                break;
            case Command.Cancel:
                HostSound(67);
                Answer(new ShopScreenAnswer(null));
                break;
            case Command.Confirm:
            case Command.Info:
                if (CursorStaysOnOffer && _shopPage * 6 + _shopSelection >= count) break;
                HostSound(67);
                Answer(new ShopScreenAnswer(_shopPage * 6 + _shopSelection));
                break;
        }
    }

    /// <summary>The equip menu: directions pick its entries; Confirm answers with the entry, Cancel with none.</summary>
    protected void PressEquip(EquipMenuQuestion question, Command command)
    {
        switch (command)
        {
            case Command.Up or Command.Left or Command.Right or Command.Down:
                var choice = command switch { Command.Up => 0, Command.Left => 1, Command.Right => 2, _ => 3 };
                if (CursorStaysOnOffer && choice >= question.Entries.Count) break;
                _equipChoice = choice;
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

    /// <summary>The picture of a tile window, with its icons, portrait and diamond tiles.</summary>
    protected ImageTexture WindowTexture(string key, Func<TileWindow> build, IReadOnlyList<IconSlot>? icons = null,
        PortraitGraphics? portrait = null, bool closed = false, bool mouth = false, TileSet? menuTiles = null) =>
        Texture(key, () => MemberRender.Window(build(), Ui, UiPalette, icons, portrait, closed, menuTiles, mouth));

    /// <summary>The member screens' item, spell and jewel icons, their corners cleaned.</summary>
    protected void InstallIconSource()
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

    /// <summary>The notice's lines in a window at the top left.</summary>
    protected void DrawNotice(CanvasItem canvas)
    {
        if (_notice.Count == 0) return;
        var texture = Texture("notice|" + string.Join("/", _notice),
            () => BattleWindows.Text(30, _notice).Render(Ui, UiPalette, null));
        canvas.DrawTexture(texture, new Vector2(8, 8));
    }

    /// <summary>Starts the picked slot's icon blink <paramref name="delay"/> ticks on, counting down from <paramref name="from"/>.</summary>
    protected void StartIconBlink(int from, int delay = 0)
    {
        _iconBlinkStart = _tick + delay;
        _iconBlinkFrom = from;
    }

    /// <summary>The picked slot's icon is lit this tick.</summary>
    protected bool IconHighlighted()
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

    /// <summary>A sprite's picture, cached under <paramref name="key"/>.</summary>
    protected ImageTexture Sprite(string key, Func<ImageTexture> build) => Texture("sprite|" + key, build);

    /// <summary>The highlight on the chosen member's row, shown 14 ticks in every 20 and steady while a slot is picked.</summary>
    protected void DrawRowHighlight(CanvasItem canvas)
    {
        // The row highlight is shown 14 ticks in every 20 and stays steady while a slot is being
        // picked.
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
    }

    /// <summary>The highlight on the shop's chosen cell, shown 14 ticks in every 20.</summary>
    protected void DrawShopHighlight(CanvasItem canvas)
    {
        if (_tick % 20 < 14)
        {
            var highlight = Sprite("shop-highlight",
                () => TileWindow.Sprite(_content.Services.Shop.HighlightTiles, 0, 4, 4, UiPalette));
            canvas.DrawTexture(highlight, new Vector2(28 + 32 * _shopSelection, 17));
        }
    }

    /// Sets the four corner pixels of a 16x24 icon to colour 15.
    protected static IndexedImage CornersCleaned(IndexedImage art)
    {
        // The pixels are copied, so the icon art passed in is left unchanged. Indexing assumes the
        // art is exactly 16 wide.
        var pixels = art.Pixels.ToArray();
        foreach (var (x, y) in new[] { (0, 0), (15, 0), (0, 23), (15, 23) })
            pixels[y * 16 + x] = 15;
        // The copied array is wrapped as the immutable array without another copy.
        return new IndexedImage(16, 24, ImmutableCollectionsMarshal.AsImmutableArray(pixels));
    }

    /// <summary>The icons of <paramref name="who"/>'s four item slots in the summary window, lit where <paramref name="lit"/> says.</summary>
    protected void DrawCrossIcons(CanvasItem canvas, Combatant who, Func<int, bool> lit)
    {
        for (var slot = 0; slot < CrossPlaces.Length; slot++)
        {
            var item = slot < who.Items.Length ? who.Items[slot].Item : 127;
            var shown = lit(slot);
            var art = CornersCleaned(_content.Icons.ItemIcon(item, shown));
            var texture = Sprite($"cross|{item}|{shown}", () => MemberRender.Sprite(art, UiPalette));
            var (x, y) = CrossPlaces[slot];
            // Places are in tiles within the summary window. Slot 0 at (5,5) lands at pixel
            // (120,48).
            canvas.DrawTexture(texture, new Vector2((SummaryX + x) * 8, (SummaryY + y) * 8));
        }
    }

    /// <summary>The dialogue window with the page being typed, and the portrait beside it.</summary>
    protected void DrawMessage(CanvasItem canvas)
    {
        if (_message is null && _dialogue is null) return;
        if (_dialogue is not null && _page is { } page)
        {
            var texture = Texture("dlg|" + PageSignature(page), () => DialogueImage(page));
            _slides.Show("dialogue", texture, 45, FieldWindowPlaces.Dialogue.Item2,
                FieldWindowPlaces.Dialogue.Item1, null, 8, 1, null, false, false, false, null);
        }
        DrawPortrait(canvas);
    }

    /// <summary>The speaker's portrait window, its eyes closed on the blink.</summary>
    protected void DrawPortrait(CanvasItem canvas)
    {
        if (!_portraitUp || _portrait < 0) return;
        var closed = _blink is > 0 and <= 3;
        var portrait = _portrait;
        var texture = WindowTexture($"portrait|{portrait}|{closed}",
            () => MemberScreen.PortraitWindow(_memberSource), null, _content.Portrait(portrait), closed);
        _slides.Show("portrait", texture, 51, (2, 1), (-8, -10), null, 4, 1, null,
            true, false, false, null);
    }

    /// <summary>The windows of <paramref name="question"/>.</summary>
    protected virtual void DrawQuestion(CanvasItem canvas, Question question)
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

    /// <summary>The diamond menu, its chosen arm's art animated.</summary>
    protected void DrawDiamond(DiamondMenuQuestion question)
    {
        var menu = DiamondArt(question.Menu);
        var choice = (int)_diamondChoice;
        // The diamond art alternates every half-second of 30 ticks, 16 ticks on frame 1 and 14 on
        // frame 0. The tile index is choice * 2 + frame.
        var frame = _tick % 30 <= 15 ? 1 : 0;
        var name = menu.Names[choice];
        var texture = WindowTexture($"diamond|{(int)question.Menu}|{choice}|{frame}",
            () => BattleWindows.Diamond(Ui, name), null, null, false, false, menu.DiamondMenuTiles[choice * 2 + frame]);
        var place = FieldWindowPlaces.Diamond(false);
        _slides.Show("diamond", texture, 40, place.Item2, place.Item1,
            () => FieldWindowPlaces.DiamondExit(true), 4, 3, null, true, false, false, null);
    }

    /// <summary>The members list, the highlighted member's portrait and summary beside it.</summary>
    protected virtual void DrawMembers(MembersListQuestion question)
    {
        var list = question.Members;
        if (list.Count == 0) return;
        var first = Math.Clamp(_memberFirst, 0, Math.Max(0, list.Count - 1));
        var members = list.Select(i => State.Saved.Combatants.First(c => c.Side == Side.Ally && c.Index == i)).ToArray();
        var who = members[Math.Clamp(first + _memberSelected, 0, members.Length - 1)];
        if (_memberSource.PortraitIndex(who) >= 0)
            _slides.Show("list-portrait",
                WindowTexture("list-portrait|" + who.Index, () => MemberScreen.PortraitWindow(_memberSource), null,
                    _content.Portrait(_memberSource.PortraitIndex(who)), _blink is > 0 and <= 3),
                51, FieldWindowPlaces.MembersListPortrait.Item2, FieldWindowPlaces.MembersListPortrait.Item1,
                null, 4, 2, "list", true, false, false, null);
        // Held items and known spells are part of the key, so the summary is remade when a
        // member's items or spells change.
        var summaryKey = $"summary|{who.Index}|{_memberPage}|{question.Page}|" +
            string.Join(",", who.Items.Select(i => $"{i.Item}{(i.Equipped ? "e" : "")}")) + "|" +
            string.Join(",", who.Spells.Select(spell => $"{spell.Spell}.{spell.Level}"));
        var summary = question.Page == MembersListPage.Items ? ItemSummary(who) : MemberScreen.Summary(_memberSource, who);
        _slides.Show("summary",
            Texture(summaryKey, () => MemberRender.Window(summary.Window, Ui, UiPalette, summary.Icons, null, false, null, false)),
            52, FieldWindowPlaces.MembersListSummary.Item2, FieldWindowPlaces.MembersListSummary.Item1,
            null, 4, 2, "list", true, false, false, null);
        // The rows' hit and magic points are part of the key, so the list is remade when they change.
        var listKey = $"list|{first}|{_memberPage}|{question.Page}|{question.Action}|{question.Item}|" +
            string.Join("/", members.Skip(first).Take(5).Select(c => $"{c.Index}.{c.Hp}.{c.Mp}"));
        _slides.Show("list",
            WindowTexture(listKey, () => PreviewList(question) && _memberPage == 1
                ? PreviewPage(list, first)
                : MemberScreen.List(_memberSource, members, first, _memberPage, null)),
            50, FieldWindowPlaces.MembersList.Item2, FieldWindowPlaces.MembersList.Item1,
            null, 4, 2, "list", true, false, false, null);
    }

    private bool PreviewList(MembersListQuestion question) =>
        PreviewsEquipment
        && question.Item is { } item
        && _content.BattleData.Items[item & 127] is { } definition
        && (definition.IsWeapon || definition.IsRing);

    private TileWindow PreviewPage(IReadOnlyList<int> members, int first)
    {
        var window = new TileWindow(ServiceWindows.DialogueWidth, 13);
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

    /// <summary>The shop's stock, a page of six cells, and the chosen item's name and price.</summary>
    protected void DrawShop(ShopScreenQuestion question)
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
        var inventory = Texture("shop-window|" + key,
            () => ServiceWindows.ShopInventory(graphics).Render(Ui, UiPalette, cells));
        _slides.Show("shop", inventory, 42, ShopInventoryOpen, ShopInventoryOrigin,
            () => ShopInventoryOrigin, 4, 1, null, true, false, false, null);
        var index = start + selection;
        if (index < count)
        {
            var item = items[index];
            var info = Texture($"shop-info|{item}",
                () => ServiceWindows.ItemNameAndPrice(data.Items[item].Name, data.Items[item].Price).Render(Ui, UiPalette, null));
            _slides.Show("shop-info", info, 43, (1 + 4 * selection, 6), ShopInfoOrigin,
                () => ShopInfoOrigin, 4, 1, null, true, false, false, null);
        }
    }

    /// <summary>The party's gold in its window at the bottom right.</summary>
    protected void DrawGold()
    {
        var gold = Texture("gold|" + State.Saved.Gold,
            () => ServiceWindows.Gold(State.Saved.Gold).Render(Ui, UiPalette, null));
        _slides.Show("gold", gold, 46, ShopGoldPlace.Item2, ShopGoldPlace.Item1,
            () => ShopGoldPlace.Item1, 4, 1, null, true, false, false, null);
    }

    private static string Short(string text, int width) =>
        text.Length > width ? text.Substring(0, width) : text;

    /// <summary>The yes/no window, the chosen face blinking.</summary>
    protected virtual void DrawYesNo()
    {
        var phase = (int)(_tick % 40);
        // Over a 40-tick cycle the chosen face is lit at phases 0–5, 15–25 and 35–39, and dark at
        // 6–14 and 26–34. Because 39 wraps to 0, that gives two lit runs of 11 ticks and two dark
        // runs of 9.
        var lit = (phase < 15 ? 15 - phase : 20 - (phase - 15) % 20) >= 10 ? 1 : 0;
        ShowYesNo(lit, 2);
    }

    /// <summary>The yes/no window with the chosen face at frame <paramref name="lit"/>, sliding in after <paramref name="lead"/> beats.</summary>
    protected void ShowYesNo(int lit, int lead)
    {
        var graphics = _content.YesNo;
        var yes = _yesNoChoice == 0;
        var texture = Texture($"yesno|{_yesNoChoice}|{lit}", () => MemberRender.Window(
            ServiceWindows.YesNo(graphics, yes, !yes, lit), Ui, UiPalette, null, null, false,
            ServiceWindows.YesNoFaces(graphics, yes, !yes, lit), false));
        _slides.Show("yesno", texture, 60, FieldWindowPlaces.YesNo.Item2, FieldWindowPlaces.YesNo.Item1,
            () => FieldWindowPlaces.YesNoExit, 4, lead, null, true, false, false, null);
    }

    /// <summary>The equip menu: the wearer with the chosen entry, and the attack and defense it gives.</summary>
    protected virtual void DrawEquip(EquipMenuQuestion question)
    {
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
        var key = $"equip|{question.Member}|{choice}|{itemName}|{stats.Item1}|{stats.Item2}";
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
        _slides.Show("summary", texture, 52, FieldWindowPlaces.MembersListSummary.Item2,
            FieldWindowPlaces.MembersListSummary.Item1, null, 4, 2, "list", true, false, false, null);
    }
}
