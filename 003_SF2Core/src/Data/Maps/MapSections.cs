using System.Collections.Immutable;
using SF2.Core.Field;

namespace SF2.Core.Data.Maps;

/// <summary>
/// The structured sections parsed from a map's section data.
/// </summary>
/// <param name="Areas">
/// Filter selection: each 32-byte entry defines one displayed area. Entries
/// run from the start of the section data until the first 32-byte block of
/// zeros (the terminator).
/// </param>
/// <param name="StepEvents">
/// FF 45: each 7-byte entry copies a 1x1 block from a 2x2 map block to a world
/// tile position when the player takes a step.
/// </param>
/// <param name="RoofEvents">
/// FF 46: each 11-byte entry copies a 2x2 roof block to a 4x4 sub-block
/// region when the player reads a sign.
/// </param>
/// <param name="Warps">FF 96: edge and door warps to other maps.</param>
/// <param name="OtherItems">
/// Any other recognised section (for example FF B7 items) whose length is
/// implied by its command byte.
/// </param>
public sealed record MapSections(
    ImmutableArray<MapAreaDefinition> Areas,
    ImmutableArray<MapBlockCopyEvent> StepEvents,
    ImmutableArray<MapBlockCopyEvent> RoofEvents,
    ImmutableArray<MapWarpEvent> Warps,
    ImmutableArray<MapItem> OtherItems);

/// <summary>
/// Scroll is always present, but each trigger, destination, map and facing value may be null when
/// the entry leaves it out. Direction is optional and defaults to null.
/// </summary>
public sealed record MapWarpEvent(
    int? TriggerX,
    int? TriggerY,
    bool Scroll,
    int? Map,
    int? DestX,
    int? DestY,
    int? Facing,
    FieldDirection? Direction = null);

/// <summary>
/// One placed item, as listed in OtherItems. Unlike the warp fields, position, flag and item are
/// all required.
/// </summary>
public sealed record MapItem(
    int X,
    int Y,
    int Flag,
    int Item);
