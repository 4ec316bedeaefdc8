namespace SF2.Core.Text;

/// <summary>What one typing step of a dialogue window does.</summary>
public enum TypeKind
{
    Glyph,
    Scroll,
    Delay,
    FixedDelay,
    WaitForButton,
}
