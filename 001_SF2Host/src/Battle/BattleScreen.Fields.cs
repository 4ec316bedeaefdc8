/*
 * Holds the per-instance state of the battle screen: texture, palette and frame caches in
 * dictionaries keyed by integers, strings or tuples, counters and indices that start at -1, and
 * the sprites for units and neutral entities. Static members include logging switches read from
 * environment variables and fixed tables for pad directions, portrait positions, settings boxes
 * and cursor pieces. Instance members are built when the screen object is created.
 */
using SF2.Core;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Sound;
using SF2.Core.Text;
using Godot;
using System.Collections.Generic;
using SF2.Core.Grass;
using SF2.Core.Graphics;

namespace SF2.Host.Battle;

public partial class BattleScreen : Node2D, IGameFrameTick
{
    private readonly List<ShaderMaterial> _fieldMaterials = new();
    private readonly Dictionary<int, Palette> _fadedPalettes = new();
    // Give each battle unit its actor Sprite2D and settled image.
    private readonly Dictionary<int, UnitSprite> _units = new();
    /// <summary>
    /// Each distinct tuple of stride, G and D gets its own texture slot.
    /// </summary>
    private readonly Dictionary<(int Stride, int G, int D), Texture2D> _frames = new();
    (int X, int Y) _targetSent = (-1, -1);
    public string StartNote { get; set; } = "";
    /// <summary>
    /// True only when the combatant's Index equals the actor index held by _view.
    /// </summary>
    bool IsActor(Combatant c) => c.Index == _view.Actor;
    /// <summary>
    /// Starts as an empty array rather than null, as does the highlight list in _gateKey.
    /// </summary>
    private IReadOnlyList<CellHighlight> _gatedHighlights = System.Array.Empty<CellHighlight>();
    (bool Open, IReadOnlyList<CellHighlight> Highlights) _gateKey = (false, System.Array.Empty<CellHighlight>());

    private int _lastActor = -1;
    private int _focusActor = -1;

    private int _flightShots = -1;
    private readonly Dictionary<int, string> _facingLogged = new();
    private readonly Dictionary<int, int> _entitySprite = new();
    private int _cutBlink = 20;
    /// <summary>
    /// A fixed seed makes the random blink sequence repeat identically on every run.
    /// </summary>
    private readonly System.Random _cutBlinkRandom = new(1524);
    private readonly Dictionary<int, (int X, int Y)> _cutPlaced = new();
    private readonly Dictionary<string, ImageTexture> _fieldSprites = new();
    private int _minimapSerial = -1;
    private int _minimapClosing = -1;
    private readonly Dictionary<int, Image> _dimmedPalettes = new();
    private int _suspendSerial = -1;
    private readonly Dictionary<int, ImageTexture> _suspendTextures = new();
    private readonly Dictionary<string, ImageTexture> _windowTextures = new();

    /// <summary>
    /// Each switch is read once when the type is initialized, so changing the variable later has no
    /// effect, and only the exact string "1" turns it on.
    /// </summary>
    static readonly bool BattlefieldLog = System.Environment
.GetEnvironmentVariable(
"SF2_BATTLEFIELD_LOG") == "1";
    static readonly bool SceneLog = System.Environment
.GetEnvironmentVariable(
"SF2_SCENE_LOG") == "1";
    static readonly bool PadLog = System.Environment.GetEnvironmentVariable("SF2_PAD_LOG") == "1";
    static readonly bool FacingLog = System.Environment
.GetEnvironmentVariable(
"SF2_FACING_LOG") == "1";
    /// <summary>
    /// Steer values go Right 0, Up 1, Left 2, Down 3, running counterclockwise from Right.
    /// </summary>
    static readonly (PadDirections Flag, int Steer)[] Directions =
    {
        (PadDirections.Up, 1), (PadDirections.Down, 3),
        (PadDirections.Left, 2), (PadDirections.Right, 0),
    };

    #region cutscene art
    static readonly bool CutsceneLog = System.Environment.GetEnvironmentVariable(
"SF2_CUTSCENE_LOG") == "1";

    /// <summary>
    /// Both portrait places are computed once from the same call, with false for the left side and
    /// true for the right.
    /// </summary>
    static readonly ((int X, int Y) Expression, (int X, int Y) Arms)
        CutscenePortraitLeft = FieldWindowPlaces.SpeakerPortrait(false);
    static readonly ((int X, int Y) Expression, (int X, int Y) Arms)
        CutscenePortraitRight = FieldWindowPlaces.SpeakerPortrait(true);
    static readonly (int Column, int Gap, int TopTile, int Width)[] SettingsBoxes =
        {
            (100, 164, 8, 2),
            (68, 196, 0, 3),
            (92, 196, 2, 2),
            (108, 196, 2, 3),
        };
    /// <summary>
    /// Pieces that share a source position differ only by flip flags and gap, and those gaps add up
    /// to 248, mirrored around 124: 100 and 148 here, and 76 and 172 or 95 and 153 in the radius 2
    /// table.
    /// </summary>
    static readonly (int Sx, int Sy, bool Fx, bool Fy, int Gap)[] CursorRadius1 =
    {
        (86, 1680, false, false, 124), (116, 1696, false, false, 100),
        (146, 1680, false, true, 124), (116, 1696, true,  false, 148)
    };
    /// <summary>
    /// Eight pieces against four in the radius 1 table, with the two pairs at 1712 adding diagonal
    /// corners.
    /// </summary>
    static readonly (int Sx, int Sy, bool Fx, bool Fy, int Gap)[] CursorRadius2 =
    {
        (62,  1680, false, false, 124), (116, 1696, false, false, 76),
        (170, 1680, false, true, 124),  (116, 1696, true,  false, 172),
        (86,  1712, false, false, 95),  (86,  1712, true,  false, 153),
        (146, 1712, false, true, 95),   (146, 1712, true,  true, 153)
    };
    #endregion

    #region neutral sprites
    readonly List<Neutral> _neutrals = new();
    /// <summary>
    /// Ties a neutral entity and its state to the Sprite2D that draws it.
    /// </summary>
    sealed record Neutral(
        NeutralBattleEntity Entity, NeutralEntityState State, Sprite2D Node);
    /// <summary>
    /// Moving and idle variants of the same sprite, G and D get separate slots.
    /// </summary>
    readonly Dictionary<(int Sprite, int G, int D, bool Moving, bool Idle), Texture2D>
        _neutralFrames = new();
    #endregion

    #region enemy specials
    readonly Dictionary<int, ImageTexture> _pulsePalettes = new();
    int _pulseStep = int.MinValue;

    #endregion

    int _sceneSerial = -1;
    #region victory cutscene

    // One 256x224 image is the scene's whole picture layer.
    sealed class SceneArt
    {
        public ImageTexture Picture;
        public DialoguePage Page;
        public int PageLevel;
        public ImageTexture Dialogue;
        /// <summary>
        /// 256 * 224 * 3 = 172,032 bytes, one byte per channel, matching the Rgb8 image below.
        /// </summary>
        public readonly byte[] Rgb = new byte[256 * 224 * 3];
        public readonly Image Image = Image.CreateEmpty(256, 224, false, Image.Format.Rgb8);
    }

    readonly record struct ItemPlace(int Icon, string Name, bool Equipped, bool IsNothing);

    #endregion

    int _selD6 = 30;
    string _note = "";
    int _dropSlot = -1;
    int _menuDepth = -1;
    readonly Dictionary<int, (ShaderMaterial, Texture2D, Texture2D)> _specials = new();
    readonly WindowSlides _slides = new();
    int _hideCursorWait = -1;
    bool _cursorCold = true;
    int _targetFocus = -1;
    /// <summary>
    /// Carries no state, and as a fresh object it compares equal only to itself.
    /// </summary>
    readonly object _tapOwner = new();
}
