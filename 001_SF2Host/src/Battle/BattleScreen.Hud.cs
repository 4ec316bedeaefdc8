/*
 * Builds and shows the battle screen's heads-up windows: the suspend dialogue with its yes/no
 * prompt, mini-status, land-effect and target windows, the action menu diamond, the message log
 * and the board cursor. It also keeps neutral map entities, the pulsing cell highlights, the
 * battle-scene layer and the field fade step in step with the view. Most window textures go
 * through Window, which caches by a key that FieldKey extends with the current fade step, so a
 * fade change builds new textures instead of reusing unfaded ones. Windows are handed to
 * _slides.Show by name each frame. SetUpNeutrals, SetUpPulse and SetUpScene create the nodes that
 * the matching Update methods later change.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using Godot;
using SF2.Core.Text;
using SF2.Core.Grass;
using SF2.Core.Graphics;

namespace SF2.Host.Battle;

public partial class BattleScreen : Node2D, IGameFrameTick
{
    /// <summary>
    /// Draws the suspend message revealed up to the typed glyph count. Each partial reveal is
    /// rendered once and kept in _suspendTextures under that count.
    /// </summary>
    void DrawSuspend(CanvasItem c)
    {
        PrepareSuspendText();
        int typed = SuspendTyped();
        if (!_suspendTextures.TryGetValue(typed, out ImageTexture text))
        {
            // Spreads the typed count across the lines in order. With 30 typed and lines of 20 and
            // 25 glyphs, the first line is kept whole, the second keeps 10, and any later line
            // keeps none.
            int left = typed;
            ImmutableArray<ImmutableArray<DialogueGlyph>>.Builder lines = ImmutableArray.CreateBuilder<ImmutableArray<DialogueGlyph>>();
            foreach (ImmutableArray<DialogueGlyph> line in _suspendPage.Lines)
            {
                int count = Math.Min(left, line.Length);
                lines.Add([.. line.Take(count)]);
                left -= count;
            }
            DialoguePage revealed = new DialoguePage(lines.ToImmutable(), 0, 0, 0);
            TileWindow tw = new(29, 8);
            tw.Frame();
            Image image = ((Texture2D)tw.Render(Ui, UiPalette)).GetImage();
            byte[] pixels = DialogueLayout.Rasterize(revealed, _content.Text.Font);
            (byte R, byte G, byte B) blink = UiPalette[BlinkThreshold].ToRgb8();
            // Paints the 216 by 48 pixel interior starting at (8,8) with the UiPalette entry at
            // BlinkThreshold before the text goes on top.
            for (int y = 8; y < 56; y++)
                for (int x = 8; x < 224; x++)
                    image.SetPixel(x, y, Godot.Color.Color8(blink.R, blink.G, blink.B));
            // The raster is read as 216 pixels per row with one palette index per byte. Only its
            // first 32 rows are copied, offset by (8,8).
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 216; x++)
                {
                    (byte r, byte g, byte b) = UiPalette[pixels[y * 216 + x]].ToRgb8();
                    image.SetPixel(8 + x, 8 + y, Godot.Color.Color8(r, g, b));
                }
            _suspendTextures[typed] = text = ImageTexture.CreateFromImage(image);
        }
        _slides.Show(
            "dialogue", text, 45,
            FieldWindowPlaces.Dialogue.Home, FieldWindowPlaces.Dialogue.From,
            length: 8);
        // The yes/no window is added only once the field reaches the prompt mode, not while the
        // text is still typing.
        if (_field.Mode == FieldMode.SuspendPrompt)
            DrawYesNo(c);
    }

    void DrawYesNo(CanvasItem c)
    {
        YesNoPromptGraphics graphics = _content.YesNo;
        int age = _field.ModeAge;
        // Before BlinkThreshold ticks the phase counts down from BlinkThreshold to 1. After that
        // it repeats 20 down to 1; for example, age BlinkThreshold+25 gives 20-5 = 15.
        int blinkPhase = age < BlinkThreshold
            ? BlinkThreshold - age
            : 20 - (age - BlinkThreshold) % 20;
        int visible = blinkPhase >= FadeSettingFlickerOnce ? 1 : 0;
        // Only the chosen face can take the visible variant; the other always uses variant 0.
        int yes = _field.SuspendChoice == 0 ? visible : 0;
        int no = _field.SuspendChoice == 1 ? visible : 0;
        // "No " is padded to the length of "Yes", and the label is part of the cache key below.
        string label = _field.SuspendChoice == 0 ? "Yes" : "No ";
        _slides.Show(
            "yesno",
            Window($"yesno|{yes}|{no}|{label}", () =>
            {
                TileWindow tw = new(14, 3);
                // Entries whose tile index is 0 and that have no priority bit are left unset in
                // the 14-wide grid.
                for (int i = 0; i < graphics.Window.Length; i++)
                    if (graphics.Window[i].TileIndex != 0 || graphics.Window[i].Priority)
                        tw.Put(i % 14, i / 14, graphics.Window[i]);
                RomText.Write(tw, 10, 1, label);
                // Builds a small tileset: nine tiles of the yes face (graphic 0 or 1 by its
                // visibility), then nine of the no face (graphic 2 or 3). When nothing is visible
                // the indices are 0–8 and 18–26.
                ImmutableArray<byte>.Builder faces = ImmutableArray.CreateBuilder<byte>(9 * 16 * 8);
                for (int i = 0; i < 9; i++) faces.AddRange(graphics.Faces.Tile(yes * 9 + i).ToArray());
                for (int i = 0; i < 9; i++) faces.AddRange(graphics.Faces.Tile((2 + no) * 9 + i).ToArray());
                return MemberRender.Window(tw, Ui, UiPalette, menuTiles: new SF2.Core.Data.Graphics.TileSet([.. faces]));
            }),
            60, FieldWindowPlaces.YesNo.Home, FieldWindowPlaces.YesNo.From,
            exit: () => FieldWindowPlaces.YesNoExit,
            length: 4, lead: 2, sound: true);
    }

    public bool ShowLog { get; set; }

    /// <summary>
    /// Reads through _view with a null-forgiving operator, so it must only be used once the view
    /// exists.
    /// </summary>
    public int ScenesShown => _view!.ScenesShown;

    BattleUiGraphics Ui => _content.Ui;

    /// <summary>Window texture cached per key.</summary>
    ImageTexture Window(string key, Func<ImageTexture> build)
    {
        // Adding the fade step to the key keeps faded and unfaded builds of the same window apart.
        key = FieldKey(key);
        if (!_windowTextures.TryGetValue(key, out ImageTexture? texture))
        {
            // Once the cache holds more than WaitArrowY entries it is emptied completely before
            // the new one is added, which bounds its size; textures already handed out are not
            // affected.
            if (_windowTextures.Count > WaitArrowY)
                _windowTextures.Clear();
            texture = build();
            _windowTextures[key] = texture;
        }
        return texture;
    }


    /// <summary>
    /// Picks whose mini-status to show. There is none while the field is active without its info
    /// shown. It is the actor while it moves or the menu is busy, and otherwise the active
    /// combatant under the focus cell.
    /// </summary>
    Combatant? Focus()
    {
        if (_field.Active && !_field.ShowInfo)
            return null;
        if (_view!.Actor >= 0 && (_view.Stage != ViewStage.Menu || _view.Busy))
            return _view.State.Combatants.FirstOrDefault(c => c.Index == _view.Actor);
        var (x, y) = FocusCell();
        return ActiveAt(x, y);
    }

    /// <summary>
    /// The active combatant on a cell. The actor stands on its destination cell, where its sprite is;
    /// the state still has it on its start cell until its action is played.
    /// </summary>
    Combatant? ActiveAt(int x, int y) => _view.State.Combatants.FirstOrDefault(c => c.IsActive
        && (c.Index == _view.Actor && ActorUnit() is { } actor ? actor.DestinationCell == (x, y) : c.X == x && c.Y == y));

    /// <summary>
    /// Prefers the view's own target focus when its target window is up. Otherwise it only answers
    /// in the Target stage with this screen's target window up. The cursor index is clamped to the
    /// last target, so index 5 among 3 targets picks the third.
    /// </summary>
    Combatant? TargetCombatant()
    {
        if (_view!.TargetWindowUp && _view.TargetFocus >= 0)
            return _view.State.Combatants.FirstOrDefault(c => c.Index == _view.TargetFocus);
        if (_view.Stage != ViewStage.Target || !_targetWindowUp)
            return null;
        IReadOnlyList<(int X, int Y)> targets = Targets();
        if (targets.Count == 0)
            return null;
        var (x, y) = targets[Math.Min(_targetIndex, targets.Count - 1)];
        return ActiveAt(x, y);
    }


    void DrawOverlay(CanvasItem canvas)
    {
        // The board cursor shows while choosing a cell (menu, target or free look) and the view is
        // not busy. With the field active, the field must also want the cursor.
        if ((_view!.Stage is ViewStage.Menu or ViewStage.Target || FreeLookActive) && !_view.Busy
            && (!_field.Active || _field.CursorVisible))
        {
            // The cursor entity or free-look position is scaled down by 16 and shifted by 12 on
            // both axes to get the centre it is drawn around.
            Vector2 boardTop = _view.Stage == ViewStage.Target
                ? new Vector2(_cursorEntity.X / 16f + 12, _cursorEntity.Y / 16f + 12)
                : new Vector2(_free.Position.X / 16f + 12, _free.Position.Y / 16f + 12);
            DrawCursor(canvas, boardTop, _view.CursorRadius);
            return;
        }
        // Otherwise the cursor follows a flight in progress. It keeps the view's radius only while
        // a target focus exists.
        if (FlightPixel() is { } flight)
            DrawCursor(canvas, flight, _view.TargetFocus >= 0 ? _view.CursorRadius : 0);
    }

    void DrawCursor(CanvasItem canvas, Vector2 centre, int radius)
    {
        // Radius 1 and 2 use piece tables. Any other radius, 0 included, draws the single 4 by 4
        // tile cursor.
        Vector2 origin = centre - new Vector2(16, 24);
        (int Y, int Tile, bool Mirror, bool Flip, int X)[] radii = radius switch
        {
            1 => CursorRadius1,
            2 => CursorRadius2,
            _ => [],
        };
        if (radii.Length == 0)
        {
            canvas.DrawTexture(Window("cursor", () => TileWindow.Sprite(Ui.CursorTiles, 0, 4, 4, UiPalette)), origin);
            return;
        }
        // Each piece sits at its table (x, y) minus (124, 116) from the origin, so a piece listed
        // at (124, 116) lands exactly on the origin.
        foreach ((int y, int tile, bool mirror, bool flip, int x) in radii)
            canvas.DrawTexture(CursorPiece(tile, mirror, flip), origin + new Vector2(x - 124, y - 116));
    }

    ImageTexture CursorPiece(int tile, bool mirror, bool flip)
    {
        // Table tile numbers are offset by 1664 from the start of CursorTiles. A mirrored or
        // flipped piece is copied into a new image so the shared unflipped texture stays as it is.
        ImageTexture CursorEngine()
        {
            ImageTexture baseTexture = TileWindow.Sprite(Ui.CursorTiles, tile - 1664, 4, 4, UiPalette);
            if (!mirror && !flip)
                return baseTexture;
            Image image = baseTexture.GetImage();
            if (mirror)
                image.FlipX();
            if (flip)
                image.FlipY();
            return ImageTexture.CreateFromImage(image);
        }
        // Every tile and flag combination has its own cache key, so each variant is built at most
        // once per cache lifetime.
        string key = $"cursorpiece|{tile}|{mirror}|{flip}";
        return Window(key, CursorEngine);
    }

    ImageTexture MiniStatus(Combatant who, out int width)
    {
        // A class name is shown only for allies whose class index lies inside ClassNames. Enemies
        // and out-of-range indices get none.
        string name = NameOf(who);
        string? cls = who.Side == SF2.Core.Battle.Side.Ally && who.Class is { } index && index < _content.ClassNames.Count ? _content.ClassNames[index] : null;
        // The width is worked out on every call, even when the texture comes from the cache,
        // because callers place the window by it.
        width = BattleWindows.MiniStatusWidth(name, cls, who.Level, who.HpMax, who.MpMax);
        // The key holds every shown value, so any HP or MP change builds a new texture.
        string key = $"mini|{name}|{cls}|{who.Level}|{who.Hp}|{who.HpMax}|{who.Mp}|{who.MpMax}";
        return Window(key, () => BattleWindows.MiniStatus(Ui, name, cls,
            who.Level, who.Hp, who.HpMax, who.Mp, who.MpMax).Render(Ui, UiPalette));
    }

    void DrawHud(CanvasItem c)
    {
        ViewStage stage = _view!.Stage;
        int width = 0;
        // Status, land, target and menu windows are only offered while the camera is still; during
        // a scroll they are simply not shown this frame.
        bool restingView = !_cam.IsScrolling;

        DrawCutscene();
        if (_view.Cutscene is { Arrow: true, DialogueUp: true } cut
            && _slides.IsUp("cut-dialogue") && !PadInput.HideWindows)
            WaitArrowSprite.Draw(c, Ui, UiPalette);

        // Actor-related windows wait until both arrival and focus delays have run out and the view
        // has the actor windows up.
        bool freshFocus = _arriveWait <= 0 && _focusWait <= 0 && _view.ActorWindowsUp;
        if (restingView && freshFocus && Focus() is { } focus && focus.IsActive)
        {
            // This width also sets where the land-effect window sits. It stays 0 when no
            // mini-status is shown.
            ImageTexture mini = MiniStatus(focus, out width);
            var (offPt, onPt) = FieldWindowPlaces.MiniStatus(width, target: false);
            ((int X, int Y) Visible, (int X, int Y) Hidden) places = (onPt, offPt);
            _slides.Show("mini", mini, 10, places.Visible, places.Hidden,
                exit: () => places.Hidden, length: 4, lead: 2, sound: true);
        }

        if (restingView && freshFocus && _view.Actor >= 0
            && (_view.Stage != ViewStage.Menu || _view.Busy)
            && ActorUnit() is { } actorUnit)
        {
            (int mapX, int mapY) = actorUnit.LandEffectCell;
            int percent = _view.LandEffectPercent(mapX, mapY);
            // A negative percentage means the cell has no land effect to show.
            if (percent >= 0)
            {
                ImageTexture land = Window($"land|{percent}", () => BattleWindows.LandEffect(percent).Render(Ui, UiPalette));
                var (offPt, onPt) = FieldWindowPlaces.LandEffect(width);
                ((int X, int Y) Visible, (int X, int Y) Hidden) places = (onPt, offPt);
                _slides.Show("land", land, 20, places.Visible, places.Hidden,
                    exit: () => places.Hidden, length: 4, lead: 1, sound: true);
            }
        }

        if (restingView && TargetCombatant() is { } target)
        {
            ImageTexture mini = MiniStatus(target, out int targetWidth);
            var (offPt, onPt) = FieldWindowPlaces.MiniStatus(targetWidth, target: true);
            ((int X, int Y) Visible, (int X, int Y) Hidden) places = (onPt, offPt);
            _slides.Show("target", mini, 30, places.Visible, places.Hidden,
                exit: () => places.Hidden, length: 4, lead: 1, sound: true);
        }

        bool selecting = stage == ViewStage.Menu && SelectionMode(_view.MenuMode) && _sub != Sub.None;
        int selectionDepth = -1;
        if (restingView && selecting)
        {
            selectionDepth = DrawSelection(c);
        }
        else if (restingView && stage == ViewStage.Menu && _view.Menu.Count > 0)
        {
            // Clamped to 0–3 to match the four diamond entries. The frame value is 1 for ticks
            // 0–15 of every 30 and 0 for ticks 16–29.
            int selected = Math.Clamp(_menuSelection, 0, 3);
            int frame = _tick % 30 <= 15 ? 1 : 0;
            string label = selected < Ui.BattleMenuNames.Length ? Ui.BattleMenuNames[selected] : "";
            ImageTexture actionWindow = Window($"diamond|{selected}|{frame}", () =>
            {
                TileWindow diamond = BattleWindows.Diamond(Ui, label);
                // Each entry owns two consecutive tile sets, one per frame; for example, selection
                // 2 in frame 1 uses set 5.
                int tileIndex = selected * 2 + frame;
                return diamond.Render(Ui, UiPalette, Ui.DiamondMenuTiles[tileIndex]);
            });
            ShowMenuWindow("menu-action", actionWindow, 0);
            selectionDepth = 0;
        }
        // The depth changes only at rest. It stays -1 when neither a selection nor the action menu
        // was drawn.
        if (restingView) _menuDepth = selectionDepth;
        // Any change in log length keeps the log visible for the next 240 ticks.
        if (_view.Log.Count != _logCount)
        {
            _logCount = _view.Log.Count;
            _logUntil = _tick + 240;
        }
        // The start note counts only during the first 300 ticks.
        bool startNote = StartNote.Length > 0 && _tick < 300;
        if (restingView && _field.Active)
            DrawField(c);
        if (ShowLog && !_field.Active && _view.Cutscene is null
            && (stage == ViewStage.Menu || (stage == ViewStage.Steer && (_tick < _logUntil || startNote))))
        {
            List<string> lines = [];
            IReadOnlyList<string> log = _view.Log;
            if (stage == ViewStage.Menu && _view.Prompt.Length > 0)
                lines.Add(_view.Prompt);
            if (startNote) lines.Add(StartNote);
            // The prompt and start note take the top lines and the newest log entries fill the
            // rest; blanks are added above to reach three lines. A prompt with five log entries
            // shows the prompt plus the last two entries.
            int recentLines = 3 - lines.Count;
            lines.AddRange(log.Skip(Math.Max(0, log.Count - recentLines)));
            while (lines.Count < 3)
                lines.Insert(0, "");
            string logKey = "log|" + string.Join("\n", lines);
            ImageTexture logWindow = Window(logKey, () => BattleWindows.Text(32, lines).Render(Ui, UiPalette));
            // The window is bottom-aligned to y 224 whatever its height.
            c.DrawTexture(logWindow, new Vector2(0, 224 - logWindow.GetHeight()));
        }
        DrawNote(c);
    }

    void SetUpNeutrals()
    {
        // Neutral seats are numbered on from the unit count, and each is given 14 plus its seat.
        int seat = _units.Count;
        foreach (NeutralBattleEntity entity in _content.NeutralEntities.For(
            _content.Battle, f => _view!.State.SetFlags.Contains(f)))
        {
            Sprite2D sprite = new()
            {
                Centered = false,
                Material = _spriteMaterial,
            };
            _world.AddChild(sprite);
            _neutrals.Add(new(entity, new NeutralEntityState(entity, 14 + seat++), sprite));
        }
        ShowNeutrals();
    }

    void UpdateNeutrals()
    {
        foreach ((_, NeutralEntityState state, _) in _neutrals)
            state.Tick();
        ShowNeutrals();
    }

    void ShowNeutrals()
    {
        foreach ((NeutralBattleEntity entity, NeutralEntityState state, Sprite2D sprite) in _neutrals)
        {
            // Facing 1 uses the Up frames and 3 the Down frames; anything else uses the Side
            // frames, mirrored when facing is 0.
            int variant = state.Facing switch { 1 => 0, 3 => 2, _ => 1 };
            sprite.Texture = NeutralFrame(entity.MapSprite, variant, state.Frame, state.Lying, state.Immersed);
            sprite.FlipH = state.Facing == 0;
            // Sprites are raised 8 pixels above their cell. The row plus one is used as ZIndex, so
            // lower rows draw over higher ones.
            sprite.Position = new Vector2(entity.X * Cell, entity.Y * Cell - 8);
            sprite.ZIndex = entity.Y + 1;
        }
    }

    Texture2D NeutralFrame(int sprite, int variant, int frame, bool lying, bool immersed)
    {
        // Textures are cached per full parameter set, so every facing, frame and effect
        // combination is built once.
        if (!_neutralFrames.TryGetValue((sprite, variant, frame, lying, immersed), out Texture2D? texture))
        {
            MapSprite source = _content.GetMapSprite(sprite);
            MapSpriteFrames directional = variant switch { 0 => source.Up, 1 => source.Side, _ => source.Down };
            MapSpriteFrames frames = directional;
            // The immersed effect is applied before the left orientation. Frame 0 selects Frame1
            // and any other value selects Frame2.
            if (immersed) frames = MapSpriteEffects.Apply(frames, MapSpriteEffects.Immersed);
            if (lying) frames = MapSpriteEffects.Apply(frames, MapSpriteEffects.OrientLeft);
            texture = Art.SpriteFrame(frame == 0 ? frames.Frame1 : frames.Frame2);
            _neutralFrames[(sprite, variant, frame, lying, immersed)] = texture;
        }
        return texture;
    }

    void DrawNeutralMarkers(CanvasItem c, Minimap minimap)
    {
        foreach ((NeutralBattleEntity entity, NeutralEntityState _, _) in _neutrals)
        {
            // Because && binds tighter than ||, sprites 64 through NpcSpritesStart inclusive, or
            // 240 and above, get the red dot; all others get green.
            int tile = entity.MapSprite >= 64 && entity.MapSprite <= NpcSpritesStart || entity.MapSprite >= 240
                ? RedDotTile : GreenDotTile;
            (int x, int y) = minimap.MarkerPixel(entity.X * Cell * 16, entity.Y * Cell * 16);
            c.DrawTexture(
                Sprite($"dot|{tile}", () => TileWindow.Sprite(Ui.BaseTiles, tile, 1, 1, UiPalette)),
                new Vector2(x, y));
        }
    }

    void SetUpPulse(ImageTexture ground)
    {
        _groundTexture = ground;
        _pulseMaterial = FieldMaterial(_paletteTexture, transparentZero: false);
        // A ZIndex of -1 puts the highlight copies behind sibling nodes at the default index.
        _pulseLayer = new Node2D { ZIndex = -1 };
        _world.AddChild(_pulseLayer);
    }

    void UpdatePulse()
    {
        IReadOnlyList<CellHighlight> highlights = Highlights;
        // Rebuilds only when a different list object comes back; changing the same list in place
        // is not noticed.
        if (!ReferenceEquals(highlights, _pulsedHighlights))
        {
            _pulsedHighlights = highlights;
            foreach (Node child in _pulseLayer.GetChildren())
                child.QueueFree();
            _pulseFrames?.Dispose();
            _pulseFrames = null;
            // int.MinValue makes sure the first fade step is always applied.
            _pulseStep = int.MinValue;
            if (highlights.Count > 0)
            {
                foreach (CellHighlight h in highlights)
                {
                    // Highlights outside the area are skipped. Each one left gets a cell-sized cut
                    // of the ground texture at its own position, drawn through the pulse material.
                    if (h.X < 0 || h.Y < 0 || h.X >= _areaWidth || h.Y >= _areaHeight) continue;
                    _pulseLayer.AddChild(new Sprite2D
                    {
                        Texture = _groundTexture,
                        Centered = false,
                        RegionEnabled = true,
                        RegionRect = new Rect2(h.X * Cell, h.Y * Cell, Cell, Cell),
                        Position = new Vector2(h.X * Cell, h.Y * Cell),
                        Material = _pulseMaterial,
                    });
                }
                _pulseFrames = _content.Fade.Frames(5, 3, 1).GetEnumerator();
            }
        }
        // The sequence moves one step per call. When it ends, the last applied palette stays in
        // place until the highlights change.
        if (_pulseFrames is null || !_pulseFrames.MoveNext()) return;
        int step = _pulseFrames.Current;
        if (step == _pulseStep) return;
        _pulseStep = step;
        // Faded palette textures are cached per step, so later changes only swap the shader
        // parameter.
        if (!_pulsePalettes.TryGetValue(step, out ImageTexture? texture))
        {
            texture = Art.PaletteTexture(
                FadeTable.Fade(_content.BattleMap.Map.Palette, step), _content.SpritePalette);
            _pulsePalettes[step] = texture;
        }
        _pulseMaterial.SetShaderParameter("palette", texture);
    }

    void SetUpScene()
    {
        // Safe to call more than once: the layer and draw node are created only the first time.
        if (_sceneLayer is not null) return;
        _sceneLayer = new CanvasLayer { Layer = 30, Visible = false };
        _sceneNode = new DrawNode { OnDraw = DrawScene };
        _sceneLayer.AddChild(_sceneNode);
        AddChild(_sceneLayer);
    }


    void UpdateScene()
    {
        if (_sceneLayer is null) return;
        BattlesceneShow? scene = _view!.Scene;
        // While a battle scene is up, window hiding is switched off and the scene node is redrawn
        // on every update.
        PadInput.WindowHidingOff = scene is not null;
        _sceneLayer.Visible = scene is not null;
        if (scene is not null)
            _sceneNode.QueueRedraw();
        // Applied on every call, but SetFieldStep returns early when the step has not changed.
        SetFieldStep(_view.FieldFade);
        // Button holds are reported as not held whenever no scene is showing.
        _view.SetSceneButtonHeld(scene is not null && SceneAnyButtonHeld(), scene is not null && SceneActionButtonHeld());
    }

    ShaderMaterial FieldMaterial(Texture2D palette, bool transparentZero)
    {
        ShaderMaterial material = Art.Material(_shader, palette, transparentZero);
        material.SetShaderParameter("color_step", (float)_fieldStep);
        // Registered so that later SetFieldStep calls update this material as well. It starts at
        // the current step.
        _fieldMaterials.Add(material);
        return material;
    }

    void SetFieldStep(int step)
    {
        if (step == _fieldStep) return;
        _fieldStep = step;
        foreach (ShaderMaterial material in _fieldMaterials)
            material.SetShaderParameter("color_step", (float)step);
    }

    Palette SpritePalette
    {
        get
        {
            // Step 0 returns the unfaded palette itself. Any other step fades it once and caches
            // the result under that step.
            if (_fieldStep == 0)
                return _content.SpritePalette;
            if (!_fadedPalettes.TryGetValue(_fieldStep, out Palette? palette))
                _fadedPalettes[_fieldStep] = palette = FadeTable.Fade(_content.SpritePalette, _fieldStep);
            return palette;
        }
    }

    /// <summary>
    /// For example, "land|30" becomes "land|30|fade2" at step 2 and stays "land|30" at step 0.
    /// </summary>
    string FieldKey(string key) => _fieldStep == 0 ? key : $"{key}|fade{_fieldStep}";

    static bool SceneAnyButtonHeld() => PadInput.AnyHeld;

    static bool SceneActionButtonHeld() => PadInput.CurrentWait;
}
