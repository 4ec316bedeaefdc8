using SF2.Core.Sound;

namespace SF2.Core.Game;

/// <summary>A sound effect to play. <c>Stereo</c> is discrete; crossfade is encoded as <c>FadeTarget</c>.</summary>
public sealed record SoundPlayed(SoundCommand Sound) : GameEvent;
