/*
 * Script command holding integer Modifier and Entity values; its base receives constant 0x1D.
 */
namespace SF2.Core.Script;

public sealed record ShowPortrait(int Modifier, int Entity)
    : ScriptCommand(0x1D);
