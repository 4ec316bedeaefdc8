using System.Collections.Immutable;

namespace SF2.Core.Text;

/// <summary>One indexed string, with its parsed token stream.</summary>
/// <remarks>Equality is the index plus the token sequence.</remarks>
public sealed record GameString(int Index, ImmutableArray<TextToken> Tokens)
{
	/// <summary>The bank: the index's high bits.</summary>
	public int Bank => Index >> 8;
	/// <summary>
	/// The low 8 bits: index 0x1234 is bank 0x12, entry 0x34.
	/// </summary>
	public int IndexInBank => Index & 0xFF;

	/// <summary>
	/// ImmutableArray equality compares the wrapped array reference, so the tokens are compared
	/// element by element.
	/// </summary>
	public bool Equals(GameString? other) =>
		other is not null && Index == other.Index && Tokens.AsSpan().SequenceEqual(other.Tokens.AsSpan());

	public override int GetHashCode()
	{
		var hash = new HashCode();
		hash.Add(Index);
		// Hashes the tokens element by element to stay consistent with Equals.
		foreach (var token in Tokens) hash.Add(token);
		return hash.ToHashCode();
	}
}
