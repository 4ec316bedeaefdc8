namespace SF2.Core.Data.Battles;

using System.Collections.Immutable;

/// <summary>
/// One battle AI region. <see cref="Type"/> is 3 for a triangle, any other value for a quad.
/// </summary>
public sealed record AiRegion(int Type, ImmutableArray<AiPoint> Corners)
{
    /// <summary>
    /// Only 3 is a triangle; every other Type value, even 0, is treated as a quad.
    /// </summary>
    public bool IsTriangle => Type == 3;

    /// <summary>
    /// The filled vertices, triangles using the first three points and quads using the first four.
    /// </summary>
    public ReadOnlySpan<AiPoint> Vertices => Corners.AsSpan(0, IsTriangle ? 3 : 4);
}
