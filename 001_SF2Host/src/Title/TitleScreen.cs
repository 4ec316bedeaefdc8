using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Godot;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Host.Battle;

namespace SF2.Host.Title;

/// <summary>
/// The game's own first screen, laid out from the data the game ships: the title's plane and
/// sprites drawn by priority, with its palettes faded in from black, waiting for Start.
/// </summary>
public partial class TitleScreen : Node2D, IGameFrameTick
{
    /// <summary>
    /// 256 by 224 is 32 columns by 28 rows of 8-pixel tiles, the bounds PlaneA walks.
    /// </summary>
    private const int ViewWidth = 256, ViewHeight = 224;

    /// <summary>
    /// By frame 640 every fade has finished (the last reaches full at frame 173); the blink phase
    /// is counted from that same frame.
    /// </summary>
    public const int AtRestFrame = 640;
    public const int BlinkStartFrame = 640;

    public Action OnStart { get; set; }

    public bool MenuUp => _started;

    public void Resume()
    {
        // The title is up and waiting for Start again.
        _started = false;
        // Disarmed so a Start still held on returning does not start again at once; it must be let
        // go first.
        _startArmed = false;
    }

    public bool InputReady => true;
    public bool Settled => true;
    public bool Busy => false;
    public bool AtRest => _frame >= AtRestFrame;
    public bool BlinkHidden => AtRest && TitleScreenGraphics.BlinkHidden(_frame - BlinkStartFrame);

    /// <summary>Held until the player has let go and pressed Start again.</summary>
    private bool _started;
    private bool _startArmed;

    private long _frame;
    private Node2D _hud;
    private RomContent _content;
    private readonly Dictionary<(bool, int, int, int), ImageTexture> _textures = [];

    /// <summary>
    /// Builds the black backdrop and the layer the title picture is drawn on.
    /// </summary>
    public void Setup(RomContent content)
    {
        _content = content;
        var black = new DrawNode
        {
            ZIndex = -10,
            OnDraw = canvas => canvas.DrawRect(new Rect2(0, 0, ViewWidth, ViewHeight), Colors.Black, true),
        };
        AddChild(black);

        var layer = new CanvasLayer { Layer = 10 };
        _hud = new DrawNode { OnDraw = DrawPicture };
        layer.AddChild(_hud);
        AddChild(layer);
        GD.Print("SF2 title: the ROM's title screen (press Start).");
    }

    public void GameFrame()
    {
        _frame++;
        // Start counts only as a fresh press: a frame with it released arms it, so holding it from
        // before the screen does nothing.
        if (!PadInput.StartHeld)
        {
            _startArmed = true;
        }
        else if (_startArmed && !_started)
        {
            _started = true;
            OnStart?.Invoke();
        }
        if (!_started && PadInput.Command is { } command && PadInput.Scripted && command is Command.Confirm or Command.Info)
        {
            Press(command);
        }
        _hud?.QueueRedraw();
    }

    /// <summary>The scripted way in: the same presses the window takes from the keyboard.</summary>
    public void Press(Command command)
    {
        if (command is Command.Confirm or Command.Info && !_started)
        {
            _started = true;
            OnStart?.Invoke();
        }
    }
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventScreenTouch { Pressed: true } ||
            @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // Every tap or left click is consumed, even after the start, so none reaches the nodes
            // beneath.
            GetViewport().SetInputAsHandled();
            if (!_started)
            {
                _started = true;
                OnStart?.Invoke();
            }
        }
    }

    private void DrawPicture(CanvasItem canvas)
    {
        var texture = Image();
        canvas.DrawTexture(texture, new Vector2(0, 0));
    }

    private ImageTexture Image()
    {
        var light = Step(_frame, 0);
        var planets = Step(_frame, 100);
        var type = Step(_frame, 152);
        // While the menu is up, or the prompt is blinked off, its row is not drawn.
        var title = BlinkHidden || MenuUp;
        // One texture per combination of prompt visibility and the three fade steps; once the
        // fades end, only the two blink states recur.
        if (_textures.TryGetValue((title, light, planets, type), out var cached))
        {
            return cached;
        }
        // Past 32 textures the whole cache is dropped rather than trimmed, which keeps it bounded.
        if (_textures.Count > 32)
        {
            _textures.Clear();
        }

        var tiles = _content.Title;
        int w = ViewWidth, h = ViewHeight;
        var image = Godot.Image.CreateEmpty(w, h, false, Godot.Image.Format.Rgba8);
        image.Fill(Colors.Black);

        var lit = new Palette[4];

        void Blit(MapTile tile, int x0, int y0)
        {
            // Tile indexes outside the tile set are skipped.
            if (tile.TileIndex < 0 || tile.TileIndex >= tiles.Tiles.TileCount)
            {
                return;
            }
            var pixels = tiles.Tiles.Tile(tile.TileIndex);
            var palette = lit[tile.Palette];
            for (var bx = 0; bx < 8; bx++)
            {
                for (var by = 0; by < 8; by++)
                {
                    var sx = tile.HFlip ? 7 - by : by;
                    var sy = tile.VFlip ? 7 - bx : bx;
                    var index = pixels[sy * 8 + sx];
                    if (index == 0)
                    {
                        continue; // color 0 is transparent
                    }
                    var hp = x0 + by;
                    var hz = y0 + bx;
                    // Sprites may sit partly off-screen; only their visible pixels are written.
                    if (hp < 0 || hz < 0 || hp >= w || hz >= h)
                    {
                        continue;
                    }
                    var color = palette[index];
                    var (r, g, b) = color.ToRgb8();
                    image.SetPixel(hp, hz, Color.Color8(r, g, b));
                }
            }
        }

        // Each palette fades in from black on its own schedule.
        for (var i = 0; i < 4; i++)
        {
            // Palettes 2 and 3 both take the type step.
            var pair = i == 0 ? light : i == 1 ? planets : type;
            lit[i] = FadeTable.Fade(tiles.Palettes[i], pair);
        }

        // The plane by priority: low tiles first, the sprites, then the high tiles on top.
        void PlaneA(bool high)
        {
            for (var row = 0; row < 28; row++)
            {
                if (title && row == 18)
                {
                    continue;
                }
                for (var column = 0; column < 32; column++)
                {
                    var t = tiles.Plane[row * 32 + column];
                    if (t.Priority != high)
                    {
                        continue;
                    }
                    Blit(tiles.Plane[row * 32 + column], column * 8, row * 8);
                }
            }
        }
        // Order matters: each Blit overwrites earlier pixels, so low plane, low sprites, high
        // sprites and high plane stack in that order.
        PlaneA(false);

        foreach (var sprite in tiles.Sprites)
        {
            if (!sprite.Priority)
            {
                Blit(sprite.Tile, sprite.X, sprite.Y);
            }
        }
        foreach (var sprite in tiles.Sprites)
        {
            if (sprite.Priority)
            {
                Blit(sprite.Tile, sprite.X, sprite.Y);
            }
        }

        PlaneA(true);

        var texture = ImageTexture.CreateFromImage(image);
        _textures[(title, light, planets, type)] = texture;
        return texture;
    }

    /// <summary>The fade step at a frame: fully dark before <paramref name="start"/>, then one step every three frames up to full.</summary>
    private static int Step(long frame, int start)
    {
        // Example with start 100: frame 100 gives -7, frame 109 gives -4, frame 121 reaches 0, and
        // it stays clamped at 0 after that.
        return frame < start
            ? -7
            : System.Math.Clamp(-7 + (int)((frame - start) / 3), -7, 0);
    }
}
