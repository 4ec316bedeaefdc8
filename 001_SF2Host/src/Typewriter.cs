using SF2.Core.Text;

namespace SF2.Host;

/// <summary>The typing of a dialogue: which of its glyphs sound the speaker's bleep.</summary>
public static class Typewriter
{
    /// <summary>The bleep's every-other-glyph toggle, carried from one glyph to the next.</summary>
    static bool _toggle;

    /// <summary>
    /// Records one typed step and tells whether it bleeps: a glyph does on every other one, starting
    /// over after a space (<see cref="SpeechBleep"/>); any other step never does and leaves the toggle.
    /// </summary>
    public static bool Bleeps(TypeStep step)
        => step.Kind == TypeKind.Glyph && SpeechBleep.Glyph(ref _toggle, step.Symbol);
}
