using SF2.Core.Game;

namespace SF2.Core.Field;

/// <summary>
/// One parsed placement of the CHRDATA entity table.
/// </summary>
/// <param name="Present">The table slot for this entity number is non-null, i.e. the record carries a position.</param>
/// <param name="X">Parsed position in cells: column*2 + bit0.</param>
/// <param name="Y">Parsed position in cells: row*2 + bit1.</param>
/// <param name="Facing">Packed Z, 0 up..3 right.</param>
/// <param name="Sprite">chr | swap high bit.</param>
/// <param name="Layer">The entity's sort layer.</param>
/// <param name="Collision">The entity's collision bits.</param>
/// <param name="Look">The entity's look fields.</param>
/// <param name="Script">The entity's actscript; kind None where it has none.</param>
/// <param name="Follower">The seat this entity takes behind a leader; null where it moves on its own.</param>
/// <param name="Travel">The entity's move in flight; null where there is none.</param>
public sealed record FieldEntity(
    bool Present,
    int X,
    int Y,
    int Facing,
    int Sprite,
    int Layer,
    EntityCollision Collision,
    EntityLook Look,
    EntityActscript Script,
    FieldFollower? Follower = null,
    EntityTravel? Travel = null)
{
    /// <summary>An entity table slot that carries none.</summary>
    public static FieldEntity Empty { get; } =
        new(false, 0, 0, 0, 0, 0,
            new EntityCollision(false, false, false),
            new EntityLook(0, false, false, false, false, false, false),
            new EntityActscript(EntityActscriptKind.None, null),
            null,
            null);
}

/// <summary>
/// An entity's own move in flight.
/// </summary>
/// <param name="X">The cell the move started from and the position the record keeps.</param>
/// <param name="Y">The row the move started from.</param>
/// <param name="DestX">Where the move is heading.</param>
/// <param name="DestY">The row the move is heading to.</param>
public sealed record EntityTravel(int X, int Y, int DestX, int DestY)
{
    /// <summary>One grid cell in subpixels.</summary>
    public const int Cell = 384;

    /// <summary>The meaningful travel, or null where the position already equals a cell-aligned destination.</summary>
    public static EntityTravel? Of(int x, int y, int destX, int destY) =>
        x == destX && y == destY && destX % Cell == 0 && destY % Cell == 0
            ? null
            : new EntityTravel(x, y, destX, destY);
}

/// <summary>An entity's seat behind its leader.</summary>
/// <param name="Leader">The record index whose position the entity follows.</param>
/// <param name="OffsetX">Signed offset from the leader on X.</param>
/// <param name="OffsetY">Signed offset from the leader on Y.</param>
public sealed record FieldFollower(int Leader, int OffsetX, int OffsetY);
