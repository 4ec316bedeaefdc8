/*
 * Looks up a map sprite's portrait and speech sound by scanning the entries in order; the first
 * entry with that map sprite wins, so any later duplicate is never read.
 */
namespace SF2.Core.Data.Graphics;

using System.Collections.Immutable;

public readonly record struct SpriteDialogueEntry(int MapSprite, int Portrait, int SpeechSfx);

// The portrait and speech sound that go with a map sprite when it talks.
public sealed record SpriteDialogueTable(ImmutableArray<SpriteDialogueEntry> Entries)
{
    public const int NoPortrait = -1;
    public const int DefaultSpeechSfx = 74;

    public int PortraitOf(int mapSprite)
    {
        foreach (var entry in Entries)
            if (entry.MapSprite == mapSprite) return entry.Portrait;
        return NoPortrait;
    }

    public int SpeechSfxOf(int mapSprite)
    {
        foreach (var entry in Entries)
            if (entry.MapSprite == mapSprite) return entry.SpeechSfx;
        // An unlisted sprite still speaks with sound 74, even though PortraitOf gives it -1.
        return DefaultSpeechSfx;
    }
}
