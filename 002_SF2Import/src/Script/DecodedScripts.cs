using SF2.Core.Script;

namespace SF2.Import.Script;

/// <summary>
/// Everything the script decoder produces: the command-stream
/// representation, and the address round-trip metadata used to rebuild the
/// stream byte-identically.
/// </summary>
public sealed class DecodedScripts
{
    /// <summary>
    /// The maps are stored as passed, not copied. Segment ids here equal each segment's position in
    /// Set.Segments, and the actscript, walk-path and unknown-native ids follow the decoder's
    /// first-seen order, so one id names the same item here and in Set.
    /// </summary>
    public DecodedScripts(
        ScriptSet set,
        IReadOnlyDictionary<int, uint> segmentBases,
        IReadOnlyDictionary<int, uint> entityListBases,
        IReadOnlyDictionary<string, uint> entryAddresses,
        IReadOnlyDictionary<int, uint> actscriptAddresses,
        IReadOnlyDictionary<int, uint> walkPathAddresses,
        IReadOnlyDictionary<int, uint> unknownNativeAddresses)
    {
        Set = set;
        SegmentBases = segmentBases;
        EntityListBases = entityListBases;
        // Holds each entry's address as given, so two names at one address both appear here while
        // sharing one label in Set.
        EntryAddresses = entryAddresses;
        ActscriptAddresses = actscriptAddresses;
        WalkPathAddresses = walkPathAddresses;
        UnknownNativeAddresses = unknownNativeAddresses;
    }

    /// <summary>
    /// The decoded scripts, with the command streams in
    /// <see cref="ScriptSet.Segments"/> and the entity lists in
    /// <see cref="ScriptSet.EntityLists"/>.
    /// </summary>
    public ScriptSet Set { get; }

    /// <summary>
    /// The ROM address of each actscript image, by actscript id.
    /// </summary>
    public IReadOnlyDictionary<int, uint> ActscriptAddresses { get; }

    /// <summary>
    /// The ROM address of each walk-path image, by id.
    /// </summary>
    public IReadOnlyDictionary<int, uint> WalkPathAddresses { get; }

    /// <summary>
    /// The call target address of each unknown native, by id.
    /// </summary>
    public IReadOnlyDictionary<int, uint> UnknownNativeAddresses { get; }

    /// <summary>
    /// The ROM address at which each segment's command stream begins, by segment id.
    /// </summary>
    public IReadOnlyDictionary<int, uint> SegmentBases { get; }

    /// <summary>
    /// The ROM address of each entity-list image, by entity-list id.
    /// </summary>
    public IReadOnlyDictionary<int, uint> EntityListBases { get; }

    /// <summary>
    /// The command-stream ROM address of each named entry point.
    /// </summary>
    public IReadOnlyDictionary<string, uint> EntryAddresses { get; }
}
