/*
 * Holds a map's event program set alongside its handler program addresses and a lookup from script
 * labels to uint addresses.
 */
using System.Collections.Immutable;
using SF2.Core;
using SF2.Core.Field;
using SF2.Core.Field.Events;
using SF2.Core.Script;

namespace SF2.Import.MapSetups;

public sealed record DecodedMapEventHandlerPrograms(
    MapEventProgramSet Programs,
    ImmutableArray<HandlerProgramAddresses> Addresses,
    IReadOnlyDictionary<ScriptLabel, uint> ScriptAddresses);
