/*
 * Holds the mutable field-map state: a 64-by-64 cell layout, a roof record that keeps the cells it
 * covered, the area bounds, 49 entity slots, roles, a pending event and dialogue values. FieldArea
 * is built from a map area definition and chooses which second-layer origin counts as the raised
 * layer. Copy returns a new state with fresh arrays, so changes to its layout, roof cells, entity
 * slots or dialogue names leave the source arrays untouched.
 */
using SF2.Core.Data.Graphics;
using SF2.Core.Data.Maps;
using System.Collections.Immutable;

namespace SF2.Core.Field;

public sealed record FieldArea(
    int Layer1StartX,
    int Layer1StartY,
    int Layer1EndX,
    int Layer1EndY,
    int Layer2StartX,
    int Layer2StartY,
    int BackgroundStartX,
    int BackgroundStartY,
    bool MapOnForeground)
{
    /// <summary>
    /// When MapOnForeground is set, this returns the background origin; otherwise it returns the
    /// foreground second-layer origin.
    /// </summary>
    public (int X, int Y) RaisedLayerStart() =>
        MapOnForeground ? (BackgroundStartX, BackgroundStartY) : (Layer2StartX, Layer2StartY);

    /// <summary>
    /// A null area throws before any field is read, and any nonzero LayerType sets MapOnForeground,
    /// so LayerType 1 makes RaisedLayerStart return the background origin.
    /// </summary>
    public static FieldArea From(MapAreaDefinition area)
    {
        ArgumentNullException.ThrowIfNull(area);
        return new FieldArea(
            area.MainLayerStartX,
            area.MainLayerStartY,
            area.MainLayerEndX,
            area.MainLayerEndY,
            area.SecondLayerForegroundStartX,
            area.SecondLayerForegroundStartY,
            area.SecondLayerBackgroundStartX,
            area.SecondLayerBackgroundStartY,
            area.LayerType != 0);
    }
}

public sealed record RoofState(
    bool Hidden,
    int X,
    int Y,
    int Width,
    int Height,
    MapCellInfo[] SavedCells)
{
    /// <summary>
    /// The default has no hidden roof and an empty saved-cell array, so Copy can clone SavedCells
    /// without a null check.
    /// </summary>
    public static RoofState None { get; } = new(
        Hidden: false,
        X: 0,
        Y: 0,
        Width: 0,
        Height: 0,
        SavedCells: Array.Empty<MapCellInfo>());
}

public sealed class FieldState
{
    public const int LayoutSize = 64;
    public const int EntitySlots = 49;
    public const int DialogueNameWords = 3;

    /// <summary>
    /// LayoutSize * LayoutSize gives 4096 cells.
    /// </summary>
    public MapCellInfo[] Layout { get; set; } = new MapCellInfo[LayoutSize * LayoutSize];
    public RoofState Roof { get; set; } = RoofState.None;
    public FieldArea? Area { get; set; }
    public FieldEntity[] Entities { get; set; } = CreateEmptyEntities();
    public EntityRoles Roles { get; set; } = new();
    public MapEvent? PendingEvent { get; set; }
    public int? TextCursor { get; set; }
    public int[] DialogueNames { get; set; } = new int[DialogueNameWords];
    public uint DialogueNumber { get; set; }
    public int EventRelativePosition { get; set; }

    /// <summary>
    /// Each array is copied with ToArray. Area and PendingEvent are shared as the same record
    /// instances, and roles are copied through EntityRoles.Copy.
    /// </summary>
    public static FieldState Copy(FieldState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return new FieldState
        {
            Layout = state.Layout.ToArray(),
            Roof = state.Roof with { SavedCells = state.Roof.SavedCells.ToArray() },
            Area = state.Area,
            Entities = state.Entities.ToArray(),
            Roles = EntityRoles.Copy(state.Roles),
            PendingEvent = state.PendingEvent,
            TextCursor = state.TextCursor,
            DialogueNames = state.DialogueNames.ToArray(),
            DialogueNumber = state.DialogueNumber,
            EventRelativePosition = state.EventRelativePosition
        };
    }

    private static FieldEntity[] CreateEmptyEntities()
    {
        var entities = new FieldEntity[EntitySlots];
        Array.Fill(entities, FieldEntity.Empty);
        return entities;
    }
}
