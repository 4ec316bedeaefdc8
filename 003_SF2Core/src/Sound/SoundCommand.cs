using System.Diagnostics.CodeAnalysis;

namespace SF2.Core.Sound;

/// <summary>
/// A raw SFX/music command word plus its classification. The low byte of the
/// word decides the kind:<code>
/// 240..255: control commands (wait, previous music, level, fade, stop, mute; 241-250 are no-ops)
/// 129..192: music with fade-in
/// 65..128 and 193..239: SFX sample
/// 0..64: music
/// </code>
/// </summary>
public readonly record struct SoundCommand(int Command, SoundKind Kind)
{
    /// <summary>Classify a raw command word.</summary>
    public static SoundCommand FromWord(int word) => new(word, Classify(word));

    /// <summary>
    /// The order of the checks matters: control bytes first, then the fade-in range, so that
    /// 129..192 is never caught by the broader SFX test.
    /// </summary>
    static SoundKind Classify(int word)
    {
        // Only the low byte is classified, but Command keeps the full word, so 0x1FF and -1 both
        // classify as Mute.
        int hi = word & 0xFF;
        if (hi >= 0xF0)
            return hi switch
            {
                240 => SoundKind.WaitForMusicEnd,
                251 => SoundKind.PlayPreviousMusic,
                252 => SoundKind.UpdateMusicLevel,
                253 => SoundKind.FadeOut,
                254 => SoundKind.StopMusic,
                255 => SoundKind.Mute,
                _ => SoundKind.Other, // 241-250: NOP
            };
        if (hi is >= 129 and <= 192)
            return SoundKind.MusicFadeIn;
        // Reached only with a byte below 240 and outside 129..192, so this covers 65..128 and
        // 193..239.
        if (hi >= 65)
            return SoundKind.Sfx;
        // No word is rejected, because every value maps to some kind.
        return SoundKind.Music; // 0-64
    }
}

/// <summary>The classification of a raw SFX/music command word (mutually exclusive).</summary>
public enum SoundKind
{
    /// <summary>Commands 0-64: select music.</summary>
    Music,

    /// <summary>Commands 65-128 and 193-239: SFX sample.</summary>
    Sfx,

    /// <summary>Commands 129-192: music with fade-in.</summary>
    MusicFadeIn,

    /// <summary>241-250: consumed/NOP.</summary>
    Other,

    /// <summary>240: wait until the current music ends.</summary>
    WaitForMusicEnd,

    /// <summary>251: resume the most recently played music.</summary>
    PlayPreviousMusic,

    /// <summary>252: apply the level settings to the current music.</summary>
    UpdateMusicLevel,

    /// <summary>253: fade out the current music.</summary>
    FadeOut,

    /// <summary>254: stop the current music.</summary>
    StopMusic,

    /// <summary>255: mute SFX and music.</summary>
    Mute,
}
