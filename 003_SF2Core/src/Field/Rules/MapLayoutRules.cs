using System;
using System.Collections.Immutable;
using SF2.Core.Battle.Loop;
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using SF2.Core.Game;

namespace SF2.Core.Field.Rules;

/// <summary>
/// The base layout's mutations: block copies, doors, and the roof —
/// <c>src/map_layout.asm</c>. The data files hold the copies' sources
/// (<see cref="MapBlockCopyEvent"/>); the mutable layout is
/// <see cref="FieldState.Layout"/>.
/// </summary>
public static class MapLayoutRules
{
    /// <summary>Units per cell (<c>UNITS_PER_CELL</c>).</summary>
    public const int UnitsPerCell = 384;

    /// <summary>
    /// <c>InitializeMapEntities</c>' <c>.copyMapBlocks</c> sub-routine: a
    /// block copy of an unsigned <paramref name="width"/> by an unsigned
    /// <paramref name="height"/> cells from <paramref name="sourceX"/>,<paramref name="sourceY"/>
    /// to <paramref name="destX"/>,<paramref name="destY"/> — layout by layout.
    /// </summary>
    public static void CopyMapBlocks(FieldState field, int sourceX, int sourceY, int width, int height, int destX, int destY)
    {
        ArgumentNullException.ThrowIfNull(field);

        // The .getY/.getX loops run COUNTER..-1 through a signed byte: a
        // zero count is not an empty copy but 65536 of them. Never met.
        if (width <= 0 || height <= 0)
        {
            throw new NotSupportedException($"A block copy of an empty {width}x{height} rectangle (the ROM would loop 65536 times).");
        }

        // Cells are copied row by row, each read just before its write. Where the destination
        // overlaps the source below or to the right, later reads see cells this copy already
        // wrote.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                Write(field, destX + x, destY + y, Read(field, sourceX + x, sourceY + y));
            }
        }
    }

    /// <summary>
    /// <c>CheckEntityStepEvents</c>→<c>.doors</c>: a step landing on a door
    /// event's trigger rewrites the rectangle the event points at. Returns
    /// whether the player landed on a trigger.
    /// <para>
    /// Doors and roofs copy the same way; a source row that reads as a
    /// negative signed byte clears the rectangle instead.
    /// </para>
    /// </summary>
    public static bool OpenDoor(FieldState field, ImmutableArray<MapBlockCopyEvent> stepEvents, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(field);

        foreach (MapBlockCopyEvent door in stepEvents)
        {
            // Only the first event on this cell runs.
            if (door.TriggerX != x || door.TriggerY != y)
            {
                continue;
            }

            // SourceY is read as a signed byte, so 128..255 become -128..-1. A source row of 200
            // (-56) therefore clears.
            if (SignedByte(door.SourceY) < 0)
            {
                // Copying "blocks" from void rows draws nothing of them —
                // the rectangle is cleared.
                ClearCells(field, door.DestX, door.DestY, door.Width, door.Height);
            }
            else
            {
                CopyMapBlocks(field, door.SourceX, door.SourceY, door.Width, door.Height, door.DestX, door.DestY);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// <c>PerformMapBlockCopyScript</c>: hides the roof triggered at the
    /// player's cell, remembering what the layout drew there, so
    /// <see cref="RestoreRoof"/> can draw it back. Nothing happens while a
    /// roof is already hidden.
    /// </summary>
    public static void PerformMapBlockCopyScript(FieldState field, ImmutableArray<MapBlockCopyEvent> roofEvents, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(field);

        // Only one hidden roof is kept; hiding another would overwrite the saved cells the restore
        // needs.
        if (field.Roof.Hidden)
        {
            return;
        }

        foreach (MapBlockCopyEvent roof in roofEvents)
        {
            if (roof.TriggerX != x || roof.TriggerY != y)
            {
                continue;
            }

            field.Roof = HideRoof(field, roof);
            break;
        }
    }

    /// <summary>
    /// Restores the saved cells over the roof's, and stops the hiding. A
    /// no-op while the roof is shown.
    /// </summary>
    public static void RestoreRoof(FieldState field)
    {
        ArgumentNullException.ThrowIfNull(field);

        RoofState roof = field.Roof;

        if (!roof.Hidden)
        {
            return;
        }

        // Every saved cell is written back, so any change made inside the rectangle while the roof
        // was hidden is lost.
        for (int y = 0; y < roof.Height; y++)
        {
            for (int x = 0; x < roof.Width; x++)
            {
                Write(field, roof.X + x, roof.Y + y, roof.SavedCells[y * roof.Width + x]);
            }
        }

        field.Roof = RoofState.None;
    }

    /// <summary>
    /// <c>toggle_roof_on_map_load</c>: runs a map's roof script when one of
    /// its rectangles, taken relative to the area's second layer
    /// foreground start, covers the entity's cell.
    /// </summary>
    public static void ToggleRoofOnMapLoad(FieldState field, ImmutableArray<MapBlockCopyEvent> roofEvents, MapAreaDefinition area, int entityX, int entityY)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(area);

        // Word arithmetic throughout: the operands are 16-bit in the ROM,
        // and the rectangle's end wraps rather than saturating.
        int entityWorldX = Word(entityX * UnitsPerCell);
        int entityWorldY = Word(entityY * UnitsPerCell);

        foreach (MapBlockCopyEvent roof in roofEvents)
        {
            // The difference wraps to 16 bits before scaling. DestX 2 from a start of 5 becomes
            // 65533, giving 64384 units.
            int startWorldX = Word((ushort)(roof.DestX - area.SecondLayerForegroundStartX) * UnitsPerCell);
            int startWorldY = Word((ushort)(roof.DestY - area.SecondLayerForegroundStartY) * UnitsPerCell);
            // The end keeps only 8 bits of its cell. DestX 10 from a start of 0 with width 3 gives
            // cell 12, or 4608 units; a sum of 256 would wrap to 0.
            int endWorldX = Word((byte)(roof.DestX - area.SecondLayerForegroundStartX + roof.Width - 1) * UnitsPerCell);
            int endWorldY = Word((byte)(roof.DestY - area.SecondLayerForegroundStartY + roof.Height - 1) * UnitsPerCell);

            // Both ends of the range are inclusive.
            if (entityWorldX < startWorldX || entityWorldY < startWorldY || entityWorldX > endWorldX || entityWorldY > endWorldY)
            {
                continue;
            }

            // The hide goes through the trigger, so it finds the first roof event on that cell and
            // keeps the one-hidden-roof guard.
            PerformMapBlockCopyScript(field, roofEvents, roof.TriggerX, roof.TriggerY);
            break;
        }
    }

    /// <summary>
    /// <c>ResetCurrentMap</c>: the current layout cleared, then its roof
    /// toggled for the area at the map's origin — a start position standing
    /// in a roof rectangle hides it before the first draw.
    /// </summary>
    public static void ResetCurrentMap(FieldState field, MapSections sections, int entityX, int entityY)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(sections);

        // Every cell returns to its default value before the roof check.
        Array.Fill(field.Layout, default(MapCellInfo));
        ToggleRoofOnMapLoad(field, sections.RoofEvents, AreaAt(sections.Areas, 0, 0), entityX, entityY);
    }

    /// <summary>The map's area under cell <paramref name="x"/>,<paramref name="y"/>, or its first one.</summary>
    public static MapAreaDefinition AreaAt(ImmutableArray<MapAreaDefinition> areas, int x, int y)
    {
        if (areas.IsDefaultOrEmpty)
        {
            throw new ArgumentException("A map's area table has at least one entry (MapSectionsImporter refuses an empty one).", nameof(areas));
        }

        foreach (MapAreaDefinition area in areas)
        {
            // Bounds are inclusive, and the first area in table order that contains the cell wins.
            if (x >= area.MainLayerStartX && y >= area.MainLayerStartY && x <= area.MainLayerEndX && y <= area.MainLayerEndY)
            {
                return area;
            }
        }

        return areas[0];
    }

    /// <summary>
    /// <c>LoadHideMapRoofEvent</c>: saves the rectangle's cells, then draws
    /// the copy's source over it (or clears it, for the void-rows source).
    /// </summary>
    private static RoofState HideRoof(FieldState field, MapBlockCopyEvent copy)
    {
        int width = copy.Width;
        int height = copy.Height;

        if (width <= 0 || height <= 0)
        {
            throw new NotSupportedException($"A roof event of an empty {width}x{height} rectangle (the ROM would loop 65536 times).");
        }

        // Cells are saved row-major: a 3x2 roof saves 6 cells, with row 1 starting at index 3.
        MapCellInfo[] saved = new MapCellInfo[width * height];
        bool clears = SignedByte(copy.SourceY) < 0;

        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // Each cell is saved before it is overwritten, so the restore gets the layout as
                // it was.
                int destination = IndexOf(copy.DestX + column, copy.DestY + row);
                saved[row * width + column] = field.Layout[destination];
                field.Layout[destination] = clears ? default : Read(field, copy.SourceX + column, copy.SourceY + row);
            }
        }

        return new RoofState(true, copy.DestX, copy.DestY, width, height, saved);
    }

    private static void ClearCells(FieldState field, int destX, int destY, int width, int height)
    {
        // The ROM's counter is a signed byte stepped down to -1: a zero
        // count is 65536 blocks, not none.
        if (width <= 0 || height <= 0)
        {
            throw new NotSupportedException($"A block copy of an empty {width}x{height} rectangle (the ROM would loop 65536 times).");
        }

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                field.Layout[IndexOf(destX + x, destY + y)] = default;
            }
        }
    }

    private static MapCellInfo Read(FieldState field, int x, int y) => field.Layout[IndexOf(x, y)];

    private static void Write(FieldState field, int x, int y, MapCellInfo cell)
    {
        field.Layout[IndexOf(x, y)] = cell;
    }

    private static int IndexOf(int x, int y)
    {
        // The unsigned cast also rejects negative cells. A copy crossing the edge throws only
        // after writing the cells before it.
        if ((uint)x >= 64 || (uint)y >= 64)
        {
            throw new NotSupportedException($"A block copy touches cell ({x},{y}), outside the 64x64 layout (the ROM writes past it).");
        }

        // Row by row, 64 cells a row.
        return (y * 64) + x;
    }

    /// <summary>
    /// Only the low byte counts: 255 gives -1, and 383 gives 127.
    /// </summary>
    private static int SignedByte(int value) => unchecked((sbyte)value);

    private static int Word(int value) => unchecked((ushort)value);
}
