/*
 * Immutable battle placement record whose two trigger coordinates are each nullable on their own.
 */
namespace SF2.Core.Data.Battles;

public sealed record BattleMapCoordinates(
    int Battle,
    int Map,
    int X,
    int Y,
    int Width,
    int Height,
    int? TriggerX,
    int? TriggerY
);
