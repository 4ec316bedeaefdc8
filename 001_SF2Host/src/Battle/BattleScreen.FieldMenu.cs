/*
 * Presents cutscenes and the field menu on the battle screen. SetUpField creates the FieldMenu and
 * member source that everything else reads, so it has to run before UpdateField or DrawField. Each
 * frame, UpdateField opens a pending menu once the steered unit stops, then ticks the menu, steps
 * the minimap palette fade and advances the suspend-prompt typing. DrawField hands off to one
 * drawer per FieldMenu mode. The drawers build textures through string-keyed caches (Window,
 * Sprite) and pass them to _slides.Show, so anything that changes a picture has to change its key.
 */
using System.Collections.Immutable;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Script;
using SF2.Core.Text;
using Color = Godot.Color;
using GodotArray = Godot.Collections.Array;

namespace SF2.Host.Battle;

public partial class BattleScreen : Node2D, IGameFrameTick
{
    // A move draws at the cell it will end in while the mover covers the
    // distance; the renderer brings it in line during its first step.
    private void MoveEntity(UnitSprite unit, EntityMovedAction move)
    {
        // Starting from DestinationCell rather than the drawn position lets consecutive moves
        // chain from wherever the last one ends. For example, from (5,5), MoveRight 2 then MoveUp
        // 1 ends at (7,4) facing 1.
        var (x, y) = unit.DestinationCell;
        int facing = unit.Facing;
        foreach (EntityAction step in move.Actions)
        {
            int n = step.Amount;
            switch (step.Kind)
            {
                case EntityActionKind.MoveRight: x += n; facing = 0; break;
                case EntityActionKind.MoveUp: y -= n; facing = 1; break;
                case EntityActionKind.MoveLeft: x -= n; facing = 2; break;
                case EntityActionKind.MoveDown: y += n; facing = 3; break;
                // Diagonal steps change both axes but keep whatever facing an earlier step set.
                case EntityActionKind.MoveUpRight: x += n; y -= n; break;
                case EntityActionKind.MoveUpLeft: x -= n; y -= n; break;
                case EntityActionKind.MoveDownLeft: x -= n; y += n; break;
                case EntityActionKind.MoveDownRight: x += n; y += n; break;
                case EntityActionKind.FaceRight: facing = 0; break;
                case EntityActionKind.FaceUp: facing = 1; break;
                case EntityActionKind.FaceLeft: facing = 2; break;
                case EntityActionKind.FaceDown: facing = 3; break;
            }
        }
        unit.Place(x, y);
        unit.Facing = facing;
        // The final cell is recorded per combatant, so later cutscene code can find where the unit
        // stands without replaying its steps.
        _cutPlaced[unit.Combatant] = (x, y);
    }

    // Follow a traveller rather than the party.
    private bool UpdateCutsceneCamera()
    {
        // With no cutscene the method returns false and changes neither the camera speed nor its
        // target.
        CutscenePlayback cutscene = _view.Cutscene;
        if (cutscene == null)
        {
            return false;
        }
        (int X, int Y)? target = null;
        // A negative Follow, or a combatant with no sprite, leaves the target null, and the camera
        // gets a null target this frame.
        if (cutscene.Follow >= 0 && _units.TryGetValue(cutscene.Follow, out var unit))
        {
            target = (unit.EntityX, unit.EntityY);
        }
        // The speed override is reapplied on every frame the cutscene runs, just before the update
        // that uses it.
        _cam.SpeedOverride = cutscene.CameraSpeed;
        _cam.Update(target, false, false);
        return true;
    }

    private void DrawCutscene()
    {
        // Does nothing without a cutscene; otherwise it shows a portrait window and a dialogue
        // window, each only while its cutscene flag is up.
        CutscenePlayback cutscene = _view.Cutscene;
        if (cutscene == null)
        {
            return;
        }
        if (cutscene.PortraitUp && cutscene.Portrait >= 0)
        {
            // Eyes count as closed while _cutBlink is 1, 2 or 3; zero and anything above 3 draw
            // them open.
            int frame = _cutBlink; bool closed = frame > 0 && frame <= 3;
            int index = cutscene.Portrait; bool onRight = cutscene.PortraitOnRight;
            bool mirrored = cutscene.PortraitMirrored;
            bool mouth = cutscene.MouthOpen;
            // Every input that changes the image is in the key, so each blink, mouth and mirror
            // combination is rendered once and then reused.
            ImageTexture texture = Window(
                $"cut-portrait|{index}|{closed}|{mouth}|{mirrored}",
                () =>
                {
                    ImageTexture shown = MemberRender.Window(MemberScreen.PortraitWindow(_members),
                        Ui, UiPalette, null, _content.Portrait(index), closed, mouthOpen: mouth);
                    return mirrored ? MemberRender.Mirrored(shown) : shown;
                });
            // Item2 goes where the other Show calls pass the home place, and Item1 where they pass
            // the starting place.
            var place = onRight ? CutscenePortraitRight : CutscenePortraitLeft;
            _slides.Show("cut-portrait", texture, 51, place.Item2, place.Item1, null, 4, 1, null, true, false, false, null);
        }
        if (cutscene.DialogueUp && cutscene.Page is { } page)
        {
            _slides.Show("cut-dialogue", CutsceneDialogue(page),
                45, FieldWindowPlaces.Dialogue.Home, FieldWindowPlaces.Dialogue.Home,
                null, 1, 0, null, false, false, false, null);
        }
    }

    private ImageTexture CutsceneDialogue(DialoguePage page)
    {
        // The cache is matched by page reference only, so a new page object is re-rendered even if
        // its text is identical.
        if (_cutDialogueTexture != null && ReferenceEquals(_cutDialoguePage, page))
        {
            return _cutDialogueTexture;
        }
        // The framed 29 by 8 tile window is rendered first, and the text is painted over its
        // inside.
        var window = new TileWindow(29, 8);
        window.Frame();
        Image image = ((Texture2D)window.Render(Ui, UiPalette, null)).GetImage();
        byte[] raster = DialogueLayout.Rasterize(page, _content.Text.Font, 3);
        var clear = UiPalette[BlinkThreshold].ToRgb8();
        // This clears columns 8 through 223 and rows 8 through 55, the same 216 by 48 rectangle
        // the raster loop below covers.
        for (int row = 8; row < 8 + 24 * 2; row++)
        {
            for (int column = 8; column < 8 + 27 * 8; column++)
            {
                image.SetPixel(column, row, Color.Color8(clear.Item1, clear.Item2, clear.Item3));
            }
        }
        // The raster is read row-major at 216 bytes per row, so it must hold at least 48 × 216 =
        // 10368 palette indices.
        for (int pixelY = 0; pixelY < 48; pixelY++)
        {
            for (int column = 0; column < 216; column++)
            {
                var (r, g, b) = UiPalette[raster[pixelY * 216 + column]].ToRgb8();
                image.SetPixel(8 + column, 8 + pixelY, Color.Color8(r, g, b));
            }
        }
        // The page is stored before the texture so the next call with the same page returns the
        // cached texture.
        _cutDialoguePage = page;
        return _cutDialogueTexture = ImageTexture.CreateFromImage(image);
    }

    /// <summary>The board's field menu, once content is in hand.</summary>
    public FieldMenu Field => _field;

    /// <summary>Tells the host one of its options was saved — speed or messages — since saves come from elsewhere.</summary>
    public System.Action<int> MessageSpeedWritten { get; set; }

    /// <summary>As <see cref="MessageSpeedWritten"/>, for the battle messages switch.</summary>
    public System.Action<bool> BattleMessagesWritten { get; set; }

    private IBattleView SetUpField(IBattleView view)
    {
        // Host callbacks are wrapped in lambdas that read the host's properties at call time, so a
        // handler assigned after setup still receives the calls.
        _field = new FieldMenu(view);
        _field.HostSound = HostSound;
        _field.MessageSpeedWritten = speed => MessageSpeedWritten?.Invoke(speed);
        _field.BattleMessagesWritten = noMessages => BattleMessagesWritten?.Invoke(noMessages);
        // The member source reads game state through a lambda, so it always sees the view's
        // current state.
        _members = new MemberScreenSource(_content, () => _view.State);
        return _field;
    }

    private void UpdateField()
    {
        // Steering the field cursor opens its menu on arrival; the cursor is
        // idle once the move arrives, so opening on the still-moving frame
        // would leave the window mid-slide.
        if (_pendingField && _view.Stage == ViewStage.Steer)
        {
            // Nothing happens until the unit has stopped; the pending flag stays set across the
            // frames while it moves.
            var moving = ActorUnit();
            if (moving != null && !moving.IsMoving)
            {
                _pendingField = false;
                (int x, int y) = moving.DestinationCell;
                // The cursor jumps to the unit's destination cell, and the free cursor is placed
                // there before the menu opens.
                _cursorX = x; _cursorY = y;
                _free.Place(_cursorX, _cursorY);
                // Facing 3 is the value MoveDown sets in MoveEntity.
                moving.Facing = 3;
                _field.Open();
            }
        }
        // The menu ticks and the fade and suspend updates run every frame, whether or not a menu
        // opened on this one.
        _field.TickFrame();
        UpdateMinimapFade();
        UpdateSuspendText();
    }

    // Whatever paints any part of this member's windows. Anything the screen
    // reads has to move this string, and a cached window nothing invalidates
    // is waiting to be wrong.
    private static string Signature(Combatant c) =>
        $"{c.Index}|{c.Class}|{c.Level}|{c.Exp}|{c.Hp}/{c.HpMax}|{c.Mp}/{c.MpMax}|" +
        $"{c.Attack.Current}|{c.Defense.Current}|{c.Agility.Current}|{c.Move.Current}|" +
        $"{c.Kills}|{c.Defeats}|{c.Status}|" +
        $"{string.Join(",", c.Items.Select(i => $"{i.Item}{(i.Equipped ? "e" : "")}{(i.Broken ? "b" : "")}"))}|" +
        $"{string.Join(",", c.Spells.Select(s => $"{s.Spell}.{s.Level}"))}";

    /// <summary>
    /// UI windows use the sprite palette, so the minimap fade, which rebuilds the palette texture
    /// from the map palette, does not change their colours.
    /// </summary>
    private Palette UiPalette => SpritePalette;

    private void DrawField(CanvasItem c)
    {
        // Modes not listed here draw nothing.
        switch (_field.Mode)
        {
            case FieldMode.Menu: DrawFieldMenu(c); break;
            case FieldMode.Minimap: DrawMinimap(c); break;
            case FieldMode.Settings: DrawSettings(c); break;
            case FieldMode.SuspendText:
            case FieldMode.SuspendPrompt: DrawSuspend(c); break;
            case FieldMode.List: DrawMembersList(c); break;
            case FieldMode.Screen: DrawMemberScreen(c); break;
        }
    }

    private void DrawFieldMenu(CanvasItem c)
    {
        // The selection is clamped to 0–3 because it indexes the four names and pairs of diamond
        // tiles. _tick % 30 <= 15 gives frame 1 for 16 of every 30 ticks. Selection 2 on frame 1
        // uses tile entry 5.
        int selected = Math.Clamp(_field.MenuSelection, 0, 3);
        int frame = _tick % 30 <= 15 ? 1 : 0;
        BattlefieldMenuGraphics graphics = _content.BattlefieldMenu;
        var texture = Window(
            $"fdiamond|{selected}|{frame}",
            () => BattleWindows.Diamond(Ui, graphics.Names[selected])
                .Render(Ui, UiPalette, graphics.DiamondMenuTiles[selected * 2 + frame]));
        // The exit lambda runs later, when the window leaves, and picks the exit by whether the
        // menu has moved on to a mode other than Menu or Minimap.
        var places = FieldWindowPlaces.Diamond(fromRight: false);
        _slides.Show("field-menu", texture, 40, places.Home, places.FromSide,
            () => FieldWindowPlaces.DiamondExit(!(_field.Mode is FieldMode.Menu or FieldMode.Minimap)),
            4, 3, null, true, false, false, null);
    }

    private ImageTexture PortraitWindow(Combatant who, bool eyesClosed)
    {
        int index = _members.PortraitIndex(who);
        PortraitGraphics portrait = _content.Portrait(index);
        return Window(
            $"portrait|{index}|{eyesClosed}",
            () => MemberRender.Window(
                MemberScreen.PortraitWindow(_members), Ui, UiPalette, null, portrait, eyesClosed));
    }

    private void DrawMembersList(CanvasItem c)
    {
        Combatant who = _field.SelectedMember;
        // The portrait window is shown only for members whose portrait index is non-negative; the
        // summary and list windows are always shown.
        if (_members.PortraitIndex(who) >= 0)
        {
            _slides.Show("list-portrait", PortraitWindow(who, false), 51,
                FieldWindowPlaces.MembersListPortrait.Home, FieldWindowPlaces.MembersListPortrait.From,
                null, 4, 2, "list", true, false, false, null);
        }
        // The summary the list's hand rests on, under the portrait.
        _slides.Show("list-summary", Window($"summary|{Signature(who)}", () =>
        {
            MemberWindow summary = MemberScreen.Summary(_members, who);
            return MemberRender.Window(summary.Window, Ui, UiPalette, summary.Icons);
        }), 52, FieldWindowPlaces.MembersListSummary.Home, FieldWindowPlaces.MembersListSummary.From,
            null, 4, 2, "list", true, false, false, null);
        int first = _field.ListFirst, page = _field.ListPage;
        IReadOnlyList<Combatant> members = _field.ListMembers;
        // The key includes the first visible row, the page and the signatures of at most five
        // members starting at first. With first = 5 it covers members 5 to 9, so changes
        // off-screen don't re-render the window.
        string key = $"list|{first}|{page}|" +
            string.Join("/", members.Skip(first).Take(5).Select(Signature));
        _slides.Show("list", Window(key, () => MemberRender.Window(
            MemberScreen.List(_members, members, first, page), Ui, UiPalette)),
            50, FieldWindowPlaces.MembersList.Home, FieldWindowPlaces.MembersList.From,
            null, 4, 2, "list", true, false, false, null);
        // The hand and arrows wait until the list window has finished arriving.
        if (!_slides.IsUp("list"))
        {
            return;
        }
        // Over a 20-tick cycle the hand shows on ticks 0–13 and the arrows on ticks 7–19, so both
        // are visible on ticks 7–13.
        if (_tick % 20 < 14)
        {
            var hand = Sprite("highlight", () => TileWindow.Sprite(
                _content.MemberLayouts.HighlightTiles, 0, 4, 2, UiPalette));
            var mirroredHand = Sprite("highlight-mirrored", () => MemberRender.Mirrored(
                TileWindow.Sprite(_content.MemberLayouts.HighlightTiles, 0, 4, 2, UiPalette)));
            // Rows are 16 pixels apart from 132, so selection 2 puts the hand at 164.
            int rowTop = 132 + 16 * _field.ListSelected;
            c.DrawTexture(hand, new Vector2(28, rowTop));
            c.DrawTexture(mirroredHand, new Vector2(60, rowTop));
        }
        if (_tick % 20 >= 7)
        {
            if (first > 0)
            {
                c.DrawTexture(Sprite("arrow-up", () => ArrowTile(true)), new Vector2(23, 132));
            }
            // The down arrow shows while members remain below the five visible rows. With 7
            // members it shows at first = 0 (5 < 7) but not at first = 2 (7 < 7 is false).
            if (first + 5 < members.Count)
            {
                c.DrawTexture(Sprite("arrow-down", () => ArrowTile(false)), new Vector2(23, 205));
            }
        }
    }

    // The list's scroll arrows are declared windows at fixed places; each is drawn
    // once and kept, then blinked on and off.
    private ImageTexture ArrowTile(bool flip) =>
        Window(flip ? "arrowtile-up" : "arrowtile-down", () =>
        {
            // A single tile in a one-by-one window, with the up version flipped by the last
            // argument. It is cached under a fixed key, so each direction is built once.
            var window = new TileWindow(1, 1);
            window.Put(0, 0, 100, false, flip);
            return MemberRender.Window(window, Ui, UiPalette);
        });

    private ImageTexture Sprite(string key, System.Func<ImageTexture> build)
    {
        // Keys pass through FieldKey before both lookup and store. The builder runs only on a
        // miss, and nothing removes entries here.
        key = FieldKey(key);
        if (!_fieldSprites.TryGetValue(key, out var cached))
        {
            _fieldSprites[key] = cached = build();
        }
        return cached;
    }

    private void DrawMemberScreen(CanvasItem c)
    {
        Combatant who = _field.ScreenOf;
        string key = Signature(who);
        bool portraitShown = _members.PortraitIndex(who) >= 0;
        // The status window and its icons hold no eyelid, so they share one key.
        _slides.Show("status", Window($"status|{key}|{_view.State.SetFlags.Contains(384)}{_view.State.SetFlags.Contains(385)}",
            () =>
            {
                MemberWindow window = MemberScreen.Status(_members, who);
                return MemberRender.Window(window.Window, Ui, UiPalette, window.Icons);
            }),
            50, FieldWindowPlaces.MemberStatus.Home, FieldWindowPlaces.MemberStatus.From,
            null, 4, 9, "screen", true, false, false, null);
        if (portraitShown)
        {
            _slides.Show("status-portrait", PortraitWindow(who, _field.EyesClosed),
                51, FieldWindowPlaces.MemberPortrait.Home, FieldWindowPlaces.MemberPortrait.From,
                null, 4, 9, "screen", true, false, false, null);
        }
        _slides.Show("status-kd", Window($"kd|{key}", () =>
                MemberRender.Window(MemberScreen.KillDefeat(_members, who), Ui, UiPalette)),
            52, FieldWindowPlaces.MemberKillsDefeats.Home, FieldWindowPlaces.MemberKillsDefeats.From,
            null, 4, 9, "screen", true, false, false, null);
        if (portraitShown)
        {
            _slides.Show("status-gold", Window($"gold|{_view.State.Gold}",
                () => MemberRender.Window(MemberScreen.Gold(_members), Ui, UiPalette)),
                53, FieldWindowPlaces.MemberGold.Home, FieldWindowPlaces.MemberGold.From,
                null, 4, 9, "screen", true, false, false, null);
        }
        // The walking sprite needs the kill/defeat window in place, a member that is active or has
        // HP left, and a sprite index no higher than 236.
        if (_slides.IsUp("status-kd") && (who.IsActive || who.Hp > 0) && SpriteIndexOf(who) <= 236)
        {
            int spriteIndex = SpriteIndexOf(who);
            MapSpriteFrames art = _content.GetMapSprite(spriteIndex).Down;
            // The frame switches every 15 ticks, and each sprite index and frame pair is cached
            // separately.
            int frame = _tick % 30 >= 15 ? 1 : 0;
            ImageTexture sprite = Sprite(
                $"kdsprite|{spriteIndex}|{frame}",
                () => MemberRender.Sprite(frame == 0 ? art.Frame1 : art.Frame2, UiPalette));
            c.DrawTexture(sprite, new Vector2(36, 99));
        }
    }

    /// <summary>
    /// Both fade sequences are computed on first use and kept for the life of the screen.
    /// </summary>
    private IReadOnlyList<int> FadeInSteps =>
        _fadeIn ??= new List<int>(_content.Fade.Frames(9, 3, 1)).AsReadOnly();
    private IReadOnlyList<int> FadeOutSteps =>
        _fadeOut ??= new List<int>(_content.Fade.Frames(10, 3, 1)).AsReadOnly();
    /// <summary>
    /// The minimap window waits for as many frames of ModeAge as there are fade-in steps.
    /// </summary>
    private int MinimapOpenFrames => FadeInSteps.Count;

    private void UpdateMinimapFade()
    {
        int step = 0;
        if (_field.Mode == FieldMode.Minimap)
        {
            _minimapClosing = -1;
            IReadOnlyList<int> fade = FadeInSteps;
            // While the minimap is open, ModeAge indexes the fade-in and is clamped to the last
            // entry, so the final step holds.
            step = fade.Count == 0 ? 0 : fade[Math.Min(_field.ModeAge, fade.Count - 1)];
        }
        else if (_minimapStep != 0)
        {
            // The closing counter is reset to -1 while the minimap is open, so the first frame
            // after leaving reads fade-out entry 0. Past the end of the list the step falls to 0,
            // and once it is 0 nothing more runs.
            _minimapClosing++;
            IReadOnlyList<int> fade = FadeOutSteps;
            step = _minimapClosing < fade.Count ? fade[_minimapClosing] : 0;
        }
        // An unchanged step skips the texture upload, so a steady fade costs nothing per frame.
        if (step == _minimapStep)
        {
            return;
        }
        _minimapStep = step;
        // Palettes are immutable, so each dimming converts once.
        if (!_dimmedPalettes.TryGetValue(step, out Image image))
        {
            // Only the map palette is faded; the sprite palette goes in unchanged.
            _dimmedPalettes[step] = image = ((Texture2D)Art.PaletteTexture(
                FadeTable.Fade(_content.BattleMap.Map.Palette, step),
                _content.SpritePalette)).GetImage();
        }
        ((ImageTexture)_paletteTexture).Update(image);
    }

    private void DrawMinimap(CanvasItem c)
    {
        // The minimap is rebuilt whenever the menu's MapsOpened count has changed, with the layout
        // resolved from the flags set at that moment.
        if (_minimap == null || _minimapSerial != _field.MapsOpened)
        {
            BattleMapGraphics graphics = _content.BattleMap;
            MapLayout layout = graphics.ResolveLayout(
                f => _view.State.SetFlags.Contains(f));
            _minimap = Minimap.Build(graphics.Map, layout, graphics.Area.Width, graphics.Area.Height,
                Ui.BaseTiles, _painter.Animation);
            _minimapSerial = _field.MapsOpened;
        }
        Minimap map = _minimap;
        // If the fade-in has N steps, the window is first offered at ModeAge N.
        int opened = _field.ModeAge - MinimapOpenFrames;
        if (opened < 0)
        {
            return;
        }
        var minimapPlaces = FieldWindowPlaces.Minimap(map.WindowWidth, map.WindowHeight);
        _slides.Show("minimap", Window($"minimap|{_minimapSerial}",
                () => MinimapWindow(map)),
            50, minimapPlaces.Item2, minimapPlaces.Item1, () => minimapPlaces.Item3,
            6, 1, null, true, false, false, null);
        if (!_slides.IsUp("minimap"))
        {
            return; // the fade runs under the window until it has arrived
        }
        // Unit dots blink off for 6 of every 20 frames after opening.
        if (opened % 20 >= 14)
        {
            return;
        }
        foreach (Combatant unit in _view.State.Combatants)
        {
            if (!unit.IsActive)
            {
                continue;
            }
            int spriteIndex = SpriteIndexOf(unit);
            // && binds tighter than ||, so the test is an index from 64 to NpcSpritesStart, or any
            // index from 240 up.
            bool enemy = spriteIndex >= 64 && spriteIndex <= NpcSpritesStart || spriteIndex >= 240;
            int tile = enemy ? RedDotTile : GreenDotTile;
            (int pixelX, int pixelY) = map.MarkerPixel(unit.X * 384, unit.Y * 384);
            c.DrawTexture(Sprite($"dot|{tile}", () => TileWindow.Sprite(
                    Ui.BaseTiles, tile, 1, 1, UiPalette)),
                new Vector2(pixelX, pixelY));
        }
        DrawNeutralMarkers(c, map);
    }

    private ImageTexture MinimapWindow(Minimap map)
    {
        int cols = map.WindowWidth, rows = map.WindowHeight;
        var window = new TileWindow(cols, rows);
        // Corners, top and bottom edges and sides reuse three tiles, with flip flags mirroring
        // them into place.
        window.Put(0, 0, 249);
        window.Put(cols - 1, 0, 249, true);
        window.Put(0, rows - 1, 249, false, true);
        window.Put(cols - 1, rows - 1, 249, true, true);
        for (int column = 1; column < cols - 1; column++)
        {
            window.Put(column, 0, 250);
            window.Put(column, rows - 1, 250, false, true);
        }
        for (int row = 1; row < rows - 1; row++)
        {
            window.Put(0, row, 251);
            window.Put(cols - 1, row, 251, true);
        }
        Image image = ((Texture2D)MemberRender.Window(window, Ui, UiPalette)).GetImage();
        Palette palette = _content.BattleMap.Map.Palette;
        Color[] colors = new Color[16];
        // The colours come straight from the map palette, not from a faded copy, so the picture
        // inside the window stays at full brightness.
        for (int index = 0; index < colors.Length; index++) // the map opens the palette fully lit
        {
            (byte r, byte g, byte b) = palette[index].ToRgb8();
            colors[index] = Color.Color8(r, g, b);
        }
        ReadOnlySpan<byte> pixels = map.Pixels;
        for (int row = 0; row < map.Height; row++)
        {
            for (int column = 0; column < map.Width; column++)
            {
                // Each minimap pixel indexes the 16-colour table and is placed 8 pixels in from
                // the window's corner.
                image.SetPixel(8 + column, 8 + row, colors[pixels[row * map.Width + column]]);
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    private void DrawSettings(CanvasItem c)
    {
        BattlefieldSettingsGraphics battlefieldSettings = _content.Settings;
        var texture = Window("settings",
            () =>
            {
                var window = new TileWindow(19, 9);
                // Tile indices run row-major, 19 to a row, so entry 20 lands at column 1, row 1.
                for (int i = 0; i < battlefieldSettings.Window.Length; i++)
                {
                    window.Put(i % 19, i / 19, battlefieldSettings.Window[i]);
                }
                return MemberRender.Window(window, Ui, UiPalette);
            });
        _slides.Show("settings", texture, 50, FieldWindowPlaces.Settings.Item2, FieldWindowPlaces.Settings.Item1,
            () => FieldWindowPlaces.SettingsExit, 4, 1, null, true, false, false, null);
        if (!_slides.IsUp("settings"))
        {
            return;
        }
        bool lit = _field.ModeAge % 20 >= 14;
        for (int box = 0; box < SettingsBoxes.Length; box++)
        {
            bool isSpeed = box == 0;
            // On lit frames, row 0 hides the speed box and any other row hides every other box,
            // which makes the selected row blink.
            if (lit && isSpeed == (_field.SettingsRow == 0))
            {
                continue;
            }
            var (boxX, boxY, tile, columns) = SettingsBoxes[box];
            // The speed box moves 16 pixels per speed step, and the messages box moves 64 pixels
            // when battle messages are off.
            boxX += isSpeed ? 16 * HostSettings.MessageSpeed : 64 * (HostSettings.NoBattleMessages ? 1 : 0);
            c.DrawTexture(Sprite($"settingsbox|{tile}|{columns}", () => TileWindow.Sprite(
                    battlefieldSettings.HighlightTiles, tile, columns, 2, UiPalette)),
                new Vector2(boxX, boxY));
        }
    }

    private void PrepareSuspendText()
    {
        // The page is rebuilt only when the menu's QuitPrompts count changes; otherwise the
        // prepared page and its glyph count are reused.
        if (_suspendPage != null && _suspendSerial == _field.QuitPrompts)
        {
            return;
        }
        TextData text = _content.Text;
        // Every argument callback returns an empty string and the numbers are zero.
        var arguments = new SF2.Core.Text.DialogueArguments(
            0, 0, 0, _ => "", _ => "", _ => "", _ => "", "", null);
        // Only the last page of the string is kept.
        DialoguePage query = new DialogueWindow(text.SymbolMap, text.Font, 2).Append(text.String(0), arguments).Last();
        _suspendPage = query;
        _suspendSerial = _field.QuitPrompts;
        _suspendGlyphs = query.Lines.Sum(l => l.Length);
        // Textures from the previous prompt are dropped so the new page redraws.
        _suspendTextures.Clear();
    }

    private int SuspendTyped()
    {
        // The whole text counts as typed in the prompt mode or once typing has been skipped.
        if (_field.Mode == FieldMode.SuspendPrompt || _field.TypingSkipped)
        {
            return _suspendGlyphs;
        }
        int cost = DialogueLayout.GlyphCost(HostSettings.MessageSpeed);
        // Typing starts 9 frames into the mode. With a cost of 2 and ModeAge 29, elapsed is 20 and
        // 10 glyphs show; a cost of 0 shows everything at once.
        int elapsed = Math.Max(0, _field.ModeAge - 9);
        return cost == 0 ? _suspendGlyphs : Math.Min(_suspendGlyphs, elapsed / cost);
    }

    private void UpdateSuspendText()
    {
        if (_field.Mode != FieldMode.SuspendText)
        {
            return;
        }
        PrepareSuspendText();
        // Once every glyph is typed, the menu is told to finish, which this method does on each
        // later frame it still finds the text mode.
        if (SuspendTyped() >= _suspendGlyphs)
        {
            _field.FinishSuspendText();
        }
    }
}
