/*
 * Holds the field script player's per-instance state, such as slot presence, sprite overrides,
 * queued script events, per-slot motion and tint records, fade steps and window slides, plus small
 * helpers that format cells, test saved flags and read layout and actor data.
 */
using System.Collections.Generic;
using Godot;
using SF2.Core.Battle;
using SF2.Core.Data.Graphics;
using SF2.Core.Field;
using SF2.Core.Game;
using SF2.Core.Graphics;
using SF2.Core.Script;
using SF2.Core.Sound;
using SF2.Host.Battle;

namespace SF2.Host.Field;

public sealed partial class FieldScriptPlayer : Node2D, ICutsceneStage, IGameFrameTick
{
    private bool?[] _presence = System.Array.Empty<bool?>();
    private readonly Dictionary<int, int> _named = new();
    private readonly Dictionary<int, int> _spriteOverrides = new();

    public bool AutoAnswer { get; set; } = true;

    private readonly WindowSlides _slides = new();
    private readonly Dictionary<string, ImageTexture> _textures = new();
    private readonly List<ScriptEvent> _all = new();
    private readonly List<(string Name, int Frame)> _effectShotsPending = new();
    private readonly Queue<int> _fadeSteps = new();

    public bool EntityInterrupt { get; set; } = true;

    private readonly Queue<ScriptEvent> _queued = new();
    private int _waitSlot = -1;
    private int _waitIndex = -1;
    private readonly Dictionary<int, SlotMotion> _motions = new();
    private readonly SlotMotion _ignored = new() { Slot = -1 };
    private readonly Dictionary<int, Color> _tints = new();
    private int _blink = 20;
    private readonly System.Random _blinkRandom = new(1526);
    private bool _running = true;
    private readonly PressGate _yesGate = new();
    private int _actorsMap = -1;
    private readonly Dictionary<int, FieldEntity> _declaredRows = new();

    /// <summary>
    /// Formats a cell as "column,row", so (3, 5) gives "3,5", and gives "-" when there is no cell.
    /// </summary>
    internal static string CellText((int, int)? cell) =>
        cell is { } value ? $"{value.Item1},{value.Item2}" : "-";

    /// <summary>
    /// Linear search of the saved flag list; IndexOf returns -1 when the flag is absent, so absent
    /// flags read as unset.
    /// </summary>
    private bool FlagSet(int flag) => System.Array.IndexOf(_state.Saved.SetFlags, flag) >= 0;

    private MapCellInfo LayoutCell(int index)
    {
        return _field.Layout[index];
    }

    private (int Column, int Row) RaisedStart()
    {
        var area = _field.Area;
        // With no area loaded, the raised layer start falls back to column 0, row 0.
        return area?.RaisedLayerStart() ?? (0, 0);
    }

    private void PlaySoundWord(int word) => PlayScriptSound(SoundCommand.FromWord(word));

    private bool SlotRunsLoop(int s) => _actors.RunsLoop(s);

    private bool SlotHeld(int s) => _actors.IsHeld(s);

    /// <summary>
    /// Mutable per-slot record that tracks offset, jiggle, tint and flash progress; each effect
    /// pairs a frame count with an age counter.
    /// </summary>
    private sealed class SlotMotion
    {
        public int Slot;
        public int OffsetX;
        public int OffsetY;
        public int JiggleFrames;
        public int JiggleAge;
        public bool JiggleVertical;
        public FieldScriptPlayer.JiggleMode JiggleMode;
        public Color TintFrom;
        public int TintFrames;
        public int TintAge;
        public int FlashFrames;
        public int FlashAge;
        /// <summary>
        /// The tint target defaults to white while every other field starts at zero or false.
        /// </summary>
        public Color TintTo = Colors.White;
    }
}
