namespace SF2.Core.Script;

/// <summary>Call a native routine that is not one of the known routines.</summary>
public sealed record CallUnknownNative(UnknownNativeRef Routine) : ScriptCommand(0xA);
