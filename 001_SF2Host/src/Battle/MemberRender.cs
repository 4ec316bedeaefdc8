/*
 * Turns 16-colour indexed graphics into Godot RGBA textures for the member screen. Each method
 * first builds a colour table from a palette with Colors, then writes one pixel per nonzero index.
 * Window draws in a fixed order: the window's tiles first, then its raw pixels, then an optional
 * portrait, and last any icons, so each layer covers the ones before it. Sprite does the same
 * conversion for one indexed image, and Mirrored returns a copy of a texture flipped left to
 * right.
 */
using Godot;
using SF2.Core.Battle;
using SF2.Core.Data;
using SF2.Core.Data.Graphics;

namespace SF2.Host.Battle;

public static class MemberRender
{
    /// <summary>
    /// Index 0 is transparent when <paramref name="transparentZero"/> is set. The portrait keeps it
    /// opaque: its fill is index 0.
    /// </summary>
    static Godot.Color[] Colors(Palette palette, bool transparentZero)
    {
        // The table has exactly 16 entries, so every pixel index looked up in it must be from 0 to
        // 15.
        var colors = new Godot.Color[16];
        for (int i = 0; i < colors.Length; i++)
        {
            var (r, g, b) = palette[i].ToRgb8();
            colors[i] = i == 0 && transparentZero
                ? new Godot.Color(0, 0, 0, 0)
                : Godot.Color.Color8(r, g, b);
        }
        return colors;
    }

    /// <summary>
    /// The frame and the text. <paramref name="icons"/> are drawn in the window's palette.
    /// </summary>
    public static ImageTexture Window(TileWindow win, BattleUiGraphics ui, Palette uiPalette,
        IReadOnlyList<IconSlot>? icons = null, PortraitGraphics? portrait = null,
        bool eyesClosed = false, SF2.Core.Data.Graphics.TileSet? menuTiles = null, bool mouthOpen = false)
    {
        // Windows are measured in 8x8 tiles: a 10x4 window gives an 80x32 image.
        int pw = win.Width * 8, ph = win.Height * 8;
        var image = Image.CreateEmpty(pw, ph, false, Image.Format.Rgba8);
        // Because the image starts fully transparent, a cell with no tile stays see-through.
        image.Fill(new Godot.Color(0, 0, 0, 0));

        var colors = Colors(uiPalette, transparentZero: true);
        for (int ty = 0; ty < win.Height; ty++)
            for (int tx = 0; tx < win.Width; tx++)
            {
                if (win[tx, ty] is not { } tile) continue;
                ReadOnlySpan<byte> src = default;
                // A tile index below the base tile count reads from the UI base set. A higher
                // index reads from menuTiles shifted down by 1472, so index 1475 reads menu tile
                // 3.
                if (tile.TileIndex < ui.BaseTiles.TileCount)
                    src = ui.BaseTiles.Tile(tile.TileIndex);
                else if (menuTiles is not null)
                {
                    int i = tile.TileIndex - 1472;
                    if (i >= 0 && i < menuTiles.TileCount)
                        src = menuTiles.Tile(i);
                }
                // A cell stays empty when no source is found, for example when menuTiles is null
                // or the shifted index falls outside it.
                if (src.IsEmpty) continue;
                for (int py = 0; py < 8; py++)
                    for (int px = 0; px < 8; px++)
                    {
                        // Flipping works by mirroring the source coordinate: with HFlip set,
                        // destination column 0 reads source column 7.
                        int sx = tile.HFlip ? 7 - px : px, sy = tile.VFlip ? 7 - py : py;
                        byte ci = src[sy * 8 + sx];
                        if (ci != 0) image.SetPixel(tx * 8 + px, ty * 8 + py, colors[ci]);
                    }
            }
        // The window's own pixels (the mini-status bars) go over its tiles.
        foreach (var (x, y, index) in win.Pixels)
            if (x >= 0 && y >= 0 && x < pw && y < ph) image.SetPixel(x, y, colors[index]);

        // The portrait is placed one tile in from the top-left, at pixel (8,8), and every one of
        // its pixels is written.
        if (portrait is not null)
        {
            var faceImg = portrait.Render(eyesClosed, mouthOpen);
            var facePal = Colors(portrait.Palette, transparentZero: false);
            for (int py = 0; py < faceImg.Height; py++)
                for (int px = 0; px < faceImg.Width; px++)
                    image.SetPixel(8 + px, 8 + py, facePal[faceImg[px, py]]);
        }

        // Icons are drawn only when both the slot list and MemberScreen.IconSource are set. They
        // are drawn last, at their slot's cell times 8, in the window's palette, and index 0 is
        // skipped so the layers beneath show through.
        if (icons is not null && MemberScreen.IconSource is { } iconSource)
            foreach (var slot in icons)
            {
                // The icon source may return null for a slot, and that slot is then left undrawn.
                var icon = iconSource(slot);
                if (icon is null) continue;
                for (int py = 0; py < icon.Height; py++)
                    for (int px = 0; px < icon.Width; px++)
                        if (icon[px, py] != 0)
                            image.SetPixel(slot.X * 8 + px, slot.Y * 8 + py, colors[icon[px, py]]);
            }

        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Converts one indexed image with index 0 left transparent, which suits map and battle
    /// sprites.
    /// </summary>
    public static ImageTexture Sprite(IndexedImage art, Palette palette)
    {
        var image = Image.CreateEmpty(art.Width, art.Height, false, Image.Format.Rgba8);
        image.Fill(new Godot.Color(0, 0, 0, 0));
        var colors = Colors(palette, transparentZero: true);
        for (int py = 0; py < art.Height; py++)
            for (int px = 0; px < art.Width; px++)
                if (art[px, py] != 0) image.SetPixel(px, py, colors[art[px, py]]);
        return ImageTexture.CreateFromImage(image);
    }

    public static ImageTexture Mirrored(ImageTexture texture)
    {
        // The image is read back from the texture and flipped along X, and a new texture is built
        // from it.
        var image = texture.GetImage();
        image.FlipX();
        return ImageTexture.CreateFromImage(image);
    }
}
