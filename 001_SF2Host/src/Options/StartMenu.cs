/*
 * A Godot node that runs a two-page menu on the game's frame tick: a mode list that reports the
 * player's choice through callbacks, and an options page that edits the shared HostOptions and
 * saves each change at once. GameFrame reads the pad every frame, turns a held Start into Confirm
 * only after it has been released, and hands commands to the current page's handler. Handlers move
 * cursors, play sound words and set a dirty flag, and the flag makes the draw node repaint.
 * Drawing renders tile windows into textures cached under keys built from what they show. Setup
 * must run before the first frame, because GameFrame dereferences the draw node it creates.
 */
using System.Linq;
using SF2.Core.Data.Graphics;
using SF2.Core.Sound;
using SF2.Host.Audio;
using SF2.Host.Battle;
using Godot;

namespace SF2.Host.Options;

/// <summary>
/// The start menu: STORY / MARATHON / OPTIONS, and the OPTIONS page, which sets the pacing, the screen, and the sound.
///
/// Up/Down to move, C or Start to choose, B back.
/// </summary>
public partial class StartMenu : Node2D, IGameFrameTick
{
    /// <summary>
    /// The view size in pixels, used for the black backdrop and for placing windows against the
    /// bottom edge.
    /// </summary>
    private const int ViewWidth = 256;
    private const int ViewHeight = 224;
    /// <summary>
    /// The wrap width in characters; it fits inside a 30-wide framed window, since 30 minus the two
    /// frame columns is 28.
    /// </summary>
    private const int DescriptionWidth = 28;

    /// <summary>
    /// The order is load-bearing: index 0 is the only entry reported as story, and index 2 is
    /// hard-coded as the way into the options page.
    /// </summary>
    private static readonly (string Label, string Help)[] ModeEntries =
    [
        ("STORY", "The game from the beginning: the field, the towns and their scenes."),
        ("MARATHON", "The battles back to back, with the camp between them."),
        ("OPTIONS", "Sprint, frame pacing, screen, sound and touch controls."),
    ];

    private RomContent? _content;
    private StartMenu.Page _page = Page.Mode;
    private int _cursor;
    private int _optionCursor;
    private Node2D? _hud;
    /// <summary>
    /// Rendered windows keyed by everything they display, so an unchanged page draws from the cache
    /// instead of re-rendering.
    /// </summary>
    private readonly Dictionary<string, ImageTexture> _textures = [];
    /// <summary>
    /// Starts true so the first frame queues a paint.
    /// </summary>
    private bool _dirty = true;

    /// <summary>
    /// Start only counts once the player has RELEASED it since entering the menu. The title screen hands this menu off on the same
    /// PRESS, so Start was already held. A Start read as confirm there skipped the whole menu.
    /// </summary>
    private bool _startArmed;

    /// <summary>
    /// Receives true for STORY and false for MARATHON; OPTIONS never reaches it.
    /// </summary>
    public Action<bool>? OnChoose { get; set; }
    public Action? OnBack { get; set; }
    public Action<OptionKey>? OnChanged { get; set; }
    public AudioService? Audio { get; set; }

    /// <summary><c>storyCursor</c>: put the cursor on STORY; otherwise it starts on MARATHON.</summary>
    public void Setup(RomContent content, bool storyCursor)
    {
        _content = content;
        // Index 0 is STORY and 1 is MARATHON.
        _cursor = storyCursor ? 0 : 1;

        // Draws the menu on canvas layer 12, above any layer with a lower number.
        var layer = new CanvasLayer { Layer = 12 };
        _hud = new DrawNode { OnDraw = DrawPage };
        layer.AddChild(_hud);
        AddChild(layer);
        GD.Print($"SF2 menu: the mode menu (STORY / MARATHON / OPTIONS), cursor on {ModeEntries[_cursor].Label}.");
    }

    /// <summary>
    /// The menu keeps no pending work, so it always reports ready, settled and not busy.
    /// </summary>
    public bool InputReady => true;
    public bool Settled => true;
    public bool Busy => false;

    /// <summary>The page on screen.</summary>
    public string PageName => _page.ToString();

    private void Sound(int word) => Audio?.Play(SoundCommand.FromWord(word));

    private BattleUiGraphics Ui => _content!.Ui;
    private Palette UiPalette => _content!.SpritePalette;

    /// <summary>
    /// Read again on every use, so the row list follows the current platform.
    /// </summary>
    private static IReadOnlyList<OptionKey> Rows => OptionsState.Rows(HostOptions.Platform);

    public void GameFrame()
    {
        var start = (PadInput.Pad.Current & PadButtons.Start) != 0;
        if (!PadInput.StartHeld)
        {
            _startArmed = true;          // the press that entered the mode screen does not count
        }

        // A pad command takes priority; Start counts as Confirm only on frames that bring no other
        // command.
        if (PadInput.Pad.Command is { } command)
        {
            Press(command);
        }
        else if (start && _startArmed)
        {
            Press(Command.Confirm);
        }
        if (_dirty)
        {
            // DrawPage clears the flag, so a redraw is queued once per change rather than every
            // frame.
            _hud!.QueueRedraw();
        }
    }

    private void Press(Command command)
    {
        if (_page == Page.Mode)
        {
            PressMode(command);
        }
        else
        {
            PressOptions(command);
        }
    }

    private void PressMode(Command command)
    {
        switch (command)
        {
            // Wraps around: with three entries, Up from 0 gives (0 + 3 - 1) % 3 = 2, which is
            // OPTIONS.
            case Command.Up:    _cursor = (_cursor + ModeEntries.Length - 1) % ModeEntries.Length; Sound(0x42); _dirty = true; break;
            case Command.Down:  _cursor = (_cursor + 1) % ModeEntries.Length; Sound(0x42); _dirty = true; break;
            case Command.Confirm:
            case Command.Info:
                Sound(0x43);
                // Only index 2 opens the options page; any other index is a mode choice, and only
                // index 0 passes true.
                if (_cursor == 2)
                {
                    _page = Page.Options;
                    _optionCursor = 0;
                    _dirty = true;
                    GD.Print($"SF2 menu: the options screen ({HostOptions.Describe()}).");
                }
                else
                {
                    GD.Print($"SF2 menu: chose {ModeEntries[_cursor].Label.ToLowerInvariant()}.");
                    OnChoose?.Invoke(_cursor == 0);
                }
                break;
            case Command.Cancel:
                Sound(0x43);
                GD.Print("SF2 menu: back to the title.");
                OnBack?.Invoke();
                break;
        }
    }

    private void PressOptions(Command command)
    {
        var rows = Rows;
        switch (command)
        {
            case Command.Up:
                _optionCursor = (_optionCursor + rows.Count - 1) % rows.Count;
                Sound(0x42); _dirty = true;
                break;
            case Command.Down:
                _optionCursor = (_optionCursor + 1) % rows.Count;
                Sound(0x42); _dirty = true;
                break;
            case Command.Left:
                Change(rows[_optionCursor], -1);
                break;
            case Command.Right:
            // Right, Confirm and Info all step the value forward; only Left steps it back.
            case Command.Confirm:
            case Command.Info:
                Change(rows[_optionCursor], +1);
                break;
            case Command.Cancel:
                Sound(0x43);
                _page = Page.Mode;
                // Going back puts the cursor on OPTIONS, the entry that opened the page.
                _cursor = 2;
                _dirty = true;
                GD.Print("SF2 menu: back to the mode menu.");
                break;
        }
    }

    private void Change(OptionKey key, int delta)
    {
        // Checked before the state is touched, so under fullscreen the scale is neither changed
        // nor saved.
        if (key == OptionKey.WindowScale && HostOptions.State.Fullscreen)
        {
            Sound(0x44);   // window scale does nothing under fullscreen: say so instead of silently ignoring it
            return;
        }
        var state = HostOptions.State;
        var definition = OptionsState.DefOf(key);
        // A refused change plays the error sound only for options that clamp; for any other option
        // the code continues with the move sound, the save and the log line.
        if (!state.Change(key, delta, HostOptions.Platform) && definition.Clamps)
        {
            Sound(0x44);
            return;
        }
        Sound(0x42);
        // Saves on every accepted change; the log line says whether HostOptions keeps a file for
        // this run.
        HostOptions.Save();
        _dirty = true;
        GD.Print($"SF2 options: {definition.Name} = {definition.Tokens[state.Get(key)]}" +
                 $"{(HostOptions.Persists ? " (saved)" : " (this run; a fixed-fps run keeps no file)")}.");
        OnChanged?.Invoke(key);
    }

    // -------------------------------------------------------------- drawing

    private void DrawPage(CanvasItem canvas)
    {
        // Cleared before drawing, so only a change made later triggers another redraw.
        _dirty = false;
        if (_page == Page.Mode)
        {
            DrawMode(canvas);
        }
        else
        {
            DrawOptions(canvas);
        }
    }

    private ImageTexture Cached(string key, Func<TileWindow> build)
    {
        if (_textures.TryGetValue(key, out var texture))
        {
            return texture;
        }
        // The cache is dropped whole rather than trimmed, so it never holds more than 65 textures.
        if (_textures.Count > 64)
        {
            _textures.Clear();
        }
        return _textures[key] = build().Render(Ui, UiPalette);
    }

    /// <summary>A framed window of text lines, at least <c>minLines</c> tall.</summary>
    private ImageTexture Describe(string key, IReadOnlyList<string> lines, int minLines)
    {
        return Cached(key, () =>
        {
            // The height adds two rows for the frame and pads short text: two lines with minLines
            // 3 give a window five rows high.
            var tw = new TileWindow(30, Math.Max(lines.Count, minLines) + 2);
            tw.Frame();
            for (var i = 0; i < lines.Count; i++)
            {
                RomText.Write(tw, 1, 1 + i, lines[i]);
            }
            return tw;
        });
    }

    private void DrawMode(CanvasItem canvas)
    {
        // The key carries the cursor because the highlighted entry changes the image.
        var texture = Cached($"mode|{_cursor}", () =>
        {
            var tw = new TileWindow(12, ModeEntries.Length + 2);
            tw.Frame();
            for (var i = 0; i < ModeEntries.Length; i++)
            {
                RomText.Write(tw, 2, 1 + i, ModeEntries[i].Label, orange: i == _cursor);
            }
            return tw;
        });
        canvas.DrawTexture(texture, new Vector2(80, 120));

        // What the entry DOES.
        var lines = new List<string>(OptionsText.Wrap(ModeEntries[_cursor].Help, DescriptionWidth)) { "C or Start: choose" + "   B: back" };
        // The help text depends only on the entry, so the cursor alone keys it.
        var note = Describe($"modetext|{_cursor}", lines, 3);
        // Bottom-aligned with an 8-pixel margin: a texture 40 pixels high lands at y = 224 - 40 -
        // 8 = 176.
        canvas.DrawTexture(note, new Vector2(8, ViewHeight - note.GetHeight() - 8));
    }

    private static string ValueText(OptionKey key)
    {
        var state = HostOptions.State;
        // Under fullscreen the scale shows a placeholder instead of a number, matching the refusal
        // in Change.
        if (key == OptionKey.WindowScale && state.Fullscreen)
        {
            return "(fullscreen)";
        }
        return state.Text(key);
    }

    // the whole description, rewrapped at the menu's width; for pacing also what the display measures.
    private static IReadOnlyList<string> OptionLines(OptionKey key)
    {
        // The description parts are joined with spaces before wrapping, so they reflow as a single
        // paragraph.
        var lines = new List<string>(OptionsText.Wrap(string.Join(" ", OptionsState.DefOf(key).Description), DescriptionWidth));
        if (key == OptionKey.Pacing)
        {
            // Falls back to 0 when no clock is running; the Refresh and AutoChoice texts are then
            // built from that 0.
            var display = GameClock.Current?.DisplayHz ?? 0;
            lines.Add($"Your display: {OptionsText.Refresh(display)}");
            lines.Add($"Auto: {OptionsText.AutoChoice(display)}");
            if (GameClock.Current is { } clock)
            {
                lines.AddRange(OptionsText.Wrap($"Now: {clock.Describe()}", DescriptionWidth));
            }
            // The lock warning appears only while pacing is set to Vsync.
            if (HostOptions.State.Pacing == PacingMode.Vsync)
            {
                if (OptionsText.LockWarning(display) is { } warning)
                {
                    lines.AddRange(OptionsText.Wrap(warning, DescriptionWidth));
                }
            }
        }
        if (HostOptions.State.Flagged(key))
        {
            lines.Add("(set on the command line)");
        }
        return lines;
    }

    private void DrawOptions(CanvasItem canvas)
    {
        canvas.DrawRect(new Rect2(0, 0, ViewWidth, ViewHeight), Colors.Black);

        var rows = Rows;
        // Every row's value text goes into the cache key, so a change to any value produces a new
        // texture.
        var signature = string.Join("|", rows.Select(ValueText));
        var window = Cached($"options|{_optionCursor}|{signature}", () =>
        {
            var tw = new TileWindow(30, rows.Count + 2);
            tw.Frame();
            for (var row = 0; row < rows.Count; row++)
            {
                var selected = row == _optionCursor;
                // Labels start at column 1 and values at column 14 of the same row.
                RomText.Write(tw, 1, 1 + row, OptionsState.DefOf(rows[row]).Label, selected);
                RomText.Write(tw, 14, 1 + row, ValueText(rows[row]), selected);
            }
            return tw;
        });
        canvas.DrawTexture(window, new Vector2(8, 8));

        var key = rows[_optionCursor];
        var descriptionLines = OptionLines(key);
        // The key holds the full text, because the pacing lines change with the clock and the
        // display even when the option does not.
        var description = Describe($"optiontext|{key}|{string.Join("|", descriptionLines)}", descriptionLines, 6);
        // The offset is the 8-pixel top margin plus rows.Count + 2 rows of 8 pixels, directly
        // below the options window.
        canvas.DrawTexture(description, new Vector2(8, (rows.Count + 3) * 8));

        // Placed 40 pixels above the bottom edge, at y = 184.
        canvas.DrawTexture(Describe("optionhint", ["Up/Down: choose  B: back", "Left/Right, C, Start: change"], 2), new Vector2(8, ViewHeight - 4 * 8 - 8));
    }

    private enum Page
    {
        Mode,
        Options,
    }
}
