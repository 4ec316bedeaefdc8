using System.Collections.Immutable;

namespace SF2.Core.Data
{
    /// <summary>
    /// The shared promotion tables.
    /// </summary>
    public sealed record PromotionData(
        ImmutableArray<byte> RegularBaseClasses,
        ImmutableArray<byte> RegularPromotedClasses,
        ImmutableArray<byte> SpecialBaseClasses,
        ImmutableArray<byte> SpecialPromotedClasses,
        ImmutableArray<byte> SpecialPromotionItems);
}
