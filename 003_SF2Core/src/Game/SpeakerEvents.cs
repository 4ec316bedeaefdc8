namespace SF2.Core.Game;

/// <summary>Open a speaker's portrait box and play a speech sound.</summary>
/// <param name="Portrait">The portrait art id, or null for the blank art (cid 0).</param>
/// <param name="SpeechSfx">The speech sound id.</param>
public sealed record SpeakerSet(int? Portrait, int SpeechSfx)
    : GameEvent
{
    /// <summary>The persisted layer's own portrait drawn into the
    /// bg1/bg2 portrait slot, or null when the slot is empty. A Say does not consume
    /// this — only a Portrait <c>Hide</c> does — so a Say and its fourth slot line can
    /// describe different portraits (LYT2 +12/+13).</summary>
    public int? DrawnPortrait { get; init; }
}

/// <summary>The speaker's portrait opened.</summary>
public sealed record SpeakerPortraitOpened : GameEvent;

/// <summary>The speaker's portrait closed.</summary>
public sealed record SpeakerPortraitClosed : GameEvent;

/// <summary>Player held the message box for slow reading (up held).</summary>
public sealed record MessageHeld() : GameEvent;

/// <summary>Message speed changed (0 normal, 1 fast, 2 slow).</summary>
public sealed record MessageSpeedChanged(int Speed) : GameEvent;
