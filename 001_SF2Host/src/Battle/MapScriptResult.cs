/*
 * Declares the map-script events reported to the caller as positional records deriving from
 * ScriptEvent, so each carries only data and compares by value.
 */
using System.Collections.Generic;
using SF2.Core.Script;
using SF2.Core.Sound;

namespace SF2.Host.Battle;

// Script events raised by map scripts and reported to the caller.

public sealed record MapEventLine(int Line, IReadOnlyList<int>? Names = null, uint? Number = null) : ScriptEvent;

public sealed record MessageSpeedSet(int Speed) : ScriptEvent;

/// <summary>
/// Portrait is nullable, so a speaker can be set with no portrait value.
/// </summary>
public sealed record MapSpeakerSet(int? Portrait, int SpeechSfx) : ScriptEvent;

public sealed record MapPortraitOpened() : ScriptEvent;

public sealed record MapDialogueClosed() : ScriptEvent;

public sealed record MapPortraitClosed() : ScriptEvent;

public sealed record MapMusicCue(SoundCommand Music) : ScriptEvent;
