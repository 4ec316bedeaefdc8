/*
 * Paints the area's 64x64 grid of blocks into a 1536-pixel-square picture and foreground, then
 * composes the on-screen windows by copying a 256x224 view out of them, wrapping at the picture's
 * edges. PaintPicture fills both buffers and records the cells holding animated tiles, so that
 * Tick can later repaint only those. Compose cuts the views for planes A and B and their
 * foregrounds, either at the camera's offsets or, during a slide, from the new and the resident
 * pictures. It then merges the two foreground views into one top plane, updates the textures and
 * records the offsets it used.
 */
using System;
using System.Collections.Generic;
using Godot;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Field;
using SF2.Core.Field.Rules;
using SF2.Core.Game;
using Environment = System.Environment;

namespace SF2.Host.Field;

public sealed partial class MapView
{
    private void PaintPicture()
    {
        // Cleared first because Repaint calls this again, and a new load must not keep the
        // previous map's cells.
        _animatedCells.Clear();
        for (var cy = 0; cy < 64; cy++)
        for (var cx = 0; cx < 64; cx++)
        {
            PaintCell(cy * 64 + cx);
            // Cells are tracked only when the map has an animation, so BlockHasAnimatedTile is
            // reached only with a non-null animation state.
            if (_animation is not null && BlockHasAnimatedTile(_field.Layout[cy * 64 + cx].Block))
                _animatedCells.Add(cy * 64 + cx);
        }
    }

    private void PaintCell(int cell)
    {
        var cx = cell % 64;
        var cy = cell / 64;
        // Sixty-four blocks of 24 pixels span the 1536-pixel picture; cell 130 is column 2, row 2,
        // and is painted from pixel (48,48).
        FieldPainter.PaintBlock(_picture, _foreground, MapPixels,
            cx * BlockPixels, cy * BlockPixels, _map, _animation, _field.Layout[cell].Block);
    }

    // A block is 3x3 tiles.
    private bool BlockHasAnimatedTile(int block)
    {
        for (var ty = 0; ty < 3; ty++)
        for (var tx = 0; tx < 3; tx++)
            if (_animation!.IsAnimated(_map.Blocks.Tile(block, tx, ty).TileIndex)) return true;
        return false;
    }

    /// <summary>
    /// A blank view-sized texture with one byte per pixel, holding palette indices for the shader;
    /// Compose overwrites it.
    /// </summary>
    private static ImageTexture Window() => ImageTexture.CreateFromImage(
        Image.CreateFromData(ViewWidth, ViewHeight, false, Image.Format.R8,
            new byte[ViewWidth * ViewHeight]));

    private void Compose()
    {
        // _picture is the map being slid onto; the slide's own copies stand for the resident map
        // at its pre-slide plane offsets.
        if (Slide is { } slide)
        {
            ComposeSlide(slide, _picture, slide.Picture, _pixelsA, _windowA, ViewAX, ViewAY, slide.OldPlaneAX, slide.OldPlaneAY);
            ComposeSlide(slide, _picture, slide.Picture, _pixelsB, _windowB, ViewBX, ViewBY, slide.OldPlaneBX, slide.OldPlaneBY);
            // Foreground views get no texture of their own; they are only merged into the top
            // plane below.
            ComposeSlide(slide, _foreground, slide.Foreground, _pixelsFrontA, null, ViewAX, ViewAY, slide.OldPlaneAX, slide.OldPlaneAY);
            ComposeSlide(slide, _foreground, slide.Foreground, _pixelsFrontB, null, ViewBX, ViewBY, slide.OldPlaneBX, slide.OldPlaneBY);
        }
        else
        {
            ComposePlane(_picture, _pixelsA, _windowA, ViewAX, ViewAY);
            ComposePlane(_picture, _pixelsB, _windowB, ViewBX, ViewBY);
            ComposePlane(_foreground, _pixelsFrontA, null, ViewAX, ViewAY);
            ComposePlane(_foreground, _pixelsFrontB, null, ViewBX, ViewBY);
        }
        // The top plane is plane A's foreground where plane A is opaque, otherwise plane B's.
        for (var i = 0; i < _pixelsFront.Length; i++)
            _pixelsFront[i] = _pixelsA[i] != 0 ? _pixelsFrontA[i] : _pixelsFrontB[i];
        _windowFront.Update(Image.CreateFromData(ViewWidth, ViewHeight, false, Image.Format.R8, _pixelsFront));
        _planeANode!.Texture = _windowA;
        _planeBNode!.Texture = _windowB;
        _planeFrontNode!.Texture = _windowFront;
        (_shownAX, _shownAY, _shownBX, _shownBY) = (ViewAX, ViewAY, ViewBX, ViewBY);

        // Diagnosis aid: SF2_FIELD_PLANES=<dir> dumps each plane's window plus
        // the area's 64x64 cell map.
        var dump = Environment.GetEnvironmentVariable("SF2_FIELD_PLANES");
        if (!string.IsNullOrEmpty(dump))
        {
            System.IO.Directory.CreateDirectory(dump);
            WriteIndexed(System.IO.Path.Combine(dump, $"map{_state.Saved.Map}-planeA.png"), _pixelsA, ViewWidth, ViewHeight);
            WriteIndexed(System.IO.Path.Combine(dump, $"map{_state.Saved.Map}-planeB.png"), _pixelsB, ViewWidth, ViewHeight);
            WriteIndexed(System.IO.Path.Combine(dump, $"map{_state.Saved.Map}-foreground.png"), _pixelsFront, ViewWidth, ViewHeight);
            // One line per cell in row-major order, giving block, passage and trigger.
            var cells = new string[64 * 64];
            for (var i = 0; i < cells.Length; i++)
            {
                var cell = _field.Layout[i];
                cells[i] = $"{cell.Block},{cell.Passage},{cell.Trigger}";
            }
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dump, $"map{_state.Saved.Map}-layout.txt"), cells);
        }
    }

    /// <summary>Saves a plane's palette indices as a greyscale PNG.</summary>
    private static void WriteIndexed(string path, byte[] pixels, int width, int height)
        => Image.CreateFromData(width, height, false, Image.Format.R8, pixels).SavePng(path);

    /// <summary>
    /// Composes a directional slide: a leading strip of <c>Covered</c> pixels comes from the
    /// map being slid onto — wrapping its 1536px picture — while the remainder is the resident
    /// map's plane from its pre-slide position, moved back by <c>OldShift</c>.
    /// </summary>
    private void ComposeSlide(ScrollSlide slide, byte[] picture, byte[] oldPicture,
        byte[] pixels, ImageTexture? texture, int viewX, int viewY, int oldViewX, int oldViewY)
    {
        // Camera units are 16 per pixel, and rows move down by the 8-row display offset; the old
        // offsets are converted the same way.
        var newX = viewX >> 4;
        var newY = (viewY >> 4) + 8;
        var oldX = oldViewX >> 4;
        var oldY = (oldViewY >> 4) + 8;
        // Clamped so a slide never takes more than the whole view.
        var covered = Math.Clamp(slide.Covered, 0, slide.Vertical ? ViewHeight : ViewWidth);
        var shift = slide.OldShift;
        if (slide.Vertical)
        {
            // Up: the covered strip is the view's top rows. Down: its bottom rows.
            var upward = slide.Direction == FieldDirection.Up;
            for (var vy = 0; vy < ViewHeight; vy++)
            {
                // Going up, the strip shows the new view's bottom rows at the top; going down, its
                // top rows at the bottom. The resident picture is offset by shift the opposite
                // way: upward with covered 32 and shift 24, view rows 0 to 31 read new rows
                // newY+192 to newY+223, and view row 32 reads old row oldY+8.
                var takeNew = upward ? vy < covered : vy >= ViewHeight - covered;
                var newRow = upward ? newY + ViewHeight - covered + vy : newY + (vy - (ViewHeight - covered));
                var oldRow = upward ? oldY + vy - shift : oldY + vy + shift;
                var source = takeNew ? picture : oldPicture;
                var row = Wrap(takeNew ? newRow : oldRow) * MapPixels + Wrap(takeNew ? newX : oldX);
                var dest = vy * ViewWidth;
                // The view's row is one contiguous span, broken only where the picture wraps.
                var firstRun = Math.Min(ViewWidth, MapPixels - row % MapPixels);
                source.AsSpan(row, firstRun).CopyTo(pixels.AsSpan(dest, firstRun));
                if (firstRun < ViewWidth)
                    source.AsSpan(row - row % MapPixels, ViewWidth - firstRun).CopyTo(pixels.AsSpan(dest + firstRun, ViewWidth - firstRun));
            }
        }
        else
        {
            var rightward = slide.Direction == FieldDirection.Right;
            for (var vy = 0; vy < ViewHeight; vy++)
            {
                var dest = vy * ViewWidth;
                var newRowBase = Wrap(newY + vy) * MapPixels;
                var oldRowBase = Wrap(oldY + vy) * MapPixels;
                for (var vx = 0; vx < ViewWidth; vx++)
                {
                    // Rows mix two sources, so horizontal slides copy pixel by pixel; rightward,
                    // the covered columns are on the left.
                    var takeNew = rightward ? vx < covered : vx >= ViewWidth - covered;
                    var nx = rightward ? newX + ViewWidth - covered + vx : newX + (vx - (ViewWidth - covered));
                    var ox = rightward ? oldX + vx - shift : oldX + vx + shift;
                    pixels[dest + vx] = takeNew ? picture[newRowBase + Wrap(nx)] : oldPicture[oldRowBase + Wrap(ox)];
                }
            }
        }
        // Only planes A and B carry textures.
        texture?.Update(Image.CreateFromData(ViewWidth, ViewHeight, false, Image.Format.R8, pixels));
    }

    private static void ComposePlane(byte[] picture, byte[] pixels, ImageTexture? texture, int viewX, int viewY)
    {
        var x0 = viewX >> 4;
        var y0 = (viewY >> 4) + 8;
        // Each row is one contiguous run, split in two only where it wraps.
        for (var vy = 0; vy < ViewHeight; vy++)
        {
            var row = Wrap(y0 + vy) * MapPixels;
            var dest = vy * ViewWidth;
            var start = Wrap(x0);
            // Starting at column 1400, the first run copies 136 pixels and the remaining 120 come
            // from the start of the same picture row.
            var firstRun = Math.Min(ViewWidth, MapPixels - start);
            picture.AsSpan(row + start, firstRun).CopyTo(pixels.AsSpan(dest, firstRun));
            if (firstRun < ViewWidth)
                picture.AsSpan(row, ViewWidth - firstRun).CopyTo(pixels.AsSpan(dest + firstRun));
        }
        texture?.Update(Image.CreateFromData(ViewWidth, ViewHeight, false, Image.Format.R8, pixels));
    }

    private static int Wrap(int value)
    {
        // A modulo that stays within 0 to 1535 for negative values too: Wrap(-10) is 1526 and
        // Wrap(1540) is 4, so scrolling past either edge wraps around the picture.
        var m = value % MapPixels;
        return m < 0 ? m + MapPixels : m;
    }
}
