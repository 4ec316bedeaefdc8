namespace SF2.Core.Script;

/// <summary>Call a known native routine.</summary>
public sealed record CallNative(NativeRoutine Routine) : ScriptCommand(0xA)
{
}
