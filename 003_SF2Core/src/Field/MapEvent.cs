/*
 * A map event of one kind, with an optional map, position, facing and flags.
 */
namespace SF2.Core.Field;

public sealed record MapEvent(
    MapEventKind Kind,
    int Map = 0,
    int X = 0,
    int Y = 0,
    int Facing = 0,
    bool Scroll = false,
    bool Reload = false);
