using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// A weapon animation state — pose, mirror, priority layer, and the <b>base</b> sprite coordinate
/// before any facing mirror is applied.
///
/// <b>Important:</b> the coordinate stored here is NOT the final world pixel position. The circular
/// icon ring is authored for the unit's original heading and then all occupied squares are reflected
/// through the battlefield centre when the figure turns around, which re-mirrors the icon
/// automatically. The rings themselves are not separately mirrored in code.
/// </summary>
public readonly record struct WeaponView(
    int Frame,
    bool Mirrored,
    bool Flipped,
    bool OverFigure,
    /// <summary>Unmirrored world X.</summary>
    int X,
    /// <summary>Unmirrored world Y.</summary>
    int Y);

/// <summary>
/// A weapon flash state — one of the seven ordered states A–G that the four-frame loop cycles through.
/// Frame 0 (state G) is fixed and does not move with the smoothly-animated slot motion; frames 1–3
/// drift by a fraction of a pixel each, which is why the engine keeps two parallel position fields.
///
/// Superset dimensions (16x16 for both) reflect that the animation uses a fixed slot footprint;
/// every individual frame is smaller, and the frames are stacked top-to-bottom inside it.
/// </summary>
public readonly record struct FigureView(
    int Frame,
    int X,
    int Y,
    /// <summary>
    /// The engine's dissolve lane 0 or 1 for this frame.
    /// The render order already ensures the correct sprite is in front so a single-sample
    /// skip is usually invisible.
    /// </summary>
    int Dissolve)
{
    /// <summary>
    /// The figure frames always use a normal horizontal orientation;
    /// mirroring this type has never been observed and the fixed layer-A table has no mirror field.
    /// </summary>
    public bool Mirrored { get; init; } = false;
}

/// <summary>
/// A single visual status view (Silence, Stars or a corner of the Zzz ring) at its displayed
/// position. This is the POST-MIRROR trace the engine writes to $FF77BC...$FF77D4 — the four
/// 16x16 slots are fixed battle-UI regions, not gameplay grid squares.
///
/// Renderers should take this view struct as input but look up their texture pieces through
/// <see cref="Piece"/>, then apply tile-data base and priority/palette flags.
/// </summary>
public sealed record StatusView(
    /// <summary>Post-mirror world X of the status object's base coordinate.</summary>
    int X,
    /// <summary>Post-mirror world Y of the status object's base coordinate.</summary>
    int Y,
    /// <summary>Shares the VRAM plane with the Zzz object.</summary>
    StatusPiece Piece);
