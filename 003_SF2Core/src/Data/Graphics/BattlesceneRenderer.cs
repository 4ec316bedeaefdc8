/*
 * Draws a 256×224 battle scene into a packed RGB byte buffer, three bytes per pixel, from 8×8
 * tiles and 16-colour palettes. BuildPalettes returns four lines in a fixed order: ally, enemy,
 * window/ground and background. Every drawing call picks its colours by that index. The static
 * Render draws a resting scene, while RenderInto draws one SceneFrame: it first derives its
 * palettes through FramePalettes, then paints layers back to front, so later draws overwrite
 * earlier ones. All drawing ends in DrawTile, which skips colour 0, clips to the screen and
 * applies mirroring and dissolve masks.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace SF2.Core.Data.Graphics;

public static class BattlesceneRenderer
{
    public const int Width = 256, Height = 224;
    /// <summary>
    /// Copies the base palette and overwrites the entries listed in
    /// BattlesceneGround.PaletteIndexes with the ground's colours, taken in the same order. With no
    /// ground, the base palette is returned unchanged.
    /// </summary>
    public static Palette WindowPalette(BattlesceneLayouts layouts, BattlesceneGround ground)
    {
        var b = layouts.BasePalette.Colors.ToBuilder();
        if (ground is not null)
            for (int i = 0; i < BattlesceneGround.PaletteIndexes.Length; i++)
                b[BattlesceneGround.PaletteIndexes[i]] = ground.Colors[i];
        return new(b.ToImmutable());
    }

    public static SceneImage Render(BattlesceneGraphics g, bool allyAlternate = false, int enemyFrame = 0)
    {
        // The alternate ally frame (1) is used only when it is asked for, the ally has more than
        // one frame and it is not marked static; otherwise frame 0 is drawn.
        int frame = allyAlternate && g.Ally is { Frames.Length: > 1 } && !g.AllyStatic ? 1 : 0;
        var rgb = new byte[Width * Height * 3];
        var lines = BuildPalettes(g);
        var layout = g.Layouts;
        // The background is 12 rows of 32 tiles laid from y = 56, so it covers screen rows 56–151.
        for (int r = 0; r < 12; r++)
            for (int c = 0; c < 32; c++)
                DrawTile(rgb, g.Background.Tiles, layout.Background[r * 32 + c], c * 8, 56 + r * 8,
                    lines[3], false, false, 0, false, false);
        if (g.Ground is { } ground) for (int i = 0; i < 3; i++) DrawPiece(rgb, ground.Tiles, layout.Ground[i], 0, 0, lines[2]);
        if (g.Enemy is { } enemy)
        {
            var tiles = enemy.Frames[enemyFrame];
            int ex = enemy.Index == 53 ? -16 : 0, ey = enemy.Index == 53 ? -8 : 0;
            for (int r = 0; r < 12; r++)
                for (int c = 0; c < 16; c++)
                    DrawTile(rgb, tiles, layout.EnemyLayout[r * 16 + c], 16 + ex + c * 8, 48 + ey + r * 8,
                        lines[1], false, false, 0, false, false);
        }
        if (g.Weapon is { Item3.OverFigure: false } wb) DrawWeapon(rgb, g, layout, wb, frame, allyAlternate, lines);
        if (g.Ally is { } ally)
            for (int i = 0; i < 9; i++)
                DrawPiece(rgb, ally.Frames[frame], layout.Ally[i], 0, 0, lines[0]);
        if (g.Weapon is { Item3.OverFigure: true } wf) DrawWeapon(rgb, g, layout, wf, frame, allyAlternate, lines);
        return new(Width, Height, rgb);
    }

    static void DrawWeapon(byte[] rgb, BattlesceneGraphics g, BattlesceneLayouts layout,
        (WeaponSprite Art, WeaponPalette Pal, WeaponIdlePose Pose) w, int frame, bool allyAlternate, Palette[] lines)
    {
        // Mirrored and Flipped together pick one of four groups of four weapon pieces, for example
        // Flipped only gives 2, so layout.Weapon entries 8–11.
        int mirror = (w.Pose.Mirrored ? 1 : 0) + (w.Pose.Flipped ? 2 : 0);
        var tiles = w.Art.Tiles;
        for (int piece = 0; piece < 4; piece++)
        {
            var formula = layout.Weapon[mirror * 4 + piece];
            // Each weapon frame takes 64 tiles, so frame 2 starts 128 tiles past the layout's
            // first tile.
            var shifted = formula with { FirstTile = formula.FirstTile + w.Pose.FrameIndex * 64 };
            DrawPiece(rgb, tiles, shifted, allyAlternate ? w.Pose.AlternateX : w.Pose.X,
                allyAlternate ? w.Pose.AlternateY : w.Pose.Y, lines[0], 0, false);
        }
    }

    /// <summary>Per-line palettes for one frame, with tint, overrides and fade applied.</summary>
    public static Palette[] FramePalettes(BattlesceneGraphics g, SceneFrame f)
    {
        var lines = BuildPalettes(g);
        // Halves each colour channel: the word is shifted right one bit and masked to 0xEEE, so
        // 0xEEE becomes 0x777 and then 0x666.
        if (f.DimAllyPalette) lines[0] = new(ImmutableCollectionsMarshal.AsImmutableArray(lines[0].Colors.Select(c => new MdColor((ushort)((c.Word >> 1) & 0xEEE))).ToArray()));
        // The clone keeps the untinted lines apart. Overrides go into both copies, and
        // UntintedLines and fades fall back to the untinted copy.
        var tints = (Palette[])lines.Clone();
        if (f.Tint != SpellTint.None)
            for (int l = 0; l < tints.Length; l++) tints[l] = SpellTints.Apply(tints[l], f.Tint, l);
        foreach (var o in f.Overrides)
            foreach (var set in new[] { tints, lines })
            {
                var b = set[o.Line].Colors.ToBuilder();
                b[o.Index] = o.Color;
                set[o.Line] = new(b.ToImmutable());
            }
        // Bit l of UntintedLines keeps line l free of the spell tint; for example 0b1000 leaves
        // only the background untinted.
        for (int l = 0; l < tints.Length; l++)
            if ((f.UntintedLines & (1 << l)) != 0) tints[l] = lines[l];
        // The dim is drawn on top of everything, spell sprites included.
        for (int l = 0; l < tints.Length; l++)
            if (f.PaletteLevels[l] != 0) tints[l] = FadeTable.Fade(lines[l], f.PaletteLevels[l]);
        return tints;
    }

    public static SceneImage Render(BattlesceneGraphics g, SceneFrame f)
    {
        var rgb = new byte[Width * Height * 3];
        RenderInto(rgb, g, f);
        return new(Width, Height, rgb);
    }

    /// <summary>Draws the whole frame into a caller-owned buffer.</summary>
    public static void RenderInto(byte[] rgb, BattlesceneGraphics g, SceneFrame f)
    {
        // The buffer must hold at least 256 × 224 × 3 = 172,032 bytes. A larger buffer is allowed,
        // and only its front part is written.
        ArgumentOutOfRangeException.ThrowIfLessThan(rgb.Length, Width * Height * 3);
        // Graphics carried by the frame replace the ones passed in, so every later step reads the
        // frame's set.
        g = f.Graphics ?? g;
        var lines = FramePalettes(g, f);
        var layout = g.Layouts;
        var (r, gb, b) = lines[0][0].ToRgb8();
        // The screen is first filled with colour 0 of the ally line. Anything left transparent by
        // every layer shows this backdrop.
        for (int i = 0; i < Width * Height; i++) { rgb[3 * i] = r; rgb[3 * i + 1] = gb; rgb[3 * i + 2] = b; }
        for (int y = 0; y < Height; y++)
        {
            // Screen row y shows background row y + scroll − 56, and only rows 0–95 exist; for
            // example scroll 8 at y = 56 shows row 8.
            int row = y + f.BackgroundScrollY - 56;
            if (row is < 0 or >= 96) continue;
            int sheetRow = row / 8, inRow = row % 8;
            // Horizontal background scroll applies only to screen rows 48–151; all other rows are
            // drawn unshifted.
            int bgX = y is >= 48 and < 152 ? f.BackgroundX : 0;
            for (int sx = 0; sx < Width; sx++)
            {
                // The double modulo wraps negative values. With sx = 0 and bgX = 10, (−10 % 256 +
                // 256) % 256 = 246.
                int x = ((sx - bgX) % Width + Width) % Width;
                byte p = g.Background.Tiles.Tile(layout.Background[sheetRow * 32 + x / 8])[inRow * 8 + x % 8];
                if (p == 0) continue;
                var (pr, pg, pb) = lines[3][p].ToRgb8();
                int o = 3 * (y * Width + sx);
                rgb[o] = pr; rgb[o + 1] = pg; rgb[o + 2] = pb;
            }
        }
        if (g.Ground is { } ground && f.GroundX is { } gx)
        {
            bool gm = f.Ally is { Mirrored: true };
            // A mirrored ally uses the mirrored ground pieces (layout entries 3–5) and moves their
            // base 112 pixels left.
            int baseX = gm ? gx - 112 : gx;
            for (int i = 0; i < 3; i++)
                DrawPiece(rgb, ground.Tiles, layout.Ground[(gm ? 3 : 0) + i], baseX, f.GroundY, lines[2]);
        }
        if (g.Enemy is { } enemy && f.Enemy is { } figure)
        {
            // A frame index past the end is clamped to the enemy's last frame instead of throwing.
            var tiles = enemy.Frames[Math.Min(figure.Frame, enemy.Frames.Length - 1)];
            int ex = enemy.Index == 53 ? -16 : 0, ey = enemy.Index == 53 ? -8 : 0;
            // A mirrored enemy reverses its column order and shifts 96 pixels right; DrawTile also
            // flips each tile's pixels and wraps positions around the screen.
            int mirror = figure.Mirrored ? 96 : 0;
            for (int er = 0; er < 12; er++)
            {
                // Each tile row may get its own horizontal offset from EnemyPlaneRows, and rows
                // past the end of that array get 0.
                int sheet = er < f.EnemyPlaneRows.Length ? f.EnemyPlaneRows[er] : 0;
                for (int c = 0; c < 16; c++)
                    DrawTile(rgb, tiles,
                        layout.EnemyLayout[er * 16 + (figure.Mirrored ? 15 - c : c)],
                        16 + mirror + sheet + ex + figure.X + c * 8, 48 + ey + figure.Y + er * 8,
                        lines[1], figure.Mirrored, false, figure.Dissolve, true, true);
            }
        }
        // Magic layers 0 and 1 sit between the enemy and the weapon behind the ally, and layer 2
        // goes above the ally.
        DrawMagic(0);
        DrawMagic(1);
        if (f.Weapon is { OverFigure: false } w0) DrawWeaponFrame(rgb, g, layout, w0, lines, f);
        if (g.Ally is { } ally && f.Ally is { } allyFigure)
        {
            var tiles = ally.Frames[Math.Min(allyFigure.Frame, ally.Frames.Length - 1)];
            // The mirrored ally uses pieces 9–17 and moves its base 112 pixels left.
            int baseX = allyFigure.X - (allyFigure.Mirrored ? 112 : 0);
            for (int i = 0; i < 9; i++)
                DrawPiece(rgb, tiles, layout.Ally[(allyFigure.Mirrored ? 9 : 0) + i],
                    baseX, allyFigure.Y, lines[0], allyFigure.Dissolve, false);
        }
        DrawMagic(2);
        if (f.Weapon is { OverFigure: true } w1) DrawWeaponFrame(rgb, g, layout, w1, lines, f);

        void DrawMagic(int value)
        {
            if (f.InvocationTiles is { } invocation)
                foreach (var sprite in f.InvocationSprites.Where(s => s.Value == value).OrderByDescending(s => s.Index))
                    DrawSpellSprite(rgb, invocation, f.InvocationTilesFirstTile, sprite, lines[0]);
            if (f.SpellTileset is { } spellTiles)
                foreach (var sprite in f.SpellSprites.Where(s => s.Value == value).OrderByDescending(s => s.Index))
                    DrawSpellSprite(rgb, spellTiles.Tiles, f.SpellTilesetFirstTile, sprite, lines[2]);
            if (value == 2)
                foreach (var status in new[] { f.EnemyStatus, f.AllyStatus })
                    if (status is not null) DrawStatusSprite(rgb, g.Layouts.Status.Tiles, status, lines[2]);
        }
    }

    /// <summary>Draws the weapon at the frame's position and frame index.</summary>
    static void DrawWeaponFrame(byte[] rgb, BattlesceneGraphics g, BattlesceneLayouts layout,
        WeaponView w, Palette[] lines, SceneFrame f)
    {
        // Without weapon graphics there are no tiles to draw, so nothing is drawn even if the
        // frame has a weapon view.
        if (g.Weapon is not { } wb) return;
        int mirror = (w.Mirrored ? 1 : 0) + (w.Flipped ? 2 : 0);
        for (int piece = 0; piece < 4; piece++)
        {
            var formula = layout.Weapon[mirror * 4 + piece];
            var shifted = formula with { FirstTile = formula.FirstTile + w.Frame * 64 };
            DrawPiece(rgb, wb.Item1.Tiles, shifted, w.X, w.Y, lines[0], f.Ally?.Dissolve ?? 0, false);
        }
    }

    static void DrawStatusSprite(byte[] rgb, TileSet tiles, StatusView status, Palette palette)
    {
        var piece = status.Piece;
        for (int x = 0; x < piece.Width; x++)
            for (int y = 0; y < piece.Height; y++)
            {
                // For example, with a piece 2 tiles high, x = 1 and y = 0 takes tile FirstTile +
                // 2.
                int tile = piece.FirstTile + x * piece.Height + y;  // tiles run down columns
                if (tile < 0 || tile >= tiles.TileCount) continue;
                // Sprite coordinates: nine bits, offset by $80.
                DrawTile(rgb, tiles, tile, (status.X + x * 8 & 0x1FF) - 0x80, (status.Y + y * 8 & 0x1FF) - 0x80,
                    palette, false, false, 0, false, false);
            }
    }

    static void DrawSpellSprite(byte[] rgb, TileSet tiles, int firstTileInSet, SpellSprite sprite, Palette palette)
    {
        // Sprite tile numbers count from the set's first tile, so they are rebased here. Tiles
        // that fall outside the set are skipped.
        int first = sprite.Tile - firstTileInSet;
        for (int px = 0; px < sprite.Width; px++)
            for (int py = 0; py < sprite.Height; py++)
            {
                int tile = first + px * sprite.Height + py; // tiles run down columns
                if (tile < 0 || tile >= tiles.TileCount) continue;
                // Mirroring swaps the column a tile is placed in, and DrawTile also mirrors the
                // pixels inside it; flipping does the same for rows.
                int col = sprite.Mirror ? sprite.Width - 1 - px : px;
                int row = sprite.Flip ? sprite.Height - 1 - py : py;
                DrawTile(rgb, tiles, tile, sprite.ScreenX + col * 8, sprite.ScreenY + row * 8,
                    palette, sprite.Mirror, sprite.Flip, 0, false, false);
            }
    }

    public static Palette[] BuildPalettes(BattlesceneGraphics g)
    {
        // Sixteen all-zero colours stand in when there is no ally or enemy.
        Palette nuls = new([.. Enumerable.Repeat(new MdColor(0), 16)]);
        var ally = g.Ally?.Palettes[g.AllyPalette] ?? nuls;
        if (g.Weapon is (_, var wp, _))
        {
            var b = ally.Colors.ToBuilder();
            // The weapon's two colours replace ally entries 14 and 15, so the weapon is drawn with
            // the ally line.
            b[14] = wp.Color14;
            b[15] = wp.Color15;
            ally = new(b.ToImmutable());
        }
        return [ally, g.Enemy?.Palettes[g.EnemyPalette] ?? nuls,
                WindowPalette(g.Layouts, g.Ground),
                g.Background.Palette];
    }

    /// <summary>
    /// A piece is 4×4 tiles (32×32 pixels) whose tiles run down columns: column 1, row 2 takes tile
    /// FirstTile + 6.
    /// </summary>
    static void DrawPiece(byte[] rgb, TileSet tiles, ScenePiece piece, int dx, int dy, Palette palette, int dissolve = 0, bool enemyMasks = false)
    {
        for (int c = 0; c < 4; c++)
            for (int row = 0; row < 4; row++)
            {
                int tile = piece.FirstTile + c * 4 + row;
                int col = piece.Mirror ? 3 - c : c, srow = piece.Flip ? 3 - row : row;
                DrawTile(rgb, tiles, tile, piece.X + dx + col * 8, piece.Y + dy + srow * 8,
                    palette, piece.Mirror, piece.Flip, dissolve, enemyMasks, false);
            }
    }

    /// <summary>
    /// Each mask lists eight positions in a 4×2 pixel cell. Dissolve stage n hides the first n
    /// positions, so stage 8 hides every pixel.
    /// </summary>
    static readonly (int Col, int Row)[] AllyDissolve = [(0, 0), (0, 1), (2, 0), (2, 1), (1, 0), (1, 1), (3, 0), (3, 1)];
    static readonly (int Col, int Row)[] EnemyDissolve = [(0, 0), (2, 1), (2, 0), (0, 1), (1, 0), (3, 1), (3, 0), (1, 1)];

    /// <summary>
    /// The position is tested on tile-local coordinates. For example, ally stage 2 hides column 0
    /// of each four in both rows, a quarter of the pixels.
    /// </summary>
    static bool Dissolved(int stage, bool enemy, int sx, int sy)
    {
        var mask = enemy ? EnemyDissolve : AllyDissolve;
        for (int i = 0; i < stage && i < mask.Length; i++)
            if (sx % 4 == mask[i].Col && sy % 2 == mask[i].Row) return true;
        return false;
    }

    static void DrawTile(byte[] rgb, TileSet tiles, int tile, int x, int y, Palette palette,
        bool mirror, bool flip, int dissolve = 0, bool enemyMasks = false, bool wrap = false)
    {
        var data = tiles.Tile(tile);
        for (int row = 0; row < 8; row++)
            for (int col = 0; col < 8; col++)
            {
                int dc = mirror ? 7 - col : col, dr = flip ? 7 - row : row;
                byte p = data[dr * 8 + dc];
                // The dissolve is tested before transparency and screen bounds, on the source
                // pixel position, so it follows the tile when mirrored.
                if (dissolve > 0 && Dissolved(dissolve, enemyMasks, dc, dr)) continue; // the pixel stays as it was
                int sx = x + col, sy = y + row;
                if (wrap) { sx = (sx % Width + Width) % Width; sy = (sy % Width + Width) % Width; }
                // Colour 0 is transparent, and pixels off the 256×224 screen are dropped.
                if (p == 0 || sx < 0 || sy < 0 || sx >= Width || sy >= Height) continue;
                var (r, g, b) = palette[p].ToRgb8();
                int o = 3 * (sy * Width + sx);
                rgb[o] = r; rgb[o + 1] = g; rgb[o + 2] = b;
            }
    }
}
