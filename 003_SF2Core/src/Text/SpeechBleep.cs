namespace SF2.Core.Text;

/// <summary>Sf2's "talking" bleep: it dings on every other glyph, starting over after a space.</summary>
public static class SpeechBleep
{
	/// <summary>The symbol a space encodes to.</summary>
	public const byte Space = 1;

	/// <summary>Record one glyph; whether this one bleeps. Feed it every glyph the VM draws, in order.</summary>
	public static bool Glyph(ref bool toggle, byte symbol)
	{
		// A space resets the toggle and never bleeps, so the first glyph after a space always
		// bleeps.
		if (symbol == Space) { toggle = false; return false; }
		toggle = !toggle;
		return toggle;
	}
}
