using System.Collections.Immutable;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

/// <summary>ActivateEnemies (ActivateEnemies.asm): every turn's enemy
/// half runs its regions' trigger test over the ally slots (AI.AR2), then
/// walks the enemy slots once and lets the newly activated move.</summary>
public static class EnemyActivation
{
    private const int EnemiesStart = 0x80;
    private const int EnemyCount = 32;
    private const int AllyCount = 30;
    private const int NoRegion = 15;
    private const int RegionFlagsStart = 90;
    private const int PrimaryActive = 0x1;
    private const int SecondaryActive = 0x2;
    private const int RegionBits = 16;
    private const int EntrySize = 56;
    private const int GoldSize = 4;
    private const int OffsetHpCurrent = 14;      // O.HP_CURRENT
    private const int OffsetX = 46;              // O.X
    private const int OffsetActivation = 52;     // O.ACTIVATION
    private const int OffsetTriggerRegions = 54; // O.TRIGGERREGIONS
    // DealsItemsTable entry 0 layout (ItemsForSaleInBattleOffsets).
    private const int DealsHp = 10;
    private const int DealsX = 42;
    private const int DealsActivation = 48;
    private const int DealsTriggerRegions = 50;

    public static void ActivateEnemies(BattleState state, ImmutableArray<BattleSetup> setups)
    {
        if (state.Battle is not { } battle || battle < 0 || battle >= setups.Length)
            throw new NotSupportedException(
                $"{nameof(ActivateEnemies)} outside a battle with a known " +
                $"spriteset (battle {state.Battle?.ToString() ?? "none"})");

        var regions = setups[battle].Regions;
        // Each region owns one bit of the 16-bit NewlyTriggeredRegions.
        if (regions.Length > RegionBits)
            throw new NotSupportedException(
                $"{nameof(ActivateEnemies)} with {regions.Length} AI regions " +
                $"(NEWLY_TRIGGERED_BATTLE_REGIONS holds {RegionBits})");

        for (var index = EnemiesStart; index < EnemiesStart + EnemyCount; index++)
        {
            // Indexes Combatants by list position, not by Index: enemy $80 is position 32, and
            // positions 0-29 are read as allies below.
            var combatant = state.Combatants[EnemyCount + (index - EnemiesStart)];
            if (combatant.X < 0)
                continue; // off screen (:72-73)
            if (combatant.Hp == 0)
                continue; // dead (:147-168)

            // Only the first call while a region's bit is clear runs its ally test. The bit is
            // then set whether or not it triggered, so later calls skip the test.
            TriggerRegionsAndActivate(state, regions,
                combatant.Region1 ?? NoRegion, combatant.Region2 ?? NoRegion,
                combatant.Activation,
                activation => combatant.Activation = activation);
        }

        // Runs even when every enemy slot was skipped.
        FallThrough(state, regions);
    }

    /// <summary>The CPU-controlled allies fall through the enemy loop
    /// (:178-234): the deals table entry when it is live and on screen,
    /// tested exactly like an enemy but without the fool skip.</summary>
    private static void FallThrough(BattleState state, ImmutableArray<AiRegion> regions)
    {
        var deals = state.DealsItems;
        if (deals.Length <= DealsTriggerRegions)
            throw new NotSupportedException(
                $"{nameof(ActivateEnemies)} fall-through past the combatant " +
                $"table needs the deals stock (at least " +
                $"{DealsTriggerRegions + 1} bytes)");

        if ((sbyte)deals[DealsX] < 0)
            return; // off screen (:191-192)
        // HP, like the activation word below, is stored high byte first.
        if ((deals[DealsHp] << 8 | deals[DealsHp + 1]) == 0)
            return; // nothing left to deal (:193-199)

        var activation = deals[DealsActivation] << 8 | deals[DealsActivation + 1];
        var triggerRegions = deals[DealsTriggerRegions];

        TriggerRegionsAndActivate(state, regions,
            triggerRegions >> 4, triggerRegions & NoRegion, activation,
            newAct =>
            {
                // A changed copy replaces the array rather than writing into the one state held.
                var updated = (byte[])state.DealsItems.Clone();
                updated[DealsActivation] = (byte)(newAct >> 8);
                updated[DealsActivation + 1] = (byte)newAct;
                state.DealsItems = updated;
            });
    }

    private static void TriggerRegionsAndActivate(
        BattleState state, ImmutableArray<AiRegion> regions,
        int region1, int region2, int activation, Action<int> setActivation)
    {
        // With no regions, activation is left unchanged even when the combatant names a region.
        if (regions.Length == 0)
            return;

        for (var i = 0; i < regions.Length; i++)
        {
            if ((state.Ai.NewlyTriggeredRegions & 1 << i) is 0 && IsRegionTriggered(state, regions[i]))
                SetFlag(state, RegionFlagsStart + i);
            state.Ai = state.Ai with
            {
                NewlyTriggeredRegions = (ushort)(state.Ai.NewlyTriggeredRegions | 1 << i),
            };
        }

        if (region1 is NoRegion && region2 is NoRegion)
            return;

        if (region1 is not NoRegion && CheckFlag(state, RegionFlagsStart + region1))
        {
            // Region 1 wins when both flags are set. It sets bit 0 and leaves bit 1 as it was;
            // region 2 sets both bits.
            setActivation(activation & ~PrimaryActive | PrimaryActive);
        }
        else if (region2 is not NoRegion && CheckFlag(state, RegionFlagsStart + region2))
        {
            setActivation(activation & ~PrimaryActive | PrimaryActive | SecondaryActive);
        }
    }

    private static bool CheckFlag(BattleState state, int flag) =>
        Array.IndexOf(state.SetFlags, flag) >= 0;

    private static void SetFlag(BattleState state, int flag)
    {
        if (CheckFlag(state, flag))
            return;

        // SetFlags stays sorted and without duplicates.
        var flags = state.SetFlags.Append(flag).ToArray();
        Array.Sort(flags);
        state.SetFlags = flags;
    }

    /// <summary>IsRegionTriggered: the outer corners tested as the two
    /// triangles they bound (square), or the single enclosing triangle
    /// (triangle frame), with allies as test points.</summary>
    private static bool IsRegionTriggered(BattleState state, AiRegion region)
    {
        var corners = region.Corners;
        if (region.IsTriangle)
            return AreAnyAlliesInTriangle(state, corners[0], corners[1], corners[2]);

        // A square is split along the corner 1 to corner 3 diagonal.
        return AreAnyAlliesInTriangle(state, corners[0], corners[1], corners[3])
            || AreAnyAlliesInTriangle(state, corners[2], corners[1], corners[3]);
    }

    /// <summary>AreAnyAlliesInTriangle over the battle's combatant slots.</summary>
    private static bool AreAnyAlliesInTriangle(
        BattleState state, AiPoint v1, AiPoint v2, AiPoint v3)
    {
        for (var slot = 0; slot < AllyCount; slot++)
        {
            var ally = state.Combatants[slot];
            // HP $8000 and above (sign bit set) marks a fleeing ally.
            if (ally.Hp is 0 or >= 0x8000)
                continue; // dead or fleeing (:496-501)
            if (ally.X < 0 || ally.Y < 0)
                continue; // off screen (:504-511)

            if (IsAllyInTriangle(v1, v2, v3, new AiPoint(ally.X, ally.Y)))
                return true;
        }

        return false;
    }

    /// <summary>IsAllyInTriangle: on the boundary of one of the three
    /// edges, else inside all three (IsAllyInTriangle.asm).</summary>
    private static bool IsAllyInTriangle(
        AiPoint v1, AiPoint v2, AiPoint v3, AiPoint p)
    {
        // Position returns 0 above, 1 on the segment, 2 below, 3 degenerate. For an even result,
        // the point must be on the same side as the third vertex. A 3 skips that test on the first
        // two edges but fails on the third.
        var result = Position(v1, v2, p);
        if (result == 1)
            return true;
        if (result % 2 is 0 && Position(v1, v2, v3) != result)
            return false;

        result = Position(v3, v1, p);
        if (result == 1)
            return true;
        if (result % 2 is 0 && Position(v3, v1, v2) != result)
            return false;

        result = Position(v3, v2, p);
        if (result == 1)
            return true;
        if (result % 2 is not 0)
            return false;

        return Position(v3, v2, v1) == result;
    }

    /// <summary>CheckTestPointPositionRelativeToSegment: the x or y
    /// branch of the projection (division.asm:156-217), the test
    /// point on the segment, above or below it.</summary>
    private static int Position(AiPoint a, AiPoint b, AiPoint c)
    {
        // Coordinates are truncated to signed bytes.
        var aX = (sbyte)a.X;
        var aY = (sbyte)a.Y;
        var bX = (sbyte)b.X;
        var bY = (sbyte)b.Y;
        var cX = (sbyte)c.X;
        var cY = (sbyte)c.Y;

        // Projecting along the longer axis keeps the divisor the larger delta.
        if (Math.Abs(bX - aX) >= Math.Abs(bY - aY)) // x branch (:92-126)
        {
            var divisor = bX - aX;
            if (divisor != 0)
            {
                // Only the product's low 16 bits survive, read as signed.
                var product = (short)((bY - aY) * (cX - bX));
                var result = Project(bY, product, divisor);
                if ((short)result < 0)
                    return 2; // below: off by too much either way
                if ((ushort)result == (ushort)cY)
                    return Between(aX, bX, cX) ? 1 : 2; // on the segment
                // This compare is unsigned, so a negative test coordinate reads as large.
                return (ushort)result < (ushort)cY ? 2 : 0;
            }
            // a zero-length segment falls through to the y branch
        }

        var slope = bY - aY;
        if (slope is 0)
            return 3; // degenerate segment: ignored for collision
        {
            const int Above = 0;
            const int Below = 2;
            const int OnSegment = 1;

            var product = (short)((bX - aX) * (cY - bY));
            var result = Project(bX, product, slope);
            if ((short)result < 0)
                return Below;
            if ((ushort)result == (ushort)cX)
                return Between(aY, bY, cY) ? OnSegment : Below;
            return (ushort)result < (ushort)cX ? Below : Above; // GetVerticalSlope
        }
    }

    /// <summary>The shared projection (:152-157 and :218-223): the deltas
    /// product over the remaining delta as 16-bit divs.w quotient plus the
    /// known x or y, with divs.w's signed 16-bit overflow check.</summary>
    private static int Project(int end, short product, int divisor)
    {
        // C# integer division truncates toward zero, as divs.w does.
        var quotient = product / divisor; // divs.w, non-overflowing operands
        if (quotient is > short.MaxValue or < short.MinValue)
            throw new NotSupportedException(
                "CheckTestPointPositionRelativeToSegment: " +
                "divs.w overflow (unreachable with battle-sized coordinates)");
        return (short)(end + quotient); // addw sign-extends the word quotient
    }

    /// <summary>CheckTestPointIsInRange: the test value c lies between the
    /// ends a and b (either order), unsigned.</summary>
    private static bool Between(int a, int b, int c)
    {
        // Compared unsigned: -1 becomes $FFFF.
        var first = (ushort)a;
        var second = (ushort)b;
        var test = (ushort)c;
        return first >= second ? first >= test && test >= second : second >= test && test >= first;
    }
}
