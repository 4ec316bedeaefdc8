namespace SF2.Core.Text;

/// <summary>What one typing step of a dialogue window does.</summary>
public enum TypeKind
{
    /// <summary>A glyph is drawn, held for the text speed.</summary>
    Glyph,

    /// <summary>A frame of a scroll or a clear of the window.</summary>
    Scroll,

    /// <summary>A delay control that a held button cuts short.</summary>
    Delay,

    /// <summary>A delay control of fixed length that no button cuts short.</summary>
    FixedDelay,

    /// <summary>A wait control: waits for a button, with the arrow where <see cref="TypeStep.Arrow"/> is set.</summary>
    WaitForButton,
}
