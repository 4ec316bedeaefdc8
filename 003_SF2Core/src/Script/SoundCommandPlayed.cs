using SF2.Core.Sound;

namespace SF2.Core.Script;

/// <summary>A sound command was routed to the audio output layer.</summary>
public sealed record SoundCommandPlayed(SoundCommand Sound) : ScriptEvent;
