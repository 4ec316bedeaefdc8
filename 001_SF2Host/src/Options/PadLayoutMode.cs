namespace SF2.Host.Options;

/// <summary>Which pad buttons are A, B and C, in the order of the option's choices.</summary>
public enum PadLayoutMode
{
    Auto,
    Modern,
    Genesis,
}
