namespace SF2.Core.Battle.Loop;

/// <summary>
/// A single originally-painted cell, after the qty/height column layout has
/// been inverted back to a (column, height) pair. See <c>design/BATTLE.md §13</c>.
/// </summary>
public readonly record struct CellHighlight(int X, int Y, HighlightKind Kind);
