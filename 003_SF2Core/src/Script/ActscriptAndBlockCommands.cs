/*
 * Immutable script command records that give an entity an actscript, either inline as bytes or by
 * reference, wait for an entity to idle, or set blocks from a source rectangle at a destination;
 * each passes ScriptCommand a fixed code.
 */
using System.Collections.Generic;

namespace SF2.Core.Script;

public sealed record SetEntityActscriptInline(int Entity, bool WaitUntilIdle, IReadOnlyList<byte> ActscriptBytes)
    : ScriptCommand(20);

public sealed record SetEntityActscript(int Entity, bool WaitUntilIdle, ActscriptRef Actscript)
    : ScriptCommand(21);

public sealed record WaitUntilEntityIdle(int Entity)
    : ScriptCommand(22);

public sealed record SetBlocks(int SourceX, int SourceY, int Width, int Height, int DestinationX, int DestinationY)
    : ScriptCommand(52);

public sealed record SetBlocksVar(int SourceX, int SourceY, int Width, int Height, int DestinationX, int DestinationY)
    : ScriptCommand(53);
