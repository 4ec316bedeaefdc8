using SF2.Core.Data.Graphics;
using System;

namespace SF2.Core.Script;

/// <summary>
/// Hooks a map script calls into. Optional hooks default to null and InBattle to true, so only
/// flag, random and cell lookups must be supplied.
/// </summary>
public record ActscriptEnvironment(

    // EF06: TestFlag — returns true if the given flag is set
    Func<int, bool> IsFlagSet,

    // Used by ActTurnInPlace (A782–A7E4)
    IActscriptRandom Random,

    // EE49: GetMapCell — returns the map cell type for a tile index (or -1 if out of range)
    Func<int, MapCellInfo> MapCell,

    bool InBattle = true,

    // A910: SoundCommand — plays a sound effect by index
    Action<int>? SoundCommand = null,

    // EFB9 == 4 check — used by EF4E (IF_COND_MET); false during normal gameplay
    bool IsFading = false,

    // B7FC–B940: MapBlockCopy — executes a copy-map-block with the given fill kind
    Action<MapBlockCopyKind>? MapBlockCopy = null,

    // E950: Returns (raisedLayerStart, raisedLayerEnd) for the Raised layer
    Func<(int Start, int End)>? RaisedLayerStart = null
);

public readonly record struct ActPointer(
    ActscriptProgram? Program,
    int Line);
