namespace SF2.Import.Compression;

/// <summary>
/// The branches of the map layout decoder.
/// </summary>
public enum MapLayoutBranch
{
    /// <summary>
    /// Every member has an explicit value, so renumbering changes the branch a stored number means.
    /// </summary>
    NewBlock = 0,

    CopyAbove = 1,

    CopyLeft = 2,

    LeftHistory = 3,

    AboveHistory = 4,

    ExplicitBlock = 5,
}
