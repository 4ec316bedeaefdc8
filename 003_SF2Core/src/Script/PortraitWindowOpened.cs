namespace SF2.Core.Script;

/// <summary>
/// The player opened the portrait window. <paramref name="Portrait"/>
/// is the raw index from the script.
/// </summary>
public sealed record PortraitWindowOpened(int Portrait) : ScriptEvent;
