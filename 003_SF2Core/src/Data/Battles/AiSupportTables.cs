/*
 * Immutable record wrapping one byte table; nothing checks its length against MovetypesNumber.
 */
using System.Collections.Immutable;
namespace SF2.Core.Data.Battles;

public sealed record AiSupportTables(ImmutableArray<byte> HealPriorityMovetypes)
{
    public const int MovetypesNumber = 13;
}
