/*
 * Script command holding Map, X, Y and Facing integers, with base constant 0x07.
 */
namespace SF2.Core.Script;

public sealed record Warp(int Map, int X, int Y, int Facing)
    : ScriptCommand(0x07);
