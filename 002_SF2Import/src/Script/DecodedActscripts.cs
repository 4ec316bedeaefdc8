using SF2.Core.Script;

namespace SF2.Import.Script;

/// <summary>
/// Decoded actscripts plus the address every instruction was found at: <see cref="LineAddresses"/>
/// for the main region, <see cref="EntryAddresses"/> for each registered chain,
/// <see cref="WalkPathAddresses"/> for walk paths and
/// <see cref="InlineAddresses"/>/<see cref="InlineEnds"/> for inline scripts and where they end.
/// </summary>
public sealed class DecodedActscripts
{
    /// <summary>
    /// Maps a main-region line's address to its index in LineAddresses.
    /// </summary>
    private readonly Dictionary<uint, int> _lineAt;

    public DecodedActscripts(
        ActscriptLibrary library,
        IReadOnlyList<uint> lineAddresses,
        IReadOnlyDictionary<ActscriptRef, uint> entryAddresses,
        IReadOnlyDictionary<WalkPathRef, uint> walkPathAddresses,
        IReadOnlyDictionary<(int Map, int Trigger), uint> inlineAddresses,
        IReadOnlyDictionary<(int Map, int Trigger), uint> inlineEnds)
    {
        // ToDictionary throws on a repeated key, so every line address must be unique.
        _lineAt = lineAddresses.Select((a, i) => (a, i)).ToDictionary(p => p.a, p => p.i);
        Library = library;
        LineAddresses = lineAddresses;
        EntryAddresses = entryAddresses;
        WalkPathAddresses = walkPathAddresses;
        InlineAddresses = inlineAddresses;
        InlineEnds = inlineEnds;
    }

    public ActscriptLibrary Library { get; }
    public IReadOnlyList<uint> LineAddresses { get; }
    public IReadOnlyDictionary<ActscriptRef, uint> EntryAddresses { get; }
    public IReadOnlyDictionary<WalkPathRef, uint> WalkPathAddresses { get; }
    public IReadOnlyDictionary<(int Map, int Trigger), uint> InlineAddresses { get; }
    public IReadOnlyDictionary<(int Map, int Trigger), uint> InlineEnds { get; }

    /// <returns>The line's index in the main region, or -1.</returns>
    public int LineAt(uint address) => _lineAt.GetValueOrDefault(address, -1);

    /// <summary>The instruction at the address, or nothing.</summary>
    public ActPointer? PointerAt(uint address)
    {
        // Only main-region line starts resolve. Addresses known only from the entry, walk path or
        // inline maps give null.
        int line = LineAt(address);
        // The index is used as a line of Library.Program, so LineAddresses must follow that
        // program's line order.
        return line < 0 ? null : new ActPointer(Library.Program, line);
    }
}
