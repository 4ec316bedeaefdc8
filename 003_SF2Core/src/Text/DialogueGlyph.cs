namespace SF2.Core.Text;

/// <summary>A glyph of a dialogue line at pixel column <paramref name="X"/>.</summary>
public readonly record struct DialogueGlyph(byte Symbol, int X);
