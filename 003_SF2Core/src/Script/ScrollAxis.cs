namespace SF2.Core.Script;

/// <summary>Axis along which an area layer scrolls.</summary>
public enum ScrollAxis
{
    /// <summary>Horizontal.</summary>
    X,

    /// <summary>Vertical.</summary>
    Y,
}
