/*
 * Holds an immutable set of exactly sixteen colours, decodes it from 32 big-endian bytes, and
 * defines equality and hashing over the colour values.
 */
using System.Text;
namespace SF2.Core.Data.Graphics;

public sealed record Palette
{
    public const int ColorCount = 16;
    public const int ByteLength = 32;

    /// <summary>
    /// A default (uninitialised) array or any length other than 16 is rejected, so every instance
    /// has exactly ColorCount colours.
    /// </summary>
    public Palette(System.Collections.Immutable.ImmutableArray<MdColor> colors) =>
        Colors = colors.IsDefault || colors.Length != ColorCount
            ? throw new ArgumentException($"A palette has exactly {ColorCount} colours.", nameof(colors))
            : colors;

    public System.Collections.Immutable.ImmutableArray<MdColor> Colors { get; }
    public MdColor this[int index] => Colors[index];

    public static Palette FromBigEndianBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != ByteLength)
            throw new ArgumentException($"A palette is {ByteLength} bytes, got {bytes.Length}.", nameof(bytes));
        var colors = System.Collections.Immutable.ImmutableArray.CreateBuilder<MdColor>(ColorCount);
        for (var i = 0; i < ColorCount; i++)
            colors.Add(new MdColor((ushort)((bytes[i * 2] << 8) | bytes[i * 2 + 1])));
        return new Palette(colors.MoveToImmutable());
    }

    /// <summary>
    /// Compares the colours element by element, because ImmutableArray equality on its own compares
    /// the underlying array reference, not its contents.
    /// </summary>
    public bool Equals(Palette? other) => other is not null && Colors.AsSpan().SequenceEqual(other.Colors.AsSpan());

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Hashes the same colour sequence that Equals compares, so equal palettes hash equally.
        foreach (var color in Colors) hash.Add(color);
        return hash.ToHashCode();
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("Palette");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
}
