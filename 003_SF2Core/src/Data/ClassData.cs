using System.Collections.Immutable;

namespace SF2.Core.Data
{
    /// <summary>
    /// The class table with its critical-hit settings, the shared promotion arrays, and the classes
    /// the blacksmith accepts.
    /// </summary>
    public sealed class ClassData(
        ImmutableArray<ClassDefinition> definitions,
        ImmutableArray<CriticalHitDefinition> criticalHits,
        PromotionData promotions,
        ImmutableArray<ushort> blacksmithEligibleClasses)
    {
        /// <summary>
        /// The index of the first promoted class.
        /// </summary>
        public const int FirstPromotedClass = 12;

        /// <summary>
        /// Rows are kept as given; nothing here checks a row's Index against its position.
        /// </summary>
        public ImmutableArray<ClassDefinition> Definitions { get; } = definitions;

        /// <summary>
        /// Each entry carries its own Setting; its array position is not checked against it.
        /// </summary>
        public ImmutableArray<CriticalHitDefinition> CriticalHits { get; } = criticalHits;

        public ImmutableArray<ushort> BlacksmithEligibleClasses { get; } = blacksmithEligibleClasses;

        public PromotionData Promotions { get; } = promotions;
    }
}
