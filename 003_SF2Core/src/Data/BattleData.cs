using System;
using System.Collections.Immutable;

namespace SF2.Core.Data
{
    /// <summary>
    /// The battle tables: items, spells, classes, growth curves, and allies.
    /// </summary>
    public sealed class BattleData(
        ImmutableArray<ItemDefinition> items,
        SpellData spells,
        ClassData classes,
        ImmutableArray<GrowthCurve> growthCurves,
        ImmutableArray<AllyDefinition> allies)
    {
        public ImmutableArray<ItemDefinition> Items { get; } = items;
        public SpellData Spells { get; } = spells;
        public ClassData Classes { get; } = classes;
        public ImmutableArray<GrowthCurve> GrowthCurves { get; } = growthCurves;
        public ImmutableArray<AllyDefinition> Allies { get; } = allies;

        /// <summary>
        /// The growth block a class uses for an ally, or <see langword="null"/> when it has none. The
        /// search starts at the ally's row and moves on through the later rows, skipping a row whose
        /// growth is the same instance as the one searched just before.
        /// </summary>
        public ClassGrowth? FindGrowthBlock(int ally, int classIndex)
        {
            // Starts null so the first row is never skipped.
            AllyGrowth? resolved = null;

            // An ally at or past the end skips the loop and yields null; a negative ally throws.
            for (int i = ally; i < Allies.Length; i++)
            {
                AllyGrowth growth = Allies[i].Growth;

                // Only the instance searched just before is compared, so a shared growth is
                // searched once only while its rows are adjacent.
                if (ReferenceEquals(growth, resolved))
                    continue;

                resolved = growth;

                // The first matching block wins, even when a later row has one for the class.
                foreach (ClassGrowth block in growth.Blocks)
                    if (block.Class == classIndex)
                        return block;
            }

            return null;
        }

        /// <summary>
        /// The table a level-up draw is sampled from. The None entry holds no steps and is
        /// deliberately unsupported.
        /// </summary>
        public GrowthCurve Curve(GrowthCurveKind kind) => kind == GrowthCurveKind.None
            ? throw new ArgumentException("The None curve has no steps.", nameof(kind))
            : GrowthCurves[(byte)kind - 1];
    }
}
