namespace SF2.Core.Script;

/// <summary>The source entity's number was copied into the target entity.</summary>
public sealed record EntityNumberCloned(int Source, int Copy) : ScriptEvent;
