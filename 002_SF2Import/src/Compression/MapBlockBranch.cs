namespace SF2.Import.Compression;

/// <summary>
/// The branches of the map block decoder.
/// </summary>
public enum MapBlockBranch
{
    /// <summary>
    /// Every member has an explicit value, so renumbering changes the branch a stored number means.
    /// </summary>
    Repeat = 0,
    NextTile = 1,
    PreviousTile = 2,
    HistoryRight = 3,
    HistoryBelow = 4,
    KeepFlags = 5,
    ExplicitFlags = 6,
    Absolute = 7,
    AbsoluteWide = 8,
    DeltaPositive = 9,
    DeltaNegative = 10,
}
