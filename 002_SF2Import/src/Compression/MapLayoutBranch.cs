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

    /// <summary>A run of cells, each a copy of the cell one row up.</summary>
    RunFromAbove = 1,

    /// <summary>A run of cells, each a copy of its left neighbour.</summary>
    RunFromLeft = 2,

    LeftHistory = 3,

    AboveHistory = 4,

    ExplicitBlock = 5,
}
