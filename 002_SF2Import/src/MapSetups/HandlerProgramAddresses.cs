using System.Collections.Immutable;

namespace SF2.Import.MapSetups;

/// <summary>
/// Where one event-handler program sits: its entry, the addresses and
/// encodings of its lines, its label addresses and its native length.
/// </summary>
public sealed record HandlerProgramAddresses(
    int Handler,
    uint Entry,
    ImmutableArray<uint> LineAddresses,
    ImmutableArray<HandlerLineEncoding> LineEncodings,
    ImmutableArray<uint> LabelAddresses,
    int NativeLength);
