/*
 * Immutable x and y delta pair compared by value; its ints accept negative offsets.
 */
namespace SF2.Core.Data.Battles;

public readonly record struct StandbyOffset(int Dx, int Dy);
