using System;
using System.IO;
using Godot;

namespace SF2.Host;

/// <summary>
/// Reads the frame the viewport actually drew, once per new game frame, after
/// everything has drawn, and logs its mean, maximum and median channel value.
/// </summary>
public sealed partial class DrawnTrace : Node
{
    /// <summary>Set by <c>SF2_DRAWN_TRACE=1</c>.</summary>
    public static readonly bool Enabled =
        System.Environment.GetEnvironmentVariable("SF2_DRAWN_TRACE") == "1";

    private static readonly string PngPath = System.Environment.GetEnvironmentVariable("SF2_DRAWN_PNG") ?? "";

    /// <summary>Game frame last read, so each frame is logged once.</summary>
    private long _drawn = -1;

    public override void _Ready()
    {
        RenderingServer.Singleton.FramePostDraw += Read;
        if (PngPath.Length > 0)
            Directory.CreateDirectory(PngPath);
    }

    public override void _ExitTree() => RenderingServer.Singleton.FramePostDraw -= Read;

    /// <summary>Runs after the draw, so the image is the picture that was drawn,
    /// not the state that was about to be. When <c>SF2_DRAWN_PNG</c> names a
    /// folder, each frame is also saved there as a PNG.</summary>
    private void Read()
    {
        GameClock c = GameClock.Current;
        // FramePostDraw can fire more than once per game frame, and there is no clock before the
        // game starts; both cases are skipped.
        if (c == null || c.Frame == _drawn)
            return;
        _drawn = c.Frame;

        Image im = ((Texture2D)GetViewport().GetTexture()).GetImage();
        if (im == null)
        {
            GD.Print($"DRAWN frame {_drawn} (no picture)");
            return;
        }
        // The loop below reads four bytes per pixel, so the image must be RGBA8; alpha is skipped.
        if (im.GetFormat() != Image.Format.Rgba8)
            im.Convert(Image.Format.Rgba8);
        byte[] d = im.GetData();
        long n = (long)im.GetWidth() * im.GetHeight();
        long sum = 0;
        int max = 0;
        long[] hist = new long[256];
        for (long i = 0; i < n; i++)
        {
            int r = d[i * 4], g = d[i * 4 + 1], b = d[i * 4 + 2];
            sum += r + g + b;
            max = Math.Max(max, Math.Max(r, Math.Max(g, b)));
            hist[r]++; hist[g]++; hist[b]++;
        }
        // The histogram counts each pixel three times, once per channel. The median is the lowest
        // value whose running count reaches half: six channel values 0,0,0,255,255,255 give median
        // 0.
        long total = n * 3;
        long acc = 0;
        int median = 0;
        for (int v = 0; v < hist.Length; v++)
        {
            acc += hist[v];
            if (acc * 2 >= total) { median = v; break; }
        }
        // An empty image would divide by zero. The mean is per channel, so a single pixel (30, 60,
        // 90) logs 60.00.
        GD.Print($"DRAWN frame {_drawn} mean {(n > 0 ? (double)sum / (n * 3) : 0):F2} max {max} median {median}");
        // D6 pads the frame number, so frame 42 becomes drawn-000042.png and files sort in frame
        // order.
        if (PngPath.Length > 0)
            im.SavePng(Path.Combine(PngPath, $"drawn-{_drawn:D6}.png"));
    }
}
