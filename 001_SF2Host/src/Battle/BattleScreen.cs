using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SF2.Core;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Graphics;
using SF2.Core.Data;

namespace SF2.Host.Battle;

/// <summary>
/// The battlefield. The real <see cref="IBattleView"/> decides what happens; this node only draws it.
///
/// The map is the back plane, the foreground the front (the back first, then the battlers, then the
/// foreground, then the overlay) - not a pre-blended layer.
///
/// It holds no combat and reads the view's state each frame, so every move in it reaches the field
/// in the same frame.
/// </summary>
public partial class BattleScreen : Node2D, IGameFrameTick
{
    const int Cell = 24;
    const int ViewWidth = 256;
    const int ViewHeight = 224;
    const int MapViewHeight = 224;
    const int CursorSpeed = 64;
    const int BlinkPeriod = 20;
    const int BlinkThreshold = 15;
    const int ItemChirrupSandals = 126;
    const int VerticalScrollBias = 8;
    const int SpriteBias = 8;
    const int KillSpriteX = 20;
    const int KillSpriteY = 11;
    const int EnemySpritesStart = 64;
    const int NpcSpritesStart = 170;
    const int SpecialSpritesStart = 240;
    const int GreenDotTile = 254;
    const int RedDotTile = 253;
    const int FadeSettingHalfOutToBlack = 9;
    const int FadeSettingFlickerOnce = 10;
    const int DialogueFieldWidth = 29;
    const int DialogueFieldHeight = 8;
    const int DialogueFieldX = 2;
    const int DialogueFieldY = 19;
    const int LogFrames = 240;
    const int NoteFrames = 300;
    const int DialogueX = 2;
    const int DialogueY = 21;
    const int DialogueWidth = 29;
    const int DialogueHeight = 6;
    const int WaitArrowX = 232;
    const int WaitArrowY = 200;
    const int MessageFrames = 150;

    IBattleView _view;
    RomContent _content;
    Texture2D _paletteTexture;
    Shader _shader;
    ShaderMaterial _spriteMaterial;
    int _fieldStep;
    FieldPainter _painter;
    Node2D _world;
    DrawNode _overlay;
    DrawNode _hud;
    DrawNode _windows;
    int _areaWidth;
    int _areaHeight;
    int _cursorX;
    int _cursorY;
    int _menuSelection;
    int _targetIndex;
    TargetStep _targetStep;
    bool _targetWindowUp;
    int _targetWait;
    int _targetSend;
    int _targetAge;
    bool _targetFollow;
    ViewStage _lastStage;
    BattleCamera _cam;
    (int X, int Y) _previousFocus;
    (int X, int Y) _cursorEntity;
    bool _lastBusy;
    long _tick;
    int _blinkCounter;
    int _flightShotAge;
    bool _infoClosed;
    CutscenePlayback _cutSeen;
    bool _cutPortraitWas;
    ImageTexture _cutDialogueTexture;
    SF2.Core.Text.DialoguePage _cutDialoguePage;
    FieldMenu _field;
    MemberScreenSource _members;
    bool _pendingField;
    Minimap _minimap;
    int _minimapStep;
    IReadOnlyList<int> _fadeIn;
    IReadOnlyList<int> _fadeOut;
    SF2.Core.Text.DialoguePage _suspendPage;
    int _suspendGlyphs;
    int _logCount;
    long _logUntil;
    Node2D _pulseLayer;
    ImageTexture _groundTexture;
    ShaderMaterial _pulseMaterial;
    IEnumerator<int> _pulseFrames;
    IReadOnlyList<CellHighlight> _pulsedHighlights;
    CanvasLayer _sceneLayer;
    DrawNode _sceneNode;
    SceneArt _sceneArt;
    Sub _sub;
    MenuMode _lastMode;
    int _selChoice;
    int _levelShown;
    long _levelStart;
    long _noteUntil;
    int _noteLogCount;
    ImageTexture _levelBoxTexture;
    ImageTexture _levelBoxMirrored;
    ItemPurpose _purpose;
    EquipKind _equipKind;
    Sub? _resumeSub;
    bool _giveTargeting;
    int _lowerLevelAccepted;
    CursorFlight _flight;
    bool _flightShown;
    int _flightDelay;
    int _arriveWait;
    int _returnsSeen;
    (int X, int Y) _focusCell;
    (int X, int Y) _focusFrom;
    int _focusWait;
    FreeCursor _free;
    int _tapFrames;
    bool _viewFactsPrinted;

    /// <summary>The cell the screen is focused on.</summary>
    public (int, int) Cursor => FocusCell();

    /// <summary>The audio side, owned and driven by <see cref="Root"/>. Null only while authoring.</summary>
    public SF2.Host.Audio.AudioService? Audio { get; set; }

    /// <summary>Called with the capture frame's number while frames are being captured.</summary>
    public Action<int>? FlightShot { get; set; }

    /// <summary>Captures the given number of frames, starting with the next but one.</summary>
    public void CaptureFlightFrames(int frames) => _flightShots = frames;

    /// <summary>
    /// The world's music, played when a battle's own music has played through.
    /// </summary>
    public SF2.Core.Sound.SoundCommand? Music { get; set; }
    /// <summary>
    /// A quit landed mid-battle: sounds and music are no longer played.
    /// </summary>
    public bool Quitting { get; set; }
    /// <summary>
    /// A sound command the battle generated, in the word the audio side plays.
    /// </summary>
    void HostSound(int word)
    {
        if (Quitting) return;
        GD.Print($"HOST {word:X4}");
        Audio?.Play(word);
    }

    /// <summary>The battle's bleeps, played the same way as its other sounds.</summary>
    void Bleep(int word)
    {
        if (Quitting) return;
        GD.Print($"BLEEP {word:X4}");
        Audio?.Play(word);
    }

    /// <summary>The chirrup ($0063) for a combatant wearing chirrup sandals, the ordinary step ($004F) otherwise.</summary>
    int MoveSfxFor(int combatant)
    {
        var state = _view.State.Combatants.FirstOrDefault(c => c.Index == combatant);
        int shoes = state is null ? -1 : ItemMenuActions.EquippedSlot(state, _content.BattleData.Items, EquipKind.Ring);
        // The `!` holds because shoes is -1 whenever the combatant is not found, which gives the
        // ordinary step.
        return shoes >= 0 && state!.Items[shoes].Item == ItemChirrupSandals ? 0x63 : 0x4F;
    }

    /// <summary>Builds the field, its layers and the camera for a battle.</summary>
    public void Setup(IBattleView view, RomContent content, Godot.Shader shader)
    {
        _view = view; _content = content;
        // _view and _content are set before SetUpField runs. The view it returns replaces the one
        // passed in, and the sound hooks go on that returned view.
        _view = SetUpField(view);
        _view.HostSound = HostSound;
        _view.Bleep = Bleep;
        _slides.OnWindowMoved = HostSound;
        _shader = shader;
        var map = content.BattleMap.Area;
        _areaWidth = map.Width; _areaHeight = map.Height;
        // A size mismatch only warns. The area size taken from the ROM table is the one used from
        // here on.
        if (view.State.Area.Width != map.Width || view.State.Area.Height != map.Height)
            GD.PushWarning($"The state's battle area is {view.State.Area.Width}x{view.State.Area.Height}, the ROM's table says {map.Width}x{map.Height}.");

        _paletteTexture = Art.PaletteTexture(content.BattleMap.Map.Palette, content.SpritePalette);
        _spriteMaterial = FieldMaterial(_paletteTexture, transparentZero: true);

        _world = new Node2D();
        AddChild(_world);
        // The painter samples the set flags every frame.
        _painter = new FieldPainter(content.BattleMap, f => view.State.SetFlags.Contains(f));
        var background = _painter.Ground;
        var foreground = _painter.Foreground;
        // The ground draws at Z -2 without blinking. The foreground at 100 shares the blinking
        // sprite material, and the overlay sits above both at 200.
        _world.AddChild(new Sprite2D { Texture = background, Centered = false, ZIndex = -2, Material = FieldMaterial(_paletteTexture, transparentZero: false) });
        _world.AddChild(new Sprite2D { Texture = foreground, Centered = false, ZIndex = 100, Material = _spriteMaterial });
        SetUpPulse(background);
        _overlay = new DrawNode { ZIndex = 200, OnDraw = DrawOverlay };
        _world.AddChild(_overlay);

        // This layer is 10, under the black border on layer 11, so the border covers the windows
        // and HUD in its strip.
        var effects = new CanvasLayer { Layer = FadeSettingFlickerOnce };
        // The windows first, the HUD over them. A closed window draws nothing.
        _windows = new DrawNode { OnDraw = c => _slides.Draw(c) };
        effects.AddChild(_windows);
        _hud = new DrawNode { OnDraw = DrawHud };
        effects.AddChild(_hud);
        AddChild(effects);

        // A black border over the leftmost eight pixels of the map view, from top to bottom.
        var killLayer = new CanvasLayer { Layer = 11 };
        // Ignoring the mouse keeps the border from taking pointer input.
        killLayer.AddChild(new ColorRect { Color = Colors.Black, Size = new Vector2(8, MapViewHeight), MouseFilter = Control.MouseFilterEnum.Ignore });
        AddChild(killLayer);

        var startActor = view.State.Combatants.FirstOrDefault(c => c.Side == SF2.Core.Battle.Side.Ally && c.IsActive);
        // With no active attacker the cursor starts at (0, 0). Either way it is clamped inside the
        // area.
        _cursorX = Math.Clamp(startActor?.X ?? 0, 0, _areaWidth - 1);
        _cursorY = Math.Clamp(startActor?.Y ?? 0, 0, _areaHeight - 1);
        _free = new FreeCursor(_cursorX, _cursorY, _areaWidth, _areaHeight);
        SyncUnits();
        SetUpNeutrals();

        // The camera starts on the acting unit's cell, or on the cursor when nobody acts.
        var actor = view.Actor >= 0 ? view.State.Combatants.FirstOrDefault(c => c.Index == view.Actor) : null;
        (int X, int Y) start = actor is not null ? (actor.X, actor.Y) : (_cursorX, _cursorY);
        _cam = new BattleCamera(_areaWidth, _areaHeight, start.X, start.Y);
        _previousFocus = start;
        ApplyCamera();

        InstallIconSource();
        SetUpScene();
    }

    public void Press(Command command)
    {
        // A playing scene takes every press as its advance.
        if (_view.Scene is not null || _view.Cutscene is not null) { _view.AdvanceScene(); return; }

        // A command the view has accepted but not played yet blocks the next one.
        if (_view.Busy) return;
        // Time owed to the windows is not decision time either.
        if (_slides.Busy) return;
        // A pending note is dismissed by any press that gets past the busy gates, even one the
        // pending field then drops.
        _noteUntil = 0;

        // While the map is still sliding to its destination nothing may land.
        if (_pendingField) return;

        // The field screens are modal and answer first.
        if (_field.Modal) { _field.Press(command); _hud.QueueRedraw(); return; }
        if (command == Command.Info)
        {
            // In cursor mode Info opens the info window; elsewhere it acts as Confirm.
            if (_field.Mode == FieldMode.Cursor) { _field.Info(_cursorX, _cursorY); _hud.QueueRedraw(); return; }
            // Outside cursor mode, Info is handed to the stage handlers as Confirm.
            command = Command.Confirm;
        }

        switch (_view.Stage)
        {
            case ViewStage.Steer: PressSteer(command); break;
            case ViewStage.Menu: PressMenu(command); break;
            case ViewStage.Target: PressTarget(command); break;
            default: PressFreeLook(command); break;
        }
        _hud.QueueRedraw();
    }

    void PressSteer(Command command)
    {
        // Two commands: Confirm answers the cell the unit is heading for, Cancel walks it back.
        var unit = ActorUnit();
        switch (command)
        {
            // The mark lets the step sound ($0044) play only when Confirm added log lines but left
            // the view idle and still in Steer.
            case Command.Confirm: if (unit is not null) { int mark = _view.Log.Count; var (cx, cy) = unit.DestinationCell; _view.Confirm(cx, cy); if (!_view.Busy && _view.Stage == ViewStage.Steer && _view.Log.Count > mark) HostSound(0x44); } break;
            case Command.Cancel: if (unit is not null)
                {
                    var (cx, cy) = unit.DestinationCell;
                    if (_view.CanWalk(cx, cy) && (cx, cy) != _view.ActorStart)
                    {
                        // The way back is the path from the start, walked in reverse.
                        var planned = Enumerable.Reverse(_view.PathFromStart(cx, cy)).ToArray();

                        unit.ClearWalk();
                        // The travel is headed by the destination cell itself. The first reversed
                        // cell is dropped so it is not listed twice.
                        unit.WalkMoveString(new Travel<(int X, int Y)>([(cx, cy), .. planned.Skip(1)]));
                    }
                    // This is set on every Cancel with a unit, whether or not a walk back was
                    // started. Press ignores input until it clears.
                    _pendingField = true;
                } break;
        }
    }
    void PressMenu(Command command)
    {
        var items = _view.Menu;
        // An empty menu ignores every command, Cancel included.
        if (items.Count == 0) return;
        SyncSelectionMode();
        // The item and magic lists answer through their own selection rather than the grid.
        if (SelectionMode(_view.MenuMode)) { PressSelection(command); return; }
        switch (command)
        {
            // Each direction picks one of up to four menu entries.
            case Command.Up: _menuSelection = 0; HostSound(0x42); break;
            // Entries past the end clamp to the last one. With two entries, Right and Down both
            // pick entry 1. The move sound plays even when the selection does not change.
            case Command.Left: _menuSelection = Math.Min(1, items.Count - 1); HostSound(0x42); break;
            case Command.Right: _menuSelection = Math.Min(2, items.Count - 1); HostSound(0x42); break;
            case Command.Down: _menuSelection = Math.Min(3, items.Count - 1); HostSound(0x42); break;
            case Command.Confirm: _view.ChooseMenuItem(_menuSelection); break;
            case Command.Cancel: _view.Cancel(); break;
        }
    }
    void PressTarget(Command command)
    {
        var targets = Targets();
        // Keys are read only once the target windows are open.
        if (_targetStep != TargetStep.Open) return;
        switch (command)
        {
            case Command.Up or Command.Left: if (targets.Count > 1) { ChangeTarget(-1); } break;
            case Command.Down or Command.Right: if (targets.Count > 1) { ChangeTarget(1); } break;
            case Command.Confirm or Command.Info:
                if (targets.Count > 0)
                {
                    HostSound(0x43);
                    // The actor is read before Confirm, so TargetConfirmed gets the unit that
                    // acted even if Confirm moves the view on to another actor.
                    int who = _view.Actor;
                    _view.Confirm(targets[_targetIndex].X, targets[_targetIndex].Y);
                    TargetConfirmed(who);
                }
                break;
            case Command.Cancel: HostSound(0x43); CancelTarget(); break;
        }
    }
    /// <summary>Steps to the next or previous target when there are at least two: close both windows and reopen on the new one.</summary>
    void ChangeTarget(int delta)
    {
        var targets = Targets();
        if (targets.Count < 2) return;
        // Adding the count first keeps the modulo from going negative. With 3 targets, index 0 and
        // delta -1 give (0 + 3 - 1) % 3 = 2, the last target. The windows then close and reopen
        // over two frames.
        _targetIndex = (_targetIndex + targets.Count + delta) % targets.Count; _targetStep = TargetStep.Closing; _targetAge = 0; _targetWait = 2;
    }

    /// <summary>
    /// In free look the pad taps the cursor one direction at a time; Confirm and Cancel go to the view.
    /// </summary>
    void PressFreeLook(Command command)
    {
        switch (command)
        {
            case Command.Up: TapDirection(PadDirections.Up); break;
            case Command.Down: TapDirection(PadDirections.Down); break;
            case Command.Left: TapDirection(PadDirections.Left); break;
            case Command.Right: TapDirection(PadDirections.Right); break;
            case Command.Confirm: _view.Confirm(_cursorX, _cursorY); break;
            case Command.Cancel: _view.Cancel(); break;
        }
    }

    /// <summary>Reads the pad once a frame and turns it into commands.</summary>
    void PollPad()
    {
        // An open info window closes at the next key, whichever it is.
        if (_field.ShowInfo) { if (PadInput.AnyCurrent) { _field.CloseInfo(); _infoClosed = true; } return; }
        // The minimap closes on A, B or C once its window is up.
        if (_field.Mode == FieldMode.Minimap)
        {
            // Held is read here rather than Current, so a button still held closes the minimap
            // once its window is up. Presses made before the window is up are ignored.
            if (_slides.IsUp("minimap") && (PadInput.Held & (PadButtons.B | PadButtons.C | PadButtons.A)) != 0)
                _field.Press(Command.Cancel);
            return;
        }
        // With one possible target only the buttons are read.
        if (_view.Stage == ViewStage.Target && Targets().Count == 1)
        {
            var buttons = PadInput.Current & (PadButtons.B | PadButtons.C | PadButtons.A);
            // When several buttons land in one frame, B wins over C and C wins over A. With a
            // single target the directions have nothing to step to, so they are not read.
            if ((buttons & PadButtons.B) != 0) { Press(Command.Cancel); return; }
            if ((buttons & PadButtons.C) != 0) { Press(Command.Confirm); return; }
            if ((buttons & PadButtons.A) != 0) { Press(Command.Info); return; }
            return;
        }
        if ((_view.Stage == ViewStage.Steer || _view.Stage == ViewStage.Menu) && !_field.Modal)
        {
            // While steering or in the command menu only the buttons are read here.
            var buttons = PadInput.Current & (PadButtons.B | PadButtons.C | PadButtons.A);
            // The same B, C, A priority applies here. Directions while steering are left to other
            // code, and modal field screens fall through to the command path below.
            if ((buttons & PadButtons.B) != 0) { Press(Command.Cancel); return; }
            if ((buttons & PadButtons.C) != 0) { Press(Command.Confirm); return; }
            if ((buttons & PadButtons.A) != 0) { Press(Command.Info); return; }
            return;
        }
        if (PadInput.Command is { } command) PressInput(command);
    }

    void LogPad()
    {
        if (!PadLog) return;
        GD.Print($"PADLOG tick={_tick} held={PadInput.Held} current={PadInput.Current} stage={_view.Stage} menu={_view.MenuMode} " +
            $"field={_field.Mode} selection={_field.MenuSelection} list={_field.ListSelected} targets={Targets().Count} moves={TargetMoves} busy={_view.Busy} slides={_slides.Busy} " +
            $"hide={(PadInput.HideWindows ? 1 : 0)} hidden={WindowSlides.HiddenDraws} windowmoves={WindowSlides.WindowMoves} " +
            $"info={(_field.ShowInfo ? 1 : 0)} cursor={_cursorX},{_cursorY}");
    }

    /// <summary>
    /// Directions are not passed on while steering or while free look is active; everything else is pressed.
    /// </summary>
    void PressInput(Command c)
    {
        // This relies on the four direction commands being the lowest values of Command, ending at
        // Right. Reordering the enum changes which presses are dropped here.
        if (_view.Stage == ViewStage.Steer && c <= Command.Right) return;
        if (FreeLookActive && c <= Command.Right) return;
        Press(c);
    }

    /// <summary>One game frame: the pad is read, the board updates, the battle ticks, and its sounds play.</summary>
    public void GameFrame()
    {
        _tick++;
        // Held directions are filtered except while the free cursor is checking.
        PadInput.Pad.FilterDirections = _field.Mode != FieldMode.Cursor;

        // The pad is read first, so this frame's presses act before the board, the units and the
        // battle tick advance.
        PollPad();

        // The counter runs 19 down to 0 and then refills, so one blink cycle is 20 frames.
        if (_blinkCounter is 0) _blinkCounter = BlinkPeriod;
        _blinkCounter--;
        _painter.Tick();
        UpdateNeutrals();
        EnterStage();
        UpdateTiming();
        UpdateSelection();
        SyncUnits();
        UpdateCutscene(); UpdateField();
        UpdateFreeCursor();
        LogPad();
        foreach (var unit in _units.Values) unit.Tick();
        Steer();
        UpdatePulse();

        PrintViewFacts();
        UpdateTargetChoice();
        UpdateCamera();
        ApplyCamera();
        ShowUnits();
        _overlay.QueueRedraw();
        _hud.SelfModulate = PadInput.HideWindows ? Colors.Transparent : Colors.White;
        _hud.QueueRedraw();
        _windows.QueueRedraw();
        UpdateScene();
        if (_view.Cutscene is not null) _view.SetSceneButtonHeld(SceneAnyButtonHeld(), SceneActionButtonHeld());
        // The battle ticks after every visual update, with Settled telling it whether the board
        // has come to rest. Its sounds are drained below in the same frame.
        _view.Tick(Settled);
        if (SceneLog) LogSceneFrame();
        if (BattlefieldLog) LogBattlefieldFrame();
        // Frame capture starts one frame after it was asked for.
        if (_flightShots > 0 && _flightShotAge++ is var age && age >= 1)
        { int a = age - 1; if (a == 0) PrintViewFacts(force: true); FlightShot?.Invoke(a); _flightShots--; }
        // A mid-battle quit still lets the frame capture above run; only sounds and music are
        // skipped.
        if (Quitting) return;   // mid-battle quit: no sounds, no music
        foreach (var sound in _view.DrainSounds()) { GD.Print($"SOUND {sound.Command:X4}"); Audio?.Play(sound); }
        // The world's music only after the battle's own music has played through.
        if (_view.TakeBattleMusicDue() && Music is { } music) { GD.Print($"MUSIC {music.Command:X4}"); Audio?.Play(music); }
    }

    /// <summary>
    /// Nothing on the board is still in motion: no camera scroll, no walking unit, no pending field,
    /// no arrival or focus wait, no flying cursor, no sliding window, no target window on its way,
    /// and no scene playing.
    /// </summary>
    public bool Settled =>
        !_cam.IsScrolling && !_units.Values.Any(u => u.IsMoving) && !_pendingField &&
        _arriveWait <= 0 && _focusWait <= 0 && (_flight?.IsMoving != true) && !_slides.Busy &&
        _targetStep is not (TargetStep.Flying or TargetStep.Opening) &&
        _view.Scene is null;

    /// <summary>One line per frame with the battlefield's state.</summary>
    void LogBattlefieldFrame()
    {
        var actor = ActorUnit();
        (int ex, int ey) = actor?.LandEffectCell ?? (-1, -1);
        GD.Print($"BF frame={_tick} stage={_view.Stage} busy={(_view.Busy ? 1 : 0)} pulse={Highlights.Count} pulseall={_view.Highlights.Count} " +
            $"mini={(_slides.IsUp("mini") ? 1 : 0)} land={(_slides.IsUp("land") ? 1 : 0)} target={(int)_targetStep} targetwin={(_targetWindowUp ? 1 : 0)} radius={_view.CursorRadius} " +
            $"actor={_view.Actor} landcell={ex},{ey} blink={(_units.TryGetValue(_view.Actor, out var sprite) && sprite.Blinking ? 1 : 0)} dying={_view.Dying.Count} pending={_view.PendingDeaths.Count} dyingsprite={DyingSprite()} " +
            $"leader={(_units.TryGetValue(128, out var leader) && leader.Node.Visible ? 1 : 0)} cutscene={(_view.Cutscene is not null ? 1 : 0)} death={_view.DeathFrame} " +
            $"cursorat={(TargetCursorArrived() ? 1 : 0)} scroll={(_cam.IsScrolling ? 1 : 0)} cur={(byte)PadInput.Current:X2} " +
            $"windows={OpenWindowCount} pendingfield={(_pendingField ? 1 : 0)} fieldmode={(int)_field.Mode} cursor={_cursorX},{_cursorY} moving={(_units.TryGetValue(_view.Actor, out var actorSprite) && actorSprite.IsMoving ? 1 : 0)} slidesbusy={(_slides.Busy ? 1 : 0)}");
    }

    /// <summary>Whether the target cursor has reached the cell that was sent to it.</summary>
    bool TargetCursorArrived() =>
        _view.Stage == ViewStage.Target && _targetSent.Item1 >= 0 &&
        _cursorEntity == (_targetSent.Item1 * 384, _targetSent.Item2 * 384);

    /// <summary>One line per frame with the scene's camera, actor, focus and cursor.</summary>
    void LogSceneFrame()
    {
        var (x, y) = _cam.Pixel;
        // Null while there is no cursor to sample - rendered as "-".
        var speck = FlightPixel();
        var actor = _view.Actor >= 0 ? _view.State.Combatants.FirstOrDefault(c => c.Index == _view.Actor) : null;
        (int fx, int fy) = _view.ReturnFocus >= 0 ? _view.ReturnCell : (-1, -1);
        GD.Print($"SCENELOG frame={_tick} stage={_view.Stage} fade={_view.FieldFade} cam={x},{y} dest={_cam.DestX >> 4},{_cam.DestY >> 4} " +
            $"actor={_view.Actor} actorcell={(actor is null ? "-" : $"{actor.X},{actor.Y}")} start={_previousFocus.X},{_previousFocus.Y} focus={_view.ReturnFocus} focuscell={(fx < 0 ? "-" : $"{fx},{fy}")} " +
            $"cursor={(speck is { } s ? $"{(int)s.X},{(int)s.Y}" : "-")} area={_areaWidth},{_areaHeight} returns={_view.SceneReturns}");
    }

    /// <summary>
    /// One line per unit whose facing facts changed - and only then, so the log shows where the
    /// motion steps, not every frame it is held.
    /// </summary>
    void LogFacing(int index, UnitSprite unit, int variant)
    {
        string facts = $"facing={unit.Facing} variant={variant} flip={(unit.Node.FlipH ? 1 : 0)} frame={unit.Frame} cell={unit.X / Cell},{unit.Y / Cell} moving={(unit.IsMoving ? 1 : 0)} pad={(int)PadInput.Directions} px={unit.EntityX},{unit.EntityY}";
        // A unit is logged only when its facts string differs from the last one logged for it.
        if (_facingLogged.TryGetValue(index, out var last) && last == facts) return;
        _facingLogged[index] = facts;
        GD.Print($"FACE tick={_tick} unit={index} actor={(index == _view.Actor ? 1 : 0)} stage={_view.Stage} {facts}");
    }
}
