using System;
using TileSet = SF2.Core.Data.Graphics.TileSet;
using System.Collections.Generic;
using SF2.Core.Data.Graphics;
using Godot;

namespace SF2.Host;

/// <summary>
/// Paints the field map into two palette-index textures: the GROUND texture
/// drawn behind sprites, and the FOREGROUND texture drawn over them.
///
/// A foreground index of 0 means "the frontmost plane has nothing in this
/// pixel", so ground shows there. A tile that resolves to nothing writes 0 to
/// both planes.
/// </summary>
public sealed class FieldPainter
{
    private readonly BattleMapGraphics _map;
    private MapLayout _layout;

    private readonly int _blocksX;
    private readonly int _blocksY;
    private readonly int _w;
    private readonly int _h;

    private readonly byte[] _ground;
    private readonly byte[] _foreground;

    /// <summary>Pixels along one side of a block: three 8-pixel tiles.</summary>
    public const int BlockPixels = 24;

    public ImageTexture Ground { get; }
    public ImageTexture Foreground { get; }
    public MapTileAnimationState Animation { get; }

    /// <summary>Blocks whose pixels depend on the animation clock. Repainting
    /// these is all an animation tick amounts to.</summary>
    public IReadOnlyList<(int X, int Y)> AnimatedBlocks => _animatedBlocks;
    private readonly List<(int, int)> _animatedBlocks = new();

    /// <summary>Version of the animation the textures on screen were painted
    /// with.</summary>
    private int _paintedVersion;

    public FieldPainter(BattleMapGraphics map, Func<int, bool> isFlagSet)
    {
        _map = map;
        _layout = map.ResolveLayout(isFlagSet);
        _blocksX = map.Area.Width;
        _blocksY = map.Area.Height;
        // One byte per pixel: a map of 10 by 8 blocks gives 240 by 192 pixels.
        _w = _blocksX * BlockPixels;
        _h = _blocksY * BlockPixels;
        _ground = new byte[_w * _h];
        _foreground = new byte[_w * _h];
        // Started before the first paint, so the first paint already uses the
        // clock's tiles.
        Animation = map.Map.Animation?.Start();
        // Paint every block. The per-block path writes every pixel of both
        // planes, so the buffers never need clearing.
        for (int by = 0; by < _blocksY; ++by)
            for (int bx = 0; bx < _blocksX; ++bx)
            {
                PaintBlock(bx, by);
                // Only blocks with an animated tile are listed. Without an animation clock the
                // list stays empty and Tick does nothing.
                if (Animation != null && BlockHasAnimatedTile(bx, by))
                    _animatedBlocks.Add((bx, by));
            }
        Ground = Indexed(_ground);
        Foreground = Indexed(_foreground);
        // The textures already hold the first paint. Tick only repaints and uploads again if this
        // first advance moves the version away from 0.
        Tick();
    }

    /// <summary>
    /// Advance the clock one frame and, if its version changed, repaint exactly
    /// the animated blocks and upload both textures.
    /// </summary>
    public void Tick()
    {
        MapTileAnimationState clock = Animation;
        if (clock == null)
            return;
        clock.Tick();
        if (clock.Version == _paintedVersion)
            return;
        _paintedVersion = clock.Version;

        foreach ((int bx, int by) in _animatedBlocks)
            PaintBlock(bx, by);

        // The whole texture is uploaded even when only a few blocks changed.
        Ground.Update(Image.CreateFromData(_w, _h, false, Image.Format.R8, _ground));
        Foreground.Update(Image.CreateFromData(_w, _h, false, Image.Format.R8, _foreground));
    }

    /// <summary>
    /// Copy a rectangle of blocks within the layout, repaint the destination
    /// and upload both textures.
    /// </summary>
    public void CopyBlocks(int sourceX, int sourceY, int width, int height, int destX, int destY)
    {
        // The layout is replaced before repainting, because PaintBlock reads the block numbers
        // from _layout.
        _layout = _layout.CopyBlocks(new MapArea(sourceX, sourceY, width, height), destX, destY);
        for (int y = destY; y < destY + height; ++y)
            for (int x = destX; x < destX + width; ++x)
                if (x < _blocksX && y < _blocksY)
                {
                    PaintBlock(x, y);
                    // The Contains check keeps a block from being painted twice per tick. A block
                    // overwritten with still tiles stays listed, and repainting it writes the same
                    // pixels.
                    if (Animation != null && BlockHasAnimatedTile(x, y)
                        && !_animatedBlocks.Contains((x, y)))
                        _animatedBlocks.Add((x, y));
                }
        Ground.Update(Image.CreateFromData(_w, _h, false, Image.Format.R8, _ground));
        Foreground.Update(Image.CreateFromData(_w, _h, false, Image.Format.R8, _foreground));
    }

    /// <summary>Upload an index buffer as an R8 image.</summary>
    private ImageTexture Indexed(byte[] pixels)
        => ImageTexture.CreateFromImage(
            Image.CreateFromData(_w, _h, false, Image.Format.R8, pixels));

    /// <summary>Whether any of the nine tiles of a block, on this layout, is
    /// one the shared clock replaces. Cheap -- a few byte reads -- so it runs
    /// at build and on every CopyBlocks rather than being re-derived per tick.</summary>
    private bool BlockHasAnimatedTile(int bx, int by)
    {
        // Callers reach this only when Animation is non-null.
        int block = _layout[bx, by].Block;
        for (int r = 0; r < 3; ++r)
            for (int c = 0; c < 3; ++c)
                if (Animation.IsAnimated(_map.Map.Blocks.Tile(block, c, r).TileIndex))
                    return true;
        return false;
    }

    private void PaintBlock(int bx, int by)
        => PaintBlock(_ground, _foreground, _w, bx * BlockPixels, by * BlockPixels,
            _map.Map, Animation, _layout[bx, by].Block);

    /// <summary>
    /// Paint one block into stride-<paramref name="stride"/> row-major index
    /// buffers at (<paramref name="x"/>, <paramref name="y"/>).
    /// Give <paramref name="foreground"/> null and only the ground is written.
    /// </summary>
    public static void PaintBlock(byte[] ground, byte[] foreground, int stride,
                                  int x, int y, SF2.Core.Data.Graphics.MapGraphics map,
                                  SF2.Core.Data.Graphics.MapTileAnimationState animation, int block)
    {
        for (int tr = 0; tr < 3; ++tr)
        for (int tc = 0; tc < 3; ++tc)
        {
            MapTile mt = map.Blocks.Tile(block, tc, tr);
            ReadOnlySpan<byte> tileRows = default;
            // The clock's tile, when it carries one.
            if (animation != null)
                tileRows = animation.Replacement(mt.TileIndex);
            if (tileRows.IsEmpty)
            {
                var loc = MapGraphics.LocateTile(mt.TileIndex);   // {pack, tile}
                // If a tile cannot be located, or its tileset is missing or too short, tileRows
                // stays empty and both planes get 0.
                if (loc is (int p, int s))
                {
                    TileSet ts = map.Tilesets[p];
                    if (ts is not null && s < ts.TileCount)
                        tileRows = ts.Tile(s);
                }
            }
            for (int ty = 0; ty < 8; ++ty)
            for (int tx = 0; tx < 8; ++tx)
            {
                int px = x + tc * 8 + tx, py = y + tr * 8 + ty;
                // Row-major with stride. With stride 240, block x 1, tile column 2 and tx 3, px is
                // 24 + 16 + 3 = 43.
                int dst = py * stride + px;
                if (tileRows.IsEmpty)
                {
                    // A tile that resolves to nothing writes index 0 to both
                    // planes.
                    ground[dst] = 0;
                    if (foreground != null) foreground[dst] = 0;
                    continue;
                }

                // Flips mirror within the 8-by-8 tile: with HFlip, tx 2 reads column 5.
                int sx = mt.HFlip ? 7 - tx : tx;
                int sy = mt.VFlip ? 7 - ty : ty;
                byte idx = tileRows[sy * 8 + sx];
                // The palette picks a bank of 16 entries: palette 2, colour 5 gives index 37.
                byte ground0 = (byte)(mt.Palette * 16 + idx);
                ground[dst] = ground0;
                if (foreground != null)
                    // Only priority tiles reach the foreground, and there colour
                    // 0 is transparent: index 0 lets the ground show through.
                    if (mt.Priority && idx != 0)
                        foreground[dst] = ground0;
                    else
                        foreground[dst] = 0;
            }
        }
    }
}
