using System;
using System.Collections.Immutable;
using System.Linq;
using Godot;
using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Text;

namespace SF2.Host.Battle;

// The battle surface. The battlescene uses the whole 256x224 field, with the
// status windows of both sides and the dialogue window over it. The selection
// windows (spells, item actions, item lists, equipment) slide in beside the menu.
public partial class BattleScreen : Node2D, IGameFrameTick
{
    // Cursor order is the footprint's row/column order.
    private const int NothingRow = 3;
    private const byte NothingIcon = 128;

    // Whether the last update saw a menu or targeting stage.
    private bool _wasReachable;

    private void DrawScene(CanvasItem c)
    {
        var show = _view.Scene;
        if (show is null) return;

        // Buffers are rebuilt only for a new show. Every later frame of the same show renders into
        // them.
        if (show.Serial != _sceneSerial)
        {
            _sceneSerial = show.Serial;
            _sceneArt = BuildSceneArt(show);
        }
        var art = _sceneArt;

        var frame = show.Frame;
        // The frame's own graphics, when set, take the place of the show's.
        var graphics = frame.Graphics ?? show.Graphics;
        long t0 = Perf.Start();
        // Rendered in place, so a repaint allocates nothing.
        BattlesceneRenderer.RenderInto(art.Rgb, graphics, frame);
        art.Image.SetData(ViewWidth, 224, false, Godot.Image.Format.Rgb8, art.Rgb);
        // Update keeps the texture, so the image must keep the size and format it was created
        // with.
        art.Picture.Update(art.Image);
        Perf.End("scene.picture", t0);
        c.DrawTexture(art.Picture, Vector2.Zero);

        // Windows use the frame's third palette. Its hash goes into each cache key, so a palette
        // change redraws them.
        var level = BattlesceneRenderer.FramePalettes(graphics, frame)[2];
        int levelHash = level.GetHashCode();
        // Until the frame settles, the windows show the combatants as they were before the action.
        var source = frame.Settled ? show.After : show.Before;
        int shift = frame.WindowShiftY;

        // The status windows paint before the dialogue window, which covers them.
        if (frame.AllyWindow && frame.AllyWindowCombatant is int ally
            && source.Combatants.FirstOrDefault(x => x.Index == ally) is { } aw)
        {
            // HP and MP come from the frame, not the combatant, so the figures can move during the
            // animation.
            var box = SceneMiniStatus(aw, frame.AllyHp, frame.AllyMp, level, levelHash,
                out int width);
            var (tx, ty) = BattlesceneWindows.AllyPlacement(frame.AllyWindowLeft, width);
            // Placements are in 8-pixel tiles. The vertical shift is in pixels and moves both
            // windows together.
            c.DrawTexture(box, new Vector2(tx * 8, ty * 8 + shift));
        }
        if (frame.EnemyWindow && frame.EnemyWindowCombatant is int enemy
            && source.Combatants.FirstOrDefault(x => x.Index == enemy) is { } ew)
        {
            var box = SceneMiniStatus(ew, frame.EnemyHp, frame.EnemyMp, level, levelHash,
                out int width);
            var (tx, ty) = BattlesceneWindows.EnemyPlacement(frame.EnemyWindowLeft, width);
            c.DrawTexture(box, new Vector2(tx * 8, ty * 8 + shift));
        }

        if (frame.DialogueOpen && frame.Page is { } page)
            c.DrawTexture(DialogueTexture(page, art, level, levelHash), new Vector2(16, 168 + shift));

        // Drawn at tile (29,25) without the shift, so it stays put when the windows move.
        if (frame.WaitArrow)
            c.DrawTexture(WaitArrowTile(level, levelHash), new Vector2(232, 200));
    }

    // The wait arrow: one tile at (29,25) of the field.
    private ImageTexture WaitArrowTile(SF2.Core.Data.Graphics.Palette palette, int level)
        => Window($"scene-arrow|{level}", () =>
        {
            var arrow = new TileWindow(1, 1);
            arrow.Put(0, 0, 100);
            return MemberRender.Window(arrow, Ui, palette, null);
        });

    private SceneArt BuildSceneArt(BattlesceneShow show)
    {
        var art = new SceneArt();
        var graphics = show.Frame.Graphics ?? show.Graphics;
        BattlesceneRenderer.RenderInto(art.Rgb, graphics, show.Frame);
        art.Image.SetData(ViewWidth, 224, false, Godot.Image.Format.Rgb8, art.Rgb);
        art.Picture = ImageTexture.CreateFromImage(art.Image);
        return art;
    }

    // The mini status windows: name, class and level, HP and MP. Cached on
    // every input that repaints it.
    private ImageTexture SceneMiniStatus(Combatant who, int hp, int mp,
        SF2.Core.Data.Graphics.Palette palette, int level, out int width)
    {
        string name = NameOf(who);
        string? cls = who.Side == SF2.Core.Battle.Side.Ally && who.Class is { } code && code < _content.ClassNames.Count
            ? _content.ClassNames[code] : null;
        width = BattleWindows.MiniStatusWidth(name, cls, who.Level, who.HpMax, who.MpMax);
        // The serial and the shown HP and MP are part of the key. A new show never reuses a
        // window, and each value a moving bar passes through is rendered once.
        string key = $"scene-mini|{_sceneSerial}|{level}|{name}|{cls}|{who.Level}|{hp}|{who.HpMax}|{mp}|{who.MpMax}";
        return Window(key, () => BattleWindows.MiniStatus(
            Ui, name, cls, who.Level, hp, who.HpMax, mp, who.MpMax)
            .Render(Ui, palette, null));
    }

    // The battle dialogue window with the turn's page. Cached by the identity
    // of the page and the palette it was drawn with.
    private ImageTexture DialogueTexture(DialoguePage page, SceneArt art,
        SF2.Core.Data.Graphics.Palette palette, int level)
    {
        // The match is by reference, not content. A new page object repaints even with the same
        // text, and a palette change repaints the same page.
        if (art.Dialogue is not null && ReferenceEquals(art.Page, page)
            && art.PageLevel == level)
            return art.Dialogue;

        var text = _content.Text;
        var box = new TileWindow(29, 6);
        box.Frame();
        var image = ((Texture2D)box.Render(Ui, palette, null)).GetImage();
        // The page arrives as 216x32 palette indices, which is 27 tiles by 4 rows of 8 pixels.
        // They go inside the one-tile frame border, at (8,8).
        byte[] left = DialogueLayout.Rasterize(page, text.Font); // 4 rows of 27x8
        for (int y = 0; y < 32; y++)
        for (int x = 0; x < 216; x++)
        {
            var (r, g, b) = palette[left[y * 216 + x]].ToRgb8();
            image.SetPixel(8 + x, 8 + y, Color.Color8(r, g, b));
        }
        art.Dialogue = ImageTexture.CreateFromImage(image);
        art.Page = page;
        art.PageLevel = level;
        return art.Dialogue;
    }

    public int SpellWindowsOpened { get; private set; }
    public int LevelChoicesOpened { get; private set; }
    public int ItemMenusOpened { get; private set; }
    public int ItemWindowsOpened { get; private set; }
    public int EquipsMade { get; private set; }
    public int LowerLevelCasts { get; private set; }
    public int GivesMade { get; private set; }
    public int DropsMade { get; private set; }

    private void Note(string text)
    {
        _note = text;
        // A note lasts 150 ticks from now.
        _noteUntil = _tick + 150;
    }

    // Entering a mode resets the highlight to its first row and the blink to
    // normal; the screen's own mode switch does the same.
    private void SyncSelectionMode()
    {
        // Outside an idle menu the mode reads as default, so coming back to a mode counts as a new
        // entry.
        MenuMode mode = _view.Stage == ViewStage.Menu && !_view.Busy ? _view.MenuMode : default;
        // The counters and resets below run once per entry into a mode, not on every frame.
        if (mode == _lastMode) return;

        (_sub, _selChoice, _selD6) = mode switch
        {
            MenuMode.Spell => (Sub.SpellList, 0, 30),
            MenuMode.Item => (_resumeSub ?? Sub.ItemActions, 0, 30),
            MenuMode.Trade => (Sub.TradeList, 0, 30),
            _ => (Sub.None, 0, 30),
        };
        // The resume target is used once. Later entries open on the item actions.
        if (mode == MenuMode.Item)
            _resumeSub = null;
        if (mode == MenuMode.Action)
            _giveTargeting = false;
        if (mode == MenuMode.Item && _sub == Sub.ItemList)
            ItemWindowsOpened++;
        if (mode == MenuMode.Trade)
            ItemWindowsOpened++;
        if (mode == MenuMode.Action)
            _menuSelection = Math.Min(_view.MenuStart, Math.Max(0, _view.Menu.Count - 1));
        if (mode == MenuMode.Spell)
            SpellWindowsOpened++;
        if (mode == MenuMode.Item && _sub == Sub.ItemActions)
            ItemMenusOpened++;
        _lastMode = mode;
    }

    private void UpdateSelection()
    {
        SyncSelectionMode();

        // A new battle line goes to the note box while the battle plays out;
        // once a menu or targeting is up, the note gives way.
        int logCount = _view.Log.Count;
        var stage = _view.Stage;
        // Notes come only while the battle plays out or its result shows.
        bool fresh = logCount > _noteLogCount && stage is ViewStage.Scene or ViewStage.Result;
        if (fresh && !_view.Busy)
        {
            Note(_view.Log[^1]);
            HostSound(68);
        }
        bool reachable = stage is ViewStage.Menu or ViewStage.Target;
        if (reachable && !_wasReachable)
            _noteUntil = 0;
        _wasReachable = reachable;

        // The count moves on even while busy or in a menu, so lines logged then are never noted
        // later. Only the newest line of a batch becomes the note.
        _noteLogCount = logCount;
        if (_sub != Sub.None)
            _selD6 = _selD6 <= 1 ? 30 : _selD6 - 1;
    }

    // A confirm that ended the hand counts a lower-level cast or a give.
    private void TargetConfirmed(int actorBefore)
    {
        // Not busy with the same actor means the hand goes on, so an armed cast or give stays
        // pending for the next confirm.
        if (!_view.Busy && _view.Actor == actorBefore) return;
        if (_lowerLevelAccepted > 0) LowerLevelCasts++;
        if (_giveTargeting) GivesMade++;
        _lowerLevelAccepted = 0;
        _giveTargeting = false;
    }

    private int SpellCount() => Math.Min(4, _view.SpellOptions.Count);

    /// <summary>Whether row <paramref name="row"/> of the open item, trade or equip list holds an entry.</summary>
    private bool Present(int row) => row is >= 0 and < 4 && ItemPlaces()[row] is not null;

    private static bool SelectionMode(MenuMode mode) => mode is
        MenuMode.Spell or MenuMode.Item or MenuMode.Trade;

    // The item rows of the open list. On the equip list the nothing option
    // takes the last row.
    private ItemPlace?[] ItemPlaces()
    {
        var places = new ItemPlace?[4];
        if (_sub == Sub.EquipList)
        {
            int slot = 0;
            foreach (var option in _view.EquipOptions(_equipKind))
                if (option.Slot is null)
                    places[NothingRow] = new ItemPlace(NothingIcon, "", false, true);
                else if (slot < 4)
                    places[slot++] = new ItemPlace(
                        IconGraphics.ItemIconNumber(option.Item.Value),
                        _view.ItemNameAsStored(option.Item.Value), option.Equipped, false);
            return places;
        }

        var options = _sub == Sub.TradeList ? _view.TradeOptions : _view.ItemOptions;
        for (int i = 0; i < 4 && i < options.Count; i++)
            places[i] = new ItemPlace(IconGraphics.ItemIconNumber(options[i].Item),
                _view.ItemNameAsStored(options[i].Item), options[i].Equipped, false);
        return places;
    }

    // One command on the open selection window — the spell list, the spell
    // level, the item actions, an item list or a drop's confirm.
    private void PressSelection(Command command)
    {
        switch (_sub)
        {
            case Sub.ItemActions:
                if (!Choose(command, i => i < 4))
                {
                    if (command == Command.Cancel) _view.Cancel();
                    else if (command == Command.Confirm) ChooseItemAction();
                }
                break;
            case Sub.ItemList:
                if (!Choose(command, Present))
                {
                    // B on the list goes back to the actions, lit on the first row.
                    if (command == Command.Cancel) { _sub = Sub.ItemActions; _selChoice = 0; _selD6 = 30; }
                    else if (command == Command.Confirm) ChooseListedItem();
                }
                break;
            case Sub.DropConfirm:
                if (command == Command.Confirm) ConfirmDrop();
                else if (command == Command.Cancel) { _sub = Sub.ItemList; _noteUntil = 0; }
                break;
            case Sub.TradeList:
                if (!Choose(command, Present))
                {
                    if (command == Command.Cancel) _view.Cancel();
                    else if (command == Command.Confirm && Present(_selChoice))
                    {
                        // The actor before the choice tells TargetConfirmed whether the hand
                        // ended.
                        int before = _view.Actor;
                        _view.ChooseMenuItem(_selChoice);
                        TargetConfirmed(before);
                        AfterChoice(Sub.TradeList);
                    }
                }
                break;
            case Sub.EquipList:
                if (!Choose(command, Present))
                {
                    if (command == Command.Cancel) LeaveEquipStage();
                    else if (command == Command.Confirm && Present(_selChoice))
                        ChooseEquipment();
                }
                break;
            case Sub.SpellList:
                if (!Choose(command, i => i < SpellCount()))
                {
                    if (command == Command.Cancel) _view.Cancel();
                    else if (command == Command.Confirm && _selChoice < _view.SpellOptions.Count)
                    {
                        // The level select opens on the spell's top level. Levels are zero-based
                        // here.
                        _levelShown = _view.SpellOptions[_selChoice].Level - 1;
                        _levelStart = _tick;
                        _sub = Sub.SpellLevel;
                        LevelChoicesOpened++;
                    }
                }
                break;
            case Sub.SpellLevel:
            {
                int top = _view.SpellOptions[_selChoice].Level - 1;
                switch (command)
                {
                    case Command.Left:
                        // Left and Right wrap between level 0 and the top. Each change restarts
                        // the box blink from its lit half.
                        _levelShown = _levelShown == 0 ? top : _levelShown - 1;
                        _levelStart = _tick;
                        break;
                    case Command.Right:
                        _levelShown = _levelShown == top ? 0 : _levelShown + 1;
                        _levelStart = _tick;
                        break;
                    case Command.Cancel:
                        // B returns to the spell list with the same spell still chosen.
                        _sub = Sub.SpellList;
                        break;
                    case Command.Confirm:
                        HostSound(67);
                        _view.ChooseSpellAtLevel(_selChoice, _levelShown + 1);
                        if (_view.Stage == ViewStage.Target && _levelShown != top)
                            _lowerLevelAccepted = _levelShown + 1;
                        AfterChoice(Sub.SpellList);
                        break;
                }

                break;
            }
        }
    }

    // Up, Left, Right and Down pick rows 0-3; a row that is not present keeps
    // the prior one. False when the key is not a cursor key.
    private bool Choose(Command command, System.Func<int, bool> present)
    {
        int step = command switch
        {
            Command.Up => 0,
            Command.Left => 1,
            Command.Right => 2,
            Command.Down => 3,
            _ => -1,
        };
        if (step < 0) return false;
        // Up (row 0) is always taken. An absent row plays no sound and keeps the old choice, yet
        // the key still counts as handled.
        if (step == 0 || present(step))
        {
            _selChoice = step;
            _selD6 = 29;
            HostSound(66);
        }

        return true;
    }

    // Use and Drop open the item list, Give opens it once a give can start,
    // Equip goes to the hand stage, or to the feet stage without hand gear.
    private void ChooseItemAction()
    {
        switch (_selChoice)
        {
            case 0: OpenItemList(ItemPurpose.Use); break;
            case 1:
                // The item list opens for a give only when the view lets one start.
                if (_view.OpenGive())
                    OpenItemList(ItemPurpose.Give);
                break;
            case 2:
                bool hand = _view.EquipOptions(EquipKind.Weapon).Count > 0;
                bool feet = _view.EquipOptions(EquipKind.Ring).Count > 0;
                // Returns before any stage opens, so the actions window stays up with the note.
                if (!hand && !feet) { Note("You have nothing to equip."); return; }
                StartEquipStage(hand ? EquipKind.Weapon : EquipKind.Ring);
                break;
            default: OpenItemList(ItemPurpose.Drop); break;
        }
    }

    private void OpenItemList(ItemPurpose purpose)
    {
        _purpose = purpose;
        _sub = Sub.ItemList;
        _selChoice = 0;
        _selD6 = 30;
        ItemWindowsOpened++;
    }

    private void ChooseListedItem()
    {
        if (!Present(_selChoice)) return;
        var option = _view.ItemOptions[_selChoice];
        switch (_purpose)
        {
            case ItemPurpose.Use:
                _view.ChooseMenuItem(_selChoice);
                AfterChoice(Sub.ItemList);
                break;
            case ItemPurpose.Give:
                _view.BeginGive(option.Slot);
                if (_view.Stage == ViewStage.Target)
                    _giveTargeting = true;
                AfterChoice(Sub.ItemList);
                break;
            default:
                // A cursed item is reported before the discard check, so it never reaches the
                // prompt.
                if (option.CursedEquipment) { Note("The equipment is cursed."); return; }
                if (!option.CanDiscard) { Note("It cannot be discarded."); return; }
                _dropSlot = option.Slot;
                _sub = Sub.DropConfirm;
                _note = $"The {NameOfItem(option.Item)} will be discarded. Are you sure? C: yes, B: no.";
                // The prompt stays until a confirm or B clears it.
                _noteUntil = long.MaxValue;
                break;
        }
    }

    /// <summary>
    /// Stored names may hold '\r' breaks. The one-line note shows them as spaces.
    /// </summary>
    private string NameOfItem(int item) => _view.ItemNameAsStored(item).Replace('\r', ' ');

    private void ConfirmDrop()
    {
        _noteUntil = 0;
        _view.Drop(_dropSlot);
        DropsMade++;
        _dropSlot = -1;
        // The list returns only if the view still shows an item list after the drop.
        if (_view.Stage == ViewStage.Menu && _view.MenuMode == MenuMode.Item)
            _sub = Sub.ItemList;
    }

    // Each equip stage opens on the worn item, else on the nothing row, else
    // on the first row.
    private void StartEquipStage(EquipKind kind)
    {
        _equipKind = kind;
        _sub = Sub.EquipList;
        var options = _view.EquipOptions(kind);
        int worn = options.ToList().FindIndex(o => o.Equipped);
        bool hasNothing = options.Any(o => o.Slot is null);
        // A worn item at index 2 opens on row 2. With nothing worn but a nothing option, it opens
        // on row 3.
        _selChoice = worn >= 0 ? worn : hasNothing ? NothingRow : 0;
        _selD6 = 30;
    }

    private void ChooseEquipment()
    {
        var options = _view.EquipOptions(_equipKind);
        int itemCount = options.Count(o => o.Slot is not null);
        // Rows below the item count index the options directly. Any other row, such as NothingRow,
        // stands for the nothing option.
        var option = _selChoice < itemCount
            ? options[_selChoice] : options.First(o => o.Slot is null); // the nothing row
        _view.Equip(_equipKind, option.Slot);
        EquipsMade++;
        // After the hand stage, the feet stage follows when there is feet gear. Otherwise the
        // equip menu closes.
        if (_equipKind == EquipKind.Weapon && _view.EquipOptions(EquipKind.Ring).Count > 0)
            StartEquipStage(EquipKind.Ring);
        else
            LeaveEquip();
    }

    // B steps back from the feet stage to the hand stage, and then out.
    private void LeaveEquipStage()
    {
        // Steps back only when the hand stage has options. Otherwise B leaves outright.
        if (_equipKind == EquipKind.Ring && _view.EquipOptions(EquipKind.Weapon).Count > 0)
            StartEquipStage(EquipKind.Weapon);
        else
            LeaveEquip();
    }

    private void LeaveEquip() => _view.Cancel();

    // When the choice leaves a selection menu up, its window comes back at
    // the first row.
    private void AfterChoice(Sub back)
    {
        // When the choice moved on to targeting or the scene, _sub stays as it is, and the next
        // mode sync resets it.
        if (_view.Stage == ViewStage.Menu && SelectionMode(_view.MenuMode))
        {
            _sub = back;
            _selChoice = 0;
            _selD6 = 30;
        }
    }

    // The open selection window: the item actions, the spell window or the
    // item window, and the level select's boxes while they blink. Returns the
    // window's depth, or -1 when there is nothing to show.
    private int DrawSelection(CanvasItem c)
    {
        var sel = _content.Selection;
        bool highlighted = _selD6 >= BlinkThreshold;
        if (_sub == Sub.ItemActions)
        {
            int frame = highlighted ? 1 : 0;
            var names = sel.ItemActionNames;
            // Each action has two tiles, unlit then lit. Row 2 lit uses tile 5.
            var actions = Window($"itemaction|{_selChoice}|{frame}", () =>
                BattleWindows.Diamond(Ui, names[_selChoice])
                    .Render(Ui, UiPalette, sel.ItemActionTiles[_selChoice * 2 + frame]));
            ShowMenuWindow("menu-itemaction", actions, 1);
            return 1;
        }

        bool spells = _view.MenuMode == MenuMode.Spell;
        var places = spells ? null : ItemPlaces();
        // With nothing to show, no window slides in.
        if (spells ? _view.SpellOptions.Count == 0 : places!.All(p => p is null))
            return -1;

        var numbers = new int[4];
        for (int i = 0; i < 4; i++)
            numbers[i] = spells ? SpellIcon(i) : places![i]?.Icon ?? 127;

        string kind = spells ? "spell" : "item";
        string key;
        Func<ImageTexture> build;
        if (spells)
        {
            // The choice is clamped to the last spell, so a row left from another list still
            // draws.
            var spell = _view.SpellOptions[Math.Min(_selChoice, _view.SpellOptions.Count - 1)];
            int top = spell.Level - 1;
            // Outside the level select the top level shows. Inside it, the shown level is clamped
            // to the top.
            int shown = _sub == Sub.SpellLevel ? Math.Min(_levelShown, top) : top;
            // With top 3 and shown 1, the view is asked for the cost of level 2. The top level
            // uses the option's own cost.
            int cost = shown == top ? spell.MpCost : _view.SpellMpCost(spell.Slot, shown + 1);
            string name = _view.SpellNameAsStored(spell.Spell);
            // The key holds everything the picture depends on, so a repaint reuses the cached
            // window.
            key = $"{kind}|{_selChoice}|{highlighted}|{string.Join(",", numbers)}|{name}|{top}|{shown}|{cost}";
            build = () => Compose(SelectionWindows.Magic(sel, name, top, shown, cost), numbers, highlighted);
        }
        else
        {
            var place = (places![_selChoice] ?? places.First(p => p is not null)).Value;
            key = $"{kind}|{_selChoice}|{highlighted}|{string.Join(",", numbers)}|{place.Name}|{place.Equipped}|{place.IsNothing}";
            build = () => Compose(place.IsNothing
                ? SelectionWindows.Nothing(sel)
                : SelectionWindows.Item(sel, place.Name, place.Equipped), numbers, highlighted);
        }

        int depth = spells ? 1 : 2;
        string id = spells ? "menu-spell" : "menu-item";
        ShowMenuWindow(id, Window(key, build), depth);
        // The level boxes blink 10 ticks lit and 10 dark, counted from the last level change. They
        // show only once the spell window has slid up.
        if (_sub == Sub.SpellLevel && (_tick - _levelStart) % 20 < 10 && _slides.IsUp(id))
        {
            _levelBoxTexture ??= TileWindow.Sprite(sel.TextHighlightTiles, 0, 4, 2, UiPalette);
            // The right box is the left one mirrored, built once and kept.
            if (_levelBoxMirrored is null)
            {
                var image = _levelBoxTexture.GetImage();
                image.FlipX();
                _levelBoxMirrored = ImageTexture.CreateFromImage(image);
            }
            c.DrawTexture(_levelBoxTexture, new Vector2(164, 188));
            c.DrawTexture(_levelBoxMirrored, new Vector2(188, 188));
        }
        return depth;
    }

    // The selection windows slide in as the diamond and out again once a
    // deeper menu, targeting or the battlescene takes over.
    private void ShowMenuWindow(string id, Texture2D texture, int depth)
    {
        var (closed, open) = FieldWindowPlaces.Diamond(_menuDepth > depth);
        // The exit check is a callback, read as the slide runs, so it sees the state at that time.
        _slides.Show(id, texture, 40 + depth, open, closed,
            () => FieldWindowPlaces.DiamondExit(
                _menuDepth > depth || _view.Stage == ViewStage.Target
                || _view.Busy || _view.Scene is not null),
            4, 3);
    }

    private ImageTexture Compose(TileWindow window, int[] numbers, bool highlighted)
    {
        var icons = SelectionWindows.IconTiles(_content.Selection, _content.Icons, numbers, _selChoice, highlighted);
        return window.Render(Ui, UiPalette, icons);
    }

    // The member screens take item, spell and jewel icons from the same
    // sheets, with the four corner pixels set to the fill colour.
    private void InstallIconSource()
    {
        var icons = _content.Icons;
        MemberScreen.IconSource = slot =>
        {
            IndexedImage? image = slot.Kind switch
            {
                IconKind.Item => slot.Broken ? icons.BrokenItemIcon(slot.Index) : icons.ItemIcon(slot.Index),
                IconKind.Spell => IconGraphics.HasIcon(IconGraphics.SpellIconNumber(slot.Index)) ? icons.SpellIcon(slot.Index)! : null,
                IconKind.Jewel => icons.Icon(slot.Index == 0 ? 146 : 147),
                _ => null,
            };
            // A kind with no icon, or a spell whose icon number has none, gives no icon.
            if (image is null) return null;
            // This is a copy, so the sheet's own pixels are never changed.
            var pixels = image.Pixels.ToArray();
            foreach (var (x, y) in new[] { (0, 0), (BlinkThreshold, 0), (0, 23), (BlinkThreshold, 23) })
                pixels[y * 16 + x] = BlinkThreshold;

            return new IndexedImage(16, Cell, pixels.ToImmutableArray());
        };
    }
}
