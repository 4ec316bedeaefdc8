using System.Collections.Immutable;
using Godot;
using SF2.Core.Data.Graphics;
using SF2.Core.Game;
using SF2.Core.Text;
using SF2.Host.Battle;
using SF2.Host.Services;

namespace SF2.Host;

/// <summary>
/// A screen that types the game's lines into the dialogue window a step a tick — the camp, the
/// services, the field menu and the witch's screen: the line being typed, its steps and the page
/// on show, the dialogue window's picture, and the cache of the pictures the screen draws.
/// </summary>
public abstract partial class DialogueScreen : Node2D
{
    private readonly Dictionary<string, ImageTexture> _textures = new();
    /// <summary>The game's graphics and text the screen draws from.</summary>
    protected RomContent _content = null!;
    /// <summary>The frames the screen has run.</summary>
    protected long _tick;
    /// <summary>The line being typed; null when none is.</summary>
    protected MessageShown? _message;
    /// <summary>The dialogue window the lines are typed into; null while it is down.</summary>
    protected DialogueWindow? _dialogue;
    /// <summary>The typing steps of the line.</summary>
    protected ImmutableArray<TypeStep> _steps;
    /// <summary>The step reached; -1 before the first.</summary>
    protected int _stepIndex = -1;
    /// <summary>Ticks the step reached still holds.</summary>
    protected int _wait;
    /// <summary>The typing is held at a button wait.</summary>
    protected bool _waitForButton;
    /// The page the typewriter is on.
    protected DialoguePage? _page;

    /// <summary>A step of the line is being typed: not past the last, not held at a button wait.</summary>
    protected bool Typing => _stepIndex >= 0 && _stepIndex < _steps.Length && !_waitForButton;
    /// <summary>The windows' palette.</summary>
    protected Palette UiPalette => _content.SpritePalette;
    /// <summary>The windows' tiles.</summary>
    protected BattleUiGraphics Ui => _content.Ui;

    /// <summary>The text runs on without waiting for a button (the screen's AutoText).</summary>
    protected abstract bool AutoTyping { get; }

    /// <summary>The <see cref="Perf"/> counter that times the making of a picture; null for none.</summary>
    protected virtual string? TextureTiming => null;

    /// <summary>The picture cached under <paramref name="key"/>, made by <paramref name="build"/> the first time.</summary>
    protected ImageTexture Texture(string key, Func<ImageTexture> build)
    {
        if (!_textures.TryGetValue(key, out var texture))
        {
            // At more than 300 textures the whole cache is dropped before the new one is added,
            // rather than evicting single entries.
            if (_textures.Count > 300) _textures.Clear();
            var start = Perf.Start();
            _textures[key] = texture = build();
            if (TextureTiming is { } counter) Perf.End(counter, start);
        }
        return texture;
    }

    /// <summary>
    /// The names a line's codes fill in: the message's two names and number, <paramref name="combatant"/>
    /// for a fighter's name, the spell, item and class names from the game's tables, and
    /// <paramref name="leader"/>.
    /// </summary>
    protected DialogueArguments Arguments(MessageShown message, Func<int, string> combatant, string leader)
    {
        var data = _content.BattleData;
        return new DialogueArguments(
            message.Names.Count > 0 ? message.Names[0] : 0,
            message.Names.Count > 1 ? message.Names[1] : 0,
            (int)message.Number.GetValueOrDefault(),
            combatant,
            spell => spell < 0 || spell >= data.Spells.Names.Length ? "" : data.Spells.Names[spell],
            item => data.Items[item & 127].Name.Replace('\r', ' ').Replace('\n', ' '),
            cls => cls >= 0 && cls < _content.ClassNames.Count ? _content.ClassNames[cls] : "",
            leader,
            message.Names);
    }

    /// <summary>
    /// Starts typing <paramref name="message"/>'s line at <paramref name="speed"/>, into the
    /// dialogue window up (a new one when it is down).
    /// </summary>
    protected void TypeLine(MessageShown message, DialogueArguments arguments, int speed)
    {
        var text = _content.Text;
        _dialogue ??= new DialogueWindow(text.SymbolMap, text.Font, 3);
        // The current page is taken before typing starts, so the old text stays drawn until the
        // first step of the new line arrives.
        var page = _dialogue.Current;
        _steps = _dialogue.Type(text.String(message.Line), arguments, speed);
        _stepIndex = -1;
        _wait = 0;
        _waitForButton = false;
        _page = page;
        _message = message;
    }

    /// <summary>Types the line a step a tick; a button wait holds it until a press.</summary>
    protected virtual void TickMessage()
    {
        if (_message is null) return;
        if (_stepIndex >= 0 && _stepIndex < _steps.Length)
        {
            var step = _steps[_stepIndex];
            if (step.Kind == TypeKind.WaitForButton)
            {
                _waitForButton = true;
                // AutoText passes through button waits and frame delays in the same tick, so a
                // script never stalls on text.
                if (!AutoTyping) return;
                _waitForButton = false;
            }
            else if (_wait > 0)
            {
                if (!AutoTyping)
                {
                    _wait--;
                    return;
                }
                _wait = 0;
            }
        }
        // Past the last step the message ends but the last page stays in _page, so the dialogue
        // window keeps showing the finished text until something clears it.
        if (++_stepIndex >= _steps.Length)
        {
            EndMessage();
            return;
        }
        var next = _steps[_stepIndex];
        _page = next.Page;
        Typewriter.Bleeps(next);
        // A step holds the typewriter for its wait plus the tick that reached it. A glyph of 2
        // frames stays 3 ticks and any other step of 2 frames stays 2. The floor of 0 keeps a
        // zero-frame step to a single tick.
        _wait = next.Kind == TypeKind.WaitForButton
            ? 0
            : Math.Max(0, next.Frames - 1 + (next.Kind == TypeKind.Glyph ? 1 : 0));
        if (next.Kind == TypeKind.WaitForButton) _waitForButton = true;
    }

    /// <summary>Ends the line; its last page stays up until something clears it.</summary>
    protected virtual void EndMessage()
    {
        _message = null;
        _stepIndex = -1;
        _waitForButton = false;
        _page = _steps.Length > 0 ? _steps[^1].Page : null;
    }

    /// <summary>
    /// A press on the line up: at a button wait (or on a line of no step) it ends the line, else it
    /// jumps to the last step. Finishing the typing so, a second press is needed to close.
    /// </summary>
    protected virtual void PressMessage(Command command)
    {
        if (command is not (Command.Confirm or Command.Info or Command.Cancel) || _message is null) return;
        if (_waitForButton || _steps.Length == 0)
        {
            EndMessage();
            return;
        }
        _wait = 0;
        // Landing on the last step lets the next tick end the message, or stop again if that
        // step is itself a button wait.
        _stepIndex = _steps.Length - 1;
        _page = _steps[_steps.Length - 1].Page;
    }

    /// <summary>The dialogue window with <paramref name="page"/>'s text in it.</summary>
    protected ImageTexture DialogueImage(DialoguePage page)
    {
        var window = new TileWindow(ServiceWindows.DialogueWidth, ServiceWindows.DialogueHeight);
        window.Frame();
        var image = window.Render(Ui, UiPalette, null).GetImage();
        var (red, green, blue) = UiPalette[15].ToRgb8();
        // The inner area is 216 by 48 pixels, the 29-by-8 tile window less its one-tile frame. It
        // is filled with colour 15 before the 216-by-32 text raster goes in at (8,8).
        for (var y = 8; y < 56; y++)
            for (var x = 8; x < 224; x++)
                image.SetPixel(x, y, Color.Color8(red, green, blue, 255));
        var pixels = DialogueLayout.Rasterize(page, _content.Text.Font, 3);
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 216; x++)
            {
                var (r, g, b) = UiPalette[pixels[y * 216 + x]].ToRgb8();
                image.SetPixel(8 + x, 8 + y, Color.Color8(r, g, b, 255));
            }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>A key that tells <paramref name="page"/>'s text from any other.</summary>
    protected static string PageSignature(DialoguePage page) =>
        string.Join("/", page.Lines.Select(line => string.Concat(line.Select(glyph => $"{glyph.Symbol}@{glyph.X},"))));
}
