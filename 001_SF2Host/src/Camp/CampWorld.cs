/*
 * Builds one picture of the overworld and tours a zooming camera over it. The constructor lays the
 * maps on a shared block grid from their scrolling warps (Assemble), decides which blocks count as
 * land (ClassifyLand), and picks a sea block and a sea colour. It then lays a looping route of
 * camera stops (Waypoints). Each step needs the results of the ones before it. Each Frame moves
 * the camera and zoom, paints part of at most one map picture, turns a finished picture into a
 * texture and then drops pictures the view no longer overlaps. Drawing fills whatever the held
 * pictures leave open with the sea colour and lays a fixed vignette on top.
 */
using System.Buffers;
using System.Collections.Immutable;
using Godot;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Field;
using SF2.Host.Battle;
using TileSet = SF2.Core.Data.Graphics.TileSet;

namespace SF2.Host.Camp;

/// <summary>
/// The overworld as one image.
///
/// The maps are placed by their scrolling warps: each neighbour's origin lies one
/// map-width (63 blocks) away in the direction walked. Maps no warp reaches are set
/// aside to the right. Only land that some warp reaches is drawn as land; everything
/// else shows the sea. The pictures are painted a few blocks a frame, nearest the view
/// first, and the camera tours the maps' land on a slow zoom.
/// </summary>
public sealed partial class CampWorld : Node2D
{
    /// <summary>
    /// The view in screen pixels. The camera sees these sizes divided by the zoom in world pixels,
    /// so 512 by 448 at the widest zoom of 0.5.
    /// </summary>
    private const int ViewWidth = 256;
    private const int ViewHeight = 224;

    private const int SharedSeam = 1;

    /// <summary>
    /// Counters read from outside: PeakTextures is the most pictures held after any frame, and
    /// TexturesAtWidest is the most held on frames whose zoom is within 0.01 of MinZoom.
    /// </summary>
    public int TexturesHeld => _textures.Count;
    public int PeakTextures { get; private set; }
    public int TexturesAtWidest { get; private set; }

    /// <summary>
    /// Camera is the world-pixel top-left of the view. World size is the block extent times 24, the
    /// pixel side of one block used throughout this class.
    /// </summary>
    public (double X, double Y) Camera => (_cameraX, _cameraY);
    public double Zoom => _zoom;
    public int WorldWidth => _worldBlocksX * 24;
    public int WorldHeight => _worldBlocksY * 24;

    /// <summary>How many blocks get painted per frame.</summary>
    private const int BlocksPerFrame = 256;

    /// <summary>
    /// The cap Evict works towards. Evict never drops a picture the view still overlaps, so more
    /// than this can stay held for a while.
    /// </summary>
    private const int MaxTextures = 6;

    /// <summary>How far outside the view a map is still worth painting, in blocks.</summary>
    private const int MarginBlocks = 4;
    /// <summary>
    /// The zoom's sine completes one cycle every 2400 frames.
    /// </summary>
    private const int ZoomPeriod = 2400;
    private const double MinZoom = 0.5;
    private const double MaxZoom = 2.0;
    /// <summary>How many frames the tour spends on each pixel of the way.</summary>
    private const double FramesPerPixel = 0.78125;

    private readonly RomContent _content;
    private readonly Func<int, bool> _isFlagSet;
    private readonly Palette _palette;
    private readonly ShaderMaterial _material;
    private readonly Color _seaColour;
    private readonly ImageTexture _vignette;
    private readonly DrawNode _maps;
    private readonly DrawNode _overlay;
    /// <summary>
    /// Finished pictures keyed by map number, and the frame each was last drawn or finished on.
    /// Evict picks by the second, and a map leaves both together.
    /// </summary>
    private readonly Dictionary<int, ImageTexture> _textures = [];
    private readonly Dictionary<int, long> _seenAt = [];
    private readonly Chunk[] _chunks;
    /// <summary>
    /// One flag per world block, row-major with _worldBlocksX per row. A true block is painted from
    /// the map's layout, and any other block as the map's sea block.
    /// </summary>
    private readonly bool[] _land;
    private readonly int _worldBlocksX;
    private readonly int _worldBlocksY;

    /// <summary>The map being painted now and how far it has got, a few blocks a frame.</summary>
    private int _painting = -1;
    /// <summary>
    /// Blocks done so far, counted row-major across the footprint. _picture is the indexed picture
    /// being filled, and _pictureBuffer keeps the last allocation for reuse.
    /// </summary>
    private int _painted;
    private byte[] _picture = [];
    private byte[] _pictureBuffer = [];
    private MapGraphics? _graphics;
    private MapLayout? _layout;
    /// <summary>
    /// Fetched once for all overworld maps on first use by ScriptedBlockCopies.
    /// </summary>
    private IReadOnlyDictionary<int, List<(int, int, int, int)>>? _scriptBlockCopies;

    /// <summary>
    /// The stops are in world pixels. _segmentFrames[i] is how long the leg from stop i to stop i+1
    /// takes, with the last leg wrapping to stop 0, and _tourFrames is the whole loop.
    /// </summary>
    private readonly (double X, double Y)[] _tour;
    private readonly double[] _segmentFrames;
    private readonly double _tourFrames;
    private long _frames;
    private double _cameraX;
    private double _cameraY;
    private double _zoom = 1.0;
    private double _viewWidth = ViewWidth;
    private double _viewHeight = ViewHeight;
    /// <summary>
    /// Scratch space for Covers, reused on each draw: up to eight clipped pictures, then their left
    /// and right edges plus the view's two.
    /// </summary>
    private readonly Rect2[] _clipped = new Rect2[8];
    private readonly float[] _edges = new float[2 * 8 + 2];

    public CampWorld(
        RomContent content,
        Shader shader,
        Func<int, bool> isFlagSet)
    {
        _content = content;
        _isFlagSet = isFlagSet;
        // The first overworld map's palette serves every picture, the atlas and the sea colour.
        _palette = content.FieldMap(OverworldMaps()[0]).Palette;
        (Chunk[] chunks, int blocksX, int blocksY) = Perf.Time("campworld.assemble", Assemble);
        _chunks = chunks;
        _worldBlocksX = blocksX;
        _worldBlocksY = blocksY;
        _land = Perf.Time("campworld.land", () => ClassifyLand(_chunks));
        _seaColour = Perf.Time("campworld.sea", SeaColour);
        _tour = Perf.Time("campworld.tour", Waypoints);
        _segmentFrames = _tour
            .Select((point, i) =>
            {
                var next = _tour[(i + 1) % _tour.Length];
                // A leg lasts 0.78125 frames per pixel of straight-line distance, but never less
                // than 60 frames. Two stops a map-width apart, 63 × 24 = 1512 pixels, take 1181.25
                // frames, while stops 50 pixels apart would take 39 and are raised to 60.
                return Math.Max(60.0, FramesPerPixel * Math.Sqrt((next.X - point.X) * (next.X - point.X) +
                                                                  (next.Y - point.Y) * (next.Y - point.Y)));
            })
            .ToArray();
        _tourFrames = _segmentFrames.Sum();

        // The pictures hold palette indices, so the maps node draws them through a material built
        // from the shader and a palette texture of the overworld and sprite palettes.
        _material = Art.Material(shader, Art.PaletteTexture(_palette, content.SpritePalette), false);
        _material.SetShaderParameter("sharp", true);
        _vignette = Vignette();
        _maps = new DrawNode { ZIndex = -10, Material = _material, OnDraw = DrawMaps };
        _overlay = new DrawNode { ZIndex = -9, OnDraw = DrawVignette };
        AddChild(_maps);
        AddChild(_overlay);
        // Tour(0) sets the zoom and camera before anything reads them. View places the node from
        // them, and NextChunk and Touches measure against them later.
        Tour(0);
        View();
        // The map under the tour's first stop is painted whole before the first frame.
        var (openX, openY) = _tour[0];
        // FindIndex gives -1 when no footprint holds the first stop, and Math.Max turns that into
        // chunk 0. Asking for width × height blocks finishes the map in one step, so its texture
        // exists and _painting is back at -1 before the first Frame.
        int opening = Math.Max(0, Array.FindIndex(_chunks, chunk =>
            openX >= PixelX(chunk) && openX < PixelX(chunk) + PixelWidth(chunk) &&
            openY >= PixelY(chunk) && openY < PixelY(chunk) + PixelHeight(chunk)));
        BeginMap(opening);
        Perf.Time("campworld.opening", () => PaintStep(_chunks[opening].AreaWidth * _chunks[opening].AreaHeight));
    }

    /// <summary>
    /// Advances one frame: moves the camera along the tour, paints a little more and
    /// redraws.
    /// </summary>
    public void Frame()
    {
        // The timing ends even when FrameCore throws.
        long start = Perf.Start();
        try { FrameCore(); }
        finally { Perf.End("camp.frame", start); }
    }

    private void FrameCore()
    {
        // The counter moves first so Tour uses the new frame. View then follows the new camera,
        // and Paint picks maps against that same view.
        _frames++;
        Tour(_frames);
        View();
        Paint();
        PeakTextures = Math.Max(PeakTextures, _textures.Count);
        if (_zoom <= MinZoom + 0.01) TexturesAtWidest = Math.Max(TexturesAtWidest, _textures.Count);
        // Printed on frames 1, 31, 61 and so on.
        if (_frames % 30 == 1) GD.Print($"CAMP WORLD VIEW f={_frames} scale={_zoom:F3} camera={_cameraX:F0},{_cameraY:F0} pictures={_textures.Count}");
        _maps.QueueRedraw();
        _overlay.QueueRedraw();
    }

    private int[] OverworldMaps()
    {
        // Example: if overworld map A has a flag row naming B as its replacement, B is left out of
        // the result even when B is itself on the overworld list.
        MapGlobalData globals = _content.FieldGlobals;
        // A map another flag switches away is that map's alternative, not an overworld member.
        var replacements = globals.FlagSwitchedMaps.Where(row => globals.OverworldMaps.Contains(row.Map))
            .Select(row => row.ReplacementMap).ToHashSet();
        return globals.OverworldMaps.Where(map => !replacements.Contains(map)).ToArray();
    }

    private (Chunk[] Chunks, int BlocksX, int BlocksY) Assemble()
    {
        int[] maps = OverworldMaps();
        // pitch is a layout's side in blocks. Scroll warps place neighbours 63 apart (see Step),
        // so a neighbour's first column or row lies on the last one of the map it borders.
        const int pitch = 64;

        // Breadth-first walk from the first overworld map, following scrolling warps whose
        // destination is also an overworld map. The first path to reach a map fixes its offset.
        // Later warps to that map are skipped here and only checked below.
        var offsets = new Dictionary<int, (int X, int Y)> { [maps[0]] = (0, 0) };
        var how = new Dictionary<int, string> { [maps[0]] = "warp" };
        var queue = new Queue<int>([maps[0]]);
        while (queue.Count > 0)
        {
            int at = queue.Dequeue();
            foreach (MapWarpEvent warp in _content.FieldSections(at).Warps)
            {
                if (!warp.Scroll || warp.Direction is not FieldDirection direction
                    || warp.Map is not int destination || !maps.Contains(destination)) continue;
                (int dx, int dy) = Step(direction);
                if (offsets.ContainsKey(destination)) continue;
                offsets[destination] = (offsets[at].X + dx, offsets[at].Y + dy);
                how[destination] = "warp";
                queue.Enqueue(destination);
            }
        }

        // Maps no warp reaches go a map-width to the right of the rest.
        foreach (int map in maps.Where(map => !offsets.ContainsKey(map)))
        {
            // Max is taken again for each map, so unreached maps line up along Y 0. If the
            // rightmost offset was 126, the first unreached map goes to 190 and the next to 254.
            offsets[map] = (offsets.Values.Max(offset => offset.X) + pitch, 0);
            how[map] = "chosen";
        }

        // Shifting by the smallest offsets makes every block coordinate zero or more, so the
        // leftmost and topmost placements end at 0.
        int originX = offsets.Values.Min(offset => offset.X);
        int originY = offsets.Values.Min(offset => offset.Y);
        Dictionary<int, (int BlockX, int BlockY)> placed = offsets.ToDictionary(
            pair => pair.Key,
            pair => (pair.Value.X - originX, pair.Value.Y - originY));

        // Each warp is checked against where the maps were placed: its cells must be the
        // border ones and its maps one map-width apart.
        foreach (int map in maps)
        {
            foreach (MapWarpEvent warp in _content.FieldSections(map).Warps)
            {
                if (!warp.Scroll || warp.Direction is not FieldDirection direction
                    || warp.Map is not int destination || !maps.Contains(destination)) continue;
                (int dx, int dy) = Step(direction);
                (int?, int?, int?, int?) cell = Cells(direction);
                // OffsetsAgree holds when the warp's trigger and destination match Cells for its
                // direction and the two maps sit exactly one Step apart. Two null int? values
                // compare equal, so the coordinate Cells leaves open must be missing on the warp
                // as well. Example: a Right warp agrees only with TriggerX 63, DestX 1, both Ys
                // null and a destination 63 blocks to the right.
                _warps.Add(new Warp(
                    map,
                    destination,
                    direction,
                    warp.TriggerX,
                    warp.TriggerY,
                    warp.DestX,
                    warp.DestY,
                    placed[destination].BlockX - placed[map].BlockX,
                    placed[destination].BlockY - placed[map].BlockY,
                    warp.TriggerX == cell.Item1 && warp.TriggerY == cell.Item2
                    && warp.DestX == cell.Item3 && warp.DestY == cell.Item4
                    && placed[destination].BlockX - placed[map].BlockX == dx
                    && placed[destination].BlockY - placed[map].BlockY == dy));
            }
        }

        Chunk[] chunks = new Chunk[maps.Length];
        for (int i = 0; i < maps.Length; i++)
        {
            int map = maps[i];
            // A map's footprint is the span of its sections' main layers.
            ImmutableArray<MapAreaDefinition> areas = _content.FieldSections(map).Areas;
            // The footprint of the main layers, clamped to the 0..63 layout. Sections starting at
            // x 2 and 5 and ending at 40 and 60 give AreaX 2 and AreaWidth 60 - 2 + 1 = 59.
            // Clamping each end to at least its start keeps the size at least 1.
            int areaX = Math.Clamp(areas.Min(area => area.MainLayerStartX), 0, pitch - 1);
            int areaY = Math.Clamp(areas.Min(area => area.MainLayerStartY), 0, pitch - 1);
            int areaWidth = Math.Clamp(areas.Max(area => area.MainLayerEndX), areaX, pitch - 1) - areaX + 1;
            int areaHeight = Math.Clamp(areas.Max(area => area.MainLayerEndY), areaY, pitch - 1) - areaY + 1;
            (int blockX, int blockY) = placed[map];
            chunks[i] = new Chunk(
                map,
                blockX,
                blockY,
                areaX,
                areaY,
                areaWidth,
                areaHeight,
                SeaBlock(map),
                how[map]);
        }

        // The world ends at the furthest footprint edge, not the furthest layout edge, so layout
        // blocks past it fall outside the world grid.
        int worldBlocksX = chunks.Max(chunk => chunk.BlockX + chunk.AreaX + chunk.AreaWidth);
        int worldBlocksY = chunks.Max(chunk => chunk.BlockY + chunk.AreaY + chunk.AreaHeight);
        GD.Print($"CAMP WORLD: {chunks.Length} chunks, world {worldBlocksX}x{worldBlocksY} blocks " +
                 $"({worldBlocksX * 24}x{worldBlocksY * 24} pixels)");
        foreach (Chunk chunk in chunks) GD.Print($"CAMP WORLD CHUNK map={chunk.Map} at={chunk.BlockX},{chunk.BlockY} " +
                                                  $"area={chunk.AreaX},{chunk.AreaY},{chunk.AreaX + chunk.AreaWidth - 1},{chunk.AreaY + chunk.AreaHeight - 1} " +
                                                  $"sea={chunk.Sea} how={chunk.How}");

        foreach (Chunk chunk in chunks)
            foreach (Region region in StoredRegions(chunk.Map).Distinct())
                GD.Print($"CAMP WORLD STORED map={chunk.Map} rect={region.X},{region.Y},{region.Width},{region.Height}");

        foreach (Warp warp in _warps)
            GD.Print($"CAMP WORLD WARP from={warp.From} dir={warp.Direction.ToString().ToLowerInvariant()} " +
                     $"trigger={Show(warp.TriggerX)},{Show(warp.TriggerY)} to={warp.To} dest={Show(warp.DestX)},{Show(warp.DestY)} " +
                     $"delta={warp.DeltaX},{warp.DeltaY} agrees={(warp.OffsetsAgree ? "yes" : "no")}");
        int agree = _warps.Count(warp => warp.OffsetsAgree);
        GD.Print($"CAMP WORLD WARPS: {_warps.Count} scrolling warps, {agree} agree with the world's offsets, " +
                 $"{_warps.Count - agree} contradict; {chunks.Count(chunk => chunk.How == "chosen")} chunks placed by choice");
        return (chunks, worldBlocksX, worldBlocksY);
    }

    private readonly List<Warp> _warps = [];

    /// <summary>
    /// Writes the whole world as one PNG: every map's footprint painted at once, land and sea as
    /// the tour shows them, coloured through the overworld palette, and the sea colour between
    /// the footprints.
    /// </summary>
    public void SaveAtlas(string path)
    {
        // This gives the tour's content with every map painted at once and each palette index
        // turned into RGB here. The sea colour fills everything no footprint covers. Where
        // footprints overlap, the later chunk's pixels are written last.
        var atlas = Image.CreateEmpty(WorldWidth, WorldHeight, false, Image.Format.Rgba8);
        atlas.Fill(_seaColour);
        foreach (Chunk chunk in _chunks)
        {
            MapGraphics graphics = _content.FieldMap(chunk.Map);
            MapLayout layout = graphics.ResolveLayout(_isFlagSet);
            // One byte per pixel holding a palette index, 24 pixels per block, so stride is the
            // row length in bytes.
            int stride = chunk.AreaWidth * 24;
            byte[] picture = new byte[stride * chunk.AreaHeight * 24];
            // The same blocks PaintStep paints, all in one go.
            for (int painted = 0; painted < chunk.AreaWidth * chunk.AreaHeight; painted++)
            {
                int x = chunk.AreaX + painted % chunk.AreaWidth;
                int y = chunk.AreaY + painted / chunk.AreaWidth;
                // Land blocks come from the layout resolved with the current flags, and any other
                // block becomes the map's sea block.
                int block = _land[_worldBlocksX * (chunk.BlockY + y) + chunk.BlockX + x] ? layout[x, y].Block : chunk.Sea;
                FieldPainter.PaintBlock(picture, null, stride, painted % chunk.AreaWidth * 24, painted / chunk.AreaWidth * 24, graphics, null, block);
            }
            int left = (int)PixelX(chunk), top = (int)PixelY(chunk);
            for (int py = 0; py < chunk.AreaHeight * 24; py++)
                for (int px = 0; px < stride; px++)
                {
                    (byte r, byte g, byte b) = _palette[picture[py * stride + px]].ToRgb8();
                    atlas.SetPixel(left + px, top + py, Color.Color8(r, g, b));
                }
        }
        // The directory is taken from the full path, so a bare file name still yields a directory
        // to create.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        atlas.SavePng(path);
        GD.Print($"CAMP WORLD ATLAS: {WorldWidth}x{WorldHeight} pixels, {_chunks.Length} maps, written to {path}");
    }

    /// <summary>
    /// Example for Up: the map above sits 63 blocks higher, so its row 63 lies on this map's row 0.
    /// The warp's landing row 62 in Cells is therefore one row further up than the trigger.
    /// </summary>
    private static (int X, int Y) Step(FieldDirection direction) => direction switch
    {
        FieldDirection.Up => (0, -63),
        FieldDirection.Down => (0, 63),
        FieldDirection.Left => (-63, 0),
        FieldDirection.Right => (63, 0),
        _ => throw new NotSupportedException($"a scroll warp moves straight, not {direction}"),
    };

    /// <summary>
    /// The border cells a scroll warp in this direction should have: its trigger's column
    /// or row and its destination's, the other coordinate left open.
    /// </summary>
    private static (int?, int?, int?, int?) Cells(FieldDirection direction) => direction switch
    {
        FieldDirection.Up => (null, 0, null, 62),
        FieldDirection.Down => (null, 63, null, 1),
        FieldDirection.Left => (0, null, 62, null),
        FieldDirection.Right => (63, null, 1, null),
        _ => throw new NotSupportedException($"a scroll warp moves straight, not {direction}"),
    };

    /// <summary>
    /// BlockX and BlockY place the whole 64-block layout on the world grid. AreaX to AreaHeight
    /// give the footprint within that layout, Sea is the block drawn for non-land, and How is
    /// "warp" or "chosen".
    /// </summary>
    private sealed record Chunk(
        int Map,
        int BlockX,
        int BlockY,
        int AreaX,
        int AreaY,
        int AreaWidth,
        int AreaHeight,
        int Sea,
        string How);

    /// <summary>
    /// One scrolling warp between overworld maps, with the placement delta actually used, kept for
    /// the printed check.
    /// </summary>
    private sealed record Warp(
        int From,
        int To,
        FieldDirection Direction,
        int? TriggerX,
        int? TriggerY,
        int? DestX,
        int? DestY,
        int DeltaX,
        int DeltaY,
        bool OffsetsAgree);

    /// <summary>
    /// The rectangle is half-open: X and Y are inside, X + Width and Y + Height are not. Value
    /// equality lets Distinct drop repeated rectangles.
    /// </summary>
    private readonly record struct Region(int X, int Y, int Width, int Height)
    {
        public bool Contains(int x, int y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
    }

    /// <summary>
    /// Open coordinates print as "-".
    /// </summary>
    private static string Show(int? cell) => cell?.ToString() ?? "-";

    private int SeaBlock(int map)
    {
        // Counts every block on the base layout's outer ring, rows 0 and 63 and columns 0 and 63,
        // with corners counted twice, and returns the most frequent block.
        MapLayout layout = _content.FieldMap(map).BaseLayout;
        var ring = new Dictionary<int, int>();
        void Count(int x, int y) { int b = layout[x, y].Block; ring[b] = ring.GetValueOrDefault(b) + 1; }

        for (int i = 0; i < 64; i++) { Count(i, 0); Count(i, 63); Count(0, i); Count(63, i); }
        return ring.OrderByDescending(pair => pair.Value).First().Key;
    }

    /// <summary>
    /// The colour the window beyond the world shows: the most common colour in the sea
    /// blocks' own pixels.
    /// </summary>
    private Color SeaColour()
    {
        var counts = new Dictionary<int, int>();
        foreach (Chunk chunk in _chunks)
        {
            MapGraphics graphics = _content.FieldMap(chunk.Map);
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 3; x++)
                {
                    MapTile tile = graphics.Blocks.Tile(chunk.Sea, x, y);
                    // Tiles that do not locate to a loaded tileset, or whose index is past its
                    // end, are left out of the count.
                    if (MapGraphics.LocateTile(tile.TileIndex) is not (int set, int index)) continue;
                    TileSet? tiles = graphics.Tilesets[set];
                    if (tiles == null || index >= tiles.TileCount) continue;
                    ReadOnlySpan<byte> texels = tiles.Tile(index);
                    for (int i = 0; i < texels.Length; i++)
                    {
                        int row = tile.Palette * 16 + texels[i];
                        counts[row] = counts.GetValueOrDefault(row) + 1;
                    }
                }
        }
        (byte r, byte g, byte b) = _palette[counts.OrderByDescending(pair => pair.Value).First().Key].ToRgb8();
        return Color.Color8(r, g, b);
    }

    /// <summary>
    /// Which blocks are land: neither blank nor the map's sea nor a stored copy source,
    /// and kept only in pieces a scroll warp reaches - its trigger strip or the cell it
    /// lands on.
    /// </summary>
    private bool[] ClassifyLand(Chunk[] chunks)
    {
        // First pass: a block is a land candidate unless it is block 0, the map's sea block or
        // inside a stored copy region. The whole 64 × 64 layout is scanned, not just the
        // footprint, and cells past the world's right or bottom edge are skipped. Where neighbours
        // share a border row or column, the chunk later in the array sets that cell.
        bool[] candidate = new bool[_worldBlocksX * _worldBlocksY];
        foreach (Chunk chunk in chunks)
        {
            List<Region> regions = StoredRegions(chunk.Map);
            MapLayout layout = _content.FieldMap(chunk.Map).BaseLayout;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    if (chunk.BlockX + x >= _worldBlocksX || chunk.BlockY + y >= _worldBlocksY) continue;
                    int block = layout[x, y].Block;
                    candidate[(chunk.BlockY + y) * _worldBlocksX + chunk.BlockX + x] =
                        block != 0 && block != chunk.Sea && !regions.Any(region => region.Contains(x, y));
                }
        }

        bool[] reached = new bool[candidate.Length];
        foreach (Chunk chunk in chunks)
        {
            foreach (MapWarpEvent warp in _content.FieldSections(chunk.Map).Warps.Where(warp => warp.Scroll))
            {
                // Second pass: mark what scroll warps touch. A missing trigger coordinate spans
                // 0..63, so a warp with only TriggerY 0 marks its map's whole top row, clipped to
                // the world. Its landing cell in the target map is marked too when both
                // destination coordinates are given.
                int left = chunk.BlockX + (warp.TriggerX ?? 0);
                int right = Math.Min(chunk.BlockX + (warp.TriggerX ?? 63), _worldBlocksX - 1);
                int top = chunk.BlockY + (warp.TriggerY ?? 0);
                int bottom = Math.Min(chunk.BlockY + (warp.TriggerY ?? 63), _worldBlocksY - 1);
                for (int y = top; y <= bottom; y++)
                    for (int x = left; x <= right; x++)
                        reached[y * _worldBlocksX + x] = true;

                if (warp.Map is int to && warp.DestX is int destX && warp.DestY is int destY)
                {
                    Chunk? target = chunks.FirstOrDefault(c => c.Map == to);
                    if (target is not null && target.BlockX + destX < _worldBlocksX && target.BlockY + destY < _worldBlocksY)
                        reached[(target.BlockY + destY) * _worldBlocksX + target.BlockX + destX] = true;
                }
            }
        }

        // Third pass: flood-fill four-way connected candidates from each unvisited one, using an
        // explicit stack. A whole piece becomes land when any of its cells was marked. Each cell
        // is visited once.
        bool[] land = new bool[candidate.Length];
        bool[] visited = new bool[candidate.Length];
        int kept = 0, dropped = 0;
        for (int start = 0; start < candidate.Length; start++)
        {
            if (!candidate[start] || visited[start]) continue;
            var piece = new List<int>();
            bool warped = false;
            var stack = new Stack<int>([start]);
            visited[start] = true;
            while (stack.Count > 0)
            {
                int at = stack.Pop();
                piece.Add(at);
                warped |= reached[at];
                int x = at % _worldBlocksX;
                int y = at / _worldBlocksX;
                foreach ((int dx, int dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = x + dx;
                    int ny = y + dy;
                    // Casting to uint turns a negative coordinate into a huge one, so one
                    // comparison per axis rejects both edges.
                    if ((uint)nx >= (uint)_worldBlocksX || (uint)ny >= (uint)_worldBlocksY) continue;
                    int next = ny * _worldBlocksX + nx;
                    if (!candidate[next] || visited[next]) continue;
                    visited[next] = true;
                    stack.Push(next);
                }
            }
            if (warped)
            {
                kept++;
                foreach (int cell in piece) land[cell] = true;
            }
            else
            {
                dropped++;
            }
            GD.Print($"CAMP WORLD LAND cells={piece.Count} " +
                     $"at={piece.Min(cell => cell % _worldBlocksX)},{piece.Min(cell => cell / _worldBlocksX)}," +
                     $"{piece.Max(cell => cell % _worldBlocksX)},{piece.Max(cell => cell / _worldBlocksX)} " +
                     $"warps={(warped ? "yes" : "no")}");
        }
        GD.Print($"CAMP WORLD LAND: {kept} pieces kept, {dropped} dropped (no warp reaches them)");
        return land;
    }

    /// <summary>
    /// The rectangles a map's blocks are copied from - flag copies, step and roof events
    /// and scripted copies - which are not taken as land.
    /// </summary>
    private List<Region> StoredRegions(int map)
    {
        // Rectangles are in layout block coordinates, the same ones ClassifyLand tests with
        // Region.Contains.
        var regions = new List<Region>();
        foreach (FlagBlockCopy copy in _content.FieldMap(map).FlagBlockCopies)
            regions.Add(new Region(copy.Source.X, copy.Source.Y, copy.Source.Width, copy.Source.Height));
        foreach (MapBlockCopyEvent step in _content.FieldSections(map).StepEvents)
            regions.Add(new Region(step.SourceX, step.SourceY, step.Width, step.Height));
        foreach (MapBlockCopyEvent roof in _content.FieldSections(map).RoofEvents)
            regions.Add(new Region(roof.SourceX, roof.SourceY, roof.Width, roof.Height));
        foreach ((int x, int y, int width, int height) in ScriptedBlockCopies(map))
            regions.Add(new Region(x, y, width, height));
        return regions;
    }

    /// <summary>
    /// The lookup is built for the whole overworld list on first use and then indexed by map
    /// number.
    /// </summary>
    private List<(int, int, int, int)> ScriptedBlockCopies(int map) =>
        (_scriptBlockCopies ??= _content.FieldScriptBlockCopySources(OverworldMaps()))[map];

    /// <summary>Paints a little more of the next map the view needs.</summary>
    private void Paint()
    {
        long start = Perf.Start();
        try { PaintCore(); }
        finally { Perf.End("camp.paint", start); }
    }

    private void PaintCore()
    {
        // A new map is picked only when none is under way. A map once begun is finished at
        // BlocksPerFrame a frame even if the camera has moved away, so a 63 × 63 footprint of 3969
        // blocks takes 16 frames. When nothing near the view is missing, the frame paints nothing.
        if (_painting < 0)
        {
            long start = Perf.Start();
            int? next = NextChunk();
            Perf.End("camp.pick", start);
            if (next is not int index) return;
            BeginMap(index);
        }
        PaintStep(BlocksPerFrame);
    }

    private void BeginMap(int index)
    {
        long start = Perf.Start();
        Chunk chunk = _chunks[index];
        _painting = index;
        _graphics = _content.FieldMap(chunk.Map);
        _layout = _graphics.ResolveLayout(_isFlagSet);
        _painted = 0;
        // Allocated once and reused while the maps keep the same size.
        int size = chunk.AreaWidth * 24 * chunk.AreaHeight * 24;
        // A new buffer is made only when the size changes, and it then becomes the kept one. A 59
        // × 63 footprint needs 1416 × 1512 = 2,140,992 bytes.
        _picture = _pictureBuffer.Length == size ? _pictureBuffer : _pictureBuffer = new byte[size];
        Perf.End("camp.begin", start);
    }

    /// <summary>Paints up to <paramref name="blocks"/> more blocks of the picture under way.</summary>
    private void PaintStep(int blocks)
    {
        // _painted walks the footprint row-major. With AreaWidth 59, block 60 is column 1 of row
        // 1: it is read from layout cell (AreaX + 1, AreaY + 1) and drawn at pixel (24, 24) of the
        // picture.
        var chunk = _chunks[_painting];
        int total = chunk.AreaWidth * chunk.AreaHeight;
        int stride = chunk.AreaWidth * 24;
        int done = 0;
        while (done < blocks && _painted < total)
        {
            int x = chunk.AreaX + _painted % chunk.AreaWidth;
            int y = chunk.AreaY + _painted / chunk.AreaWidth;
            int block = _land[_worldBlocksX * (chunk.BlockY + y) + chunk.BlockX + x] ? _layout![x, y].Block : chunk.Sea;
            FieldPainter.PaintBlock(_picture, null, stride, _painted % chunk.AreaWidth * 24, _painted / chunk.AreaWidth * 24, _graphics!, null, block);
            done++;
            _painted++;
        }
        // Only a finished picture becomes a texture, an R8 image with one byte per pixel. It is
        // stamped with the current frame for Evict, and the painting state is cleared so the next
        // Paint picks again.
        if (_painted < total) return;

        _textures[chunk.Map] = Perf.Time("camp.texture",
            () => ImageTexture.CreateFromImage(Image.CreateFromData(stride, chunk.AreaHeight * 24, false, Image.Format.R8, _picture)));
        _seenAt[chunk.Map] = _frames;
        _painting = -1;
        _graphics = null;
        _layout = null;
        _picture = [];
        Evict();
    }

    /// <summary>
    /// The next map worth painting: one not yet held whose picture would reach the view
    /// (and a margin round it), nearest its middle. Maps nothing of the view shows are
    /// not painted at all.
    /// </summary>
    private int? NextChunk()
    {
        // Distance is Manhattan, from a footprint's middle to the view's middle. A map whose
        // footprint, widened by 96 pixels (MarginBlocks × 24) on every side, misses the view is
        // skipped however near its middle is. Ties keep the earlier chunk.
        int best = -1;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < _chunks.Length; i++)
        {
            if (_textures.ContainsKey(_chunks[i].Map)) continue;
            double middleX = PixelX(_chunks[i]) + PixelWidth(_chunks[i]) / 2;
            double middleY = PixelY(_chunks[i]) + PixelHeight(_chunks[i]) / 2;
            double distance = Math.Abs(middleX - (_cameraX + _viewWidth / 2)) + Math.Abs(middleY - (_cameraY + _viewHeight / 2));
            if (!Touches(i, MarginBlocks * 24) || distance >= bestDistance) continue;
            bestDistance = distance;
            best = i;
        }
        return best is >= 0 ? best : null;
    }

    /// <summary>Keeps at most <see cref="MaxTextures"/> pictures, dropping the least recently shown.</summary>
    private void Evict()
    {
        // Each pass drops the held picture with the oldest stamp among those not overlapping the
        // view at all. Equal stamps still replace, so ties go to the later chunk. If every held
        // picture overlaps the view, the loop stops with more than MaxTextures held.
        while (_textures.Count > MaxTextures)
        {
            int oldest = -1;
            long least = long.MaxValue;
            for (int i = 0; i < _chunks.Length; i++)
            {
                int map = _chunks[i].Map;
                if (!_textures.ContainsKey(map) || Touches(i, 0) || _seenAt[map] > least) continue;
                oldest = i;
                least = _seenAt[map];
            }
            if (oldest < 0) return;
            _textures[_chunks[oldest].Map].Dispose();
            _textures.Remove(_chunks[oldest].Map);
            _seenAt.Remove(_chunks[oldest].Map);
        }
    }

    /// <summary>
    /// Pixel position of the footprint, not of the layout origin: BlockX 63 with AreaX 2 starts at
    /// (63 + 2) × 24 = 1560.
    /// </summary>
    private static double PixelX(Chunk chunk) => (chunk.BlockX + chunk.AreaX) * 24;
    private static double PixelY(Chunk chunk) => (chunk.BlockY + chunk.AreaY) * 24;
    private static double PixelWidth(Chunk chunk) => chunk.AreaWidth * 24;
    private static double PixelHeight(Chunk chunk) => chunk.AreaHeight * 24;

    /// <summary>
    /// The comparisons are strict, so a footprint whose edge only meets the view's edge does not
    /// count. margin widens the footprint on all four sides.
    /// </summary>
    private bool Touches(int index, int margin)
    {
        var chunk = _chunks[index];
        return PixelX(chunk) - margin < _cameraX + _viewWidth && PixelX(chunk) + PixelWidth(chunk) + margin > _cameraX &&
               PixelY(chunk) - margin < _cameraY + _viewHeight && PixelY(chunk) + PixelHeight(chunk) + margin > _cameraY;
    }

    /// <summary>
    /// Where the camera stops: the middle of each map's land, row of maps by row of maps,
    /// along each row and back along the next.
    /// </summary>
    private (double X, double Y)[] Waypoints()
    {
        var points = new List<(double X, double Y)>();
        // A row is the chunks sharing a BlockY. Stops run left to right on even rows and right to
        // left on odd ones, so each row starts at the end where the previous one finished. Tour
        // closes the loop from the last stop back to the first.
        var rows = _chunks.GroupBy(chunk => chunk.BlockY).OrderBy(row => row.Key).ToArray();
        for (int r = 0; r < rows.Length; r++)
        {
            var parts = rows[r].OrderBy(chunk => chunk.BlockX).ToArray();
            foreach (Chunk chunk in r % 2 is 0 ? parts : Enumerable.Reverse(parts))
                points.Add(LandCentre(chunk));
        }
        return [.. points];
    }

    /// <summary>The middle of a map's own land, not of its footprint - so the camera looks at something.</summary>
    private (double X, double Y) LandCentre(Chunk chunk)
    {
        // Averages the centres of the map's land blocks in layout coordinates, then offsets them
        // by the chunk's origin. Land at (10, 20) and (12, 20) averages to (11.5, 20.5), so with
        // BlockX 63 the stop's x is (63 + 11.5) × 24 = 1788.
        double sumX = 0, sumY = 0;
        int count = 0;
        for (int y = chunk.AreaY; y < chunk.AreaY + chunk.AreaHeight; y++)
            for (int x = chunk.AreaX; x < chunk.AreaX + chunk.AreaWidth; x++)
                if (_land[_worldBlocksX * (chunk.BlockY + y) + chunk.BlockX + x])
                {
                    sumX += x + 0.5;
                    sumY += y + 0.5;
                    count++;
                }
        // A map with no land to show: the middle of what it occupies.
        return count is 0
            ? ((chunk.BlockX + chunk.AreaWidth / 2.0) * 24,
               (chunk.BlockY + chunk.AreaHeight / 2.0) * 24)
            : ((chunk.BlockX + sumX / count) * 24,
               (chunk.BlockY + sumY / count) * 24);
    }

    /// <summary>
    /// The camera at a frame: a smooth curve through the tour's stops, one segment per
    /// stretch between them, while the zoom breathes between 1:2 and 2:1.
    /// </summary>
    private void Tour(long frame)
    {
        // The frame is wrapped into the loop, and leg lengths are subtracted until the remainder
        // fits in one leg. The last leg takes whatever remains, and t is how far through it, from
        // 0 to 1.
        double along = frame % _tourFrames;
        int segment = 0;
        for (; segment < _segmentFrames.Length - 1 && along >= _segmentFrames[segment]; along -= _segmentFrames[segment], segment++)
        {
        }
        double t = Math.Clamp(along / _segmentFrames[segment], 0, 1);
        int count = _tour.Length;
        // The four stops around the leg, wrapping at both ends, feed a uniform Catmull-Rom spline.
        // It gives stop segment at t 0 and the next stop at t 1, with tangents set by the stops on
        // either side, so legs join smoothly.
        var (x0, y0) = _tour[(segment + count - 1) % count];
        var (x1, y1) = _tour[segment];
        var (x2, y2) = _tour[(segment + 1) % count];
        var (x3, y3) = _tour[(segment + 2) % count];
        double t2 = t * t, t3 = t2 * t;
        double Point(double a0, double a1, double a2, double a3) => 0.5 *
            (2 * a1 + (-a0 + a2) * t + (2 * a0 - 5 * a1 + 4 * a2 - a3) * t2 + (-a0 + 3 * a1 - 3 * a2 + a3) * t3);

        // 1.25 ± 0.75 spans 0.5 to 2.0: the zoom is 1.25 at frame 0, 2.0 at 600, 1.25 at 1200 and
        // 0.5 at 1800. The curve point is put mid-view, and the camera is clamped so the view
        // stays inside the world.
        _zoom = 1.25 + 0.75 * Math.Sin(2 * Math.PI * (frame % ZoomPeriod) / ZoomPeriod);
        _viewWidth = ViewWidth / _zoom;
        _viewHeight = ViewHeight / _zoom;
        _cameraX = Math.Clamp(Point(x0, x1, x2, x3) - _viewWidth / 2, 0, WorldWidth - _viewWidth);
        _cameraY = Math.Clamp(Point(y0, y1, y2, y3) - _viewHeight / 2, 0, WorldHeight - _viewHeight);
    }

    private void View()
    {
        // The node is scaled by the zoom and shifted so world point (_cameraX, _cameraY) lands at
        // the top-left of the screen. The shader's pixel_scale is set to the same zoom.
        _maps.Position = new Vector2((float)(-_cameraX * _zoom), (float)(-_cameraY * _zoom));
        _maps.Scale = new Vector2((float)_zoom, (float)_zoom);
        _material.SetShaderParameter("pixel_scale", (float)_zoom);
    }

    /// <summary>Every held picture the view reaches, with the sea behind wherever nothing covers.</summary>
    private void DrawMaps(CanvasItem canvas)
    {
        long start = Perf.Start();
        try { DrawMapsCore(canvas); }
        finally { Perf.End("camp.drawmaps", start); }
    }

    private void DrawMapsCore(CanvasItem canvas)
    {
        // Drawing is in world pixels, and the node's transform from View maps it onto the screen.
        // Every picture drawn gets a fresh stamp, which keeps visible pictures newest for Evict.
        var view = new Rect2((float)_cameraX, (float)_cameraY, (float)_viewWidth, (float)_viewHeight);
        // Where the held pictures leave part of the view open, the sea shows.
        if (!Covers(view)) canvas.DrawRect(view, _seaColour);
        foreach (Chunk chunk in _chunks)
        {
            if (!_textures.TryGetValue(chunk.Map, out ImageTexture? texture)) continue;
            var rect = new Rect2((float)PixelX(chunk), (float)PixelY(chunk), (float)PixelWidth(chunk), (float)PixelHeight(chunk));
            if (!rect.Intersects(view)) continue;
            _seenAt[chunk.Map] = _frames;
            canvas.DrawTextureRect(texture, rect, false);
        }
    }

    /// <summary>
    /// Whether the held pictures cover the whole view: between every two neighbouring
    /// picture edges, the pictures stack from the view's top to its bottom.
    /// </summary>
    private bool Covers(Rect2 view)
    {
        // Each held picture is first clipped to the view. The view is cut into vertical strips at
        // every clipped edge and its own two edges. Each strip wider than 0.001 is tested along
        // its middle column, downwards from the top. A picture spanning that column whose top is
        // at or above the reach moves the reach to its bottom, and this repeats until nothing
        // grows. Example: pictures at x 0..100 and 100..256 over the full height give edges 0, 0,
        // 100, 100, 256, 256, and both real strips reach the bottom.
        float left = view.Position.X;
        float right = view.Position.X + view.Size.X;
        float top = view.Position.Y;
        float bottom = view.Position.Y + view.Size.Y;
        int count = 0;
        foreach (Chunk chunk in _chunks)
        {
            if (!_textures.ContainsKey(chunk.Map)) continue;
            float x0 = Math.Max((float)PixelX(chunk), left);
            float x1 = Math.Min((float)(PixelX(chunk) + PixelWidth(chunk)), right);
            float y0 = Math.Max((float)PixelY(chunk), top);
            float y1 = Math.Min((float)(PixelY(chunk) + PixelHeight(chunk)), bottom);
            if (x1 > x0 && y1 > y0) _clipped[count++] = new Rect2(x0, y0, x1 - x0, y1 - y0);
        }
        if (count == 0) return false;

        int edges = 0;
        _edges[edges++] = left;
        _edges[edges++] = right;
        for (int i = 0; i < count; i++)
        {
            _edges[edges++] = _clipped[i].Position.X;
            _edges[edges++] = _clipped[i].Position.X + _clipped[i].Size.X;
        }
        for (int i = 1; i < edges; i++)
        {
            // Insertion sort in place, with no allocation for the few edges held.
            float edge = _edges[i];
            int j = i - 1;
            for (; j >= 0 && _edges[j] > edge; j--) _edges[j + 1] = _edges[j];
            _edges[j + 1] = edge;
        }

        for (int i = 0; i + 1 < edges; i++)
        {
            if (_edges[i + 1] - _edges[i] < 0.001f) continue;
            float middle = (_edges[i] + _edges[i + 1]) / 2;
            float reach = top;
            bool grew = true;
            while (grew)
            {
                grew = false;
                for (int k = 0; k < count; k++)
                {
                    Rect2 rect = _clipped[k];
                    if (middle < rect.Position.X || middle > rect.Position.X + rect.Size.X) continue;
                    float rectTop = rect.Position.Y;
                    float rectBottom = rect.Position.Y + rect.Size.Y;
                    if (rectTop <= reach + 0.001f && rectBottom > reach)
                    {
                        reach = rectBottom;
                        grew = true;
                    }
                }
            }
            if (reach < bottom - 0.001f) return false;
        }
        return true;
    }

    private void DrawVignette(CanvasItem canvas)
    {
        long start = Perf.Start();
        // The overlay has no material and no scale, so the vignette stays fixed over the 256 × 224
        // view whatever the zoom.
        try { canvas.DrawTexture(_vignette, Vector2.Zero); }
        finally { Perf.End("camp.vignette", start); }
    }

    /// <summary>Darkens the view towards its edges, most at the corners.</summary>
    private static ImageTexture Vignette()
    {
        // Alpha grows with the cube of the larger of the horizontal and vertical distances from
        // the middle, each 0 at the middle and 1 at the edges, giving 0.16 up to 0.78. A pixel
        // halfway to a side has 0.5³ = 0.125, so its alpha is 0.16 + 0.62 × 0.125 = 0.2375.
        var image = Image.CreateEmpty(ViewWidth, ViewHeight, false, Image.Format.Rgba8);
        for (int y = 0; y < ViewHeight; y++)
            for (int x = 0; x < ViewWidth; x++)
            {
                double dx = Math.Abs(x + 0.5 - ViewWidth / 2.0) / (ViewWidth / 2.0);
                double dy = Math.Abs(y + 0.5 - ViewHeight / 2.0) / (ViewHeight / 2.0);
                double corners = Math.Pow(Math.Max(dx, dy), 3);
                double alpha = 0.16 + 0.62 * corners;
                image.SetPixel(x, y, new Color(0, 0, 0, (float)alpha));
            }
        return ImageTexture.CreateFromImage(image);
    }
}
