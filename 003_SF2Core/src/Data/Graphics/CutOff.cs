using SF2.Core.Battle;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// Geometric parameters of AnimateActionCancel's shifted-flash stripes.
/// </summary>
/// <remarks>
/// The flash starts at line 40 and covers the following 104 lines; each
/// handler call adds the next entry of the displacement steps.
/// </remarks>
public static class CutOff
{
    /// <summary>The affected white CRAM word.</summary>
    public const int FlashColor = 0xEEE;

    /// <summary>The first interrupted scanline.</summary>
    public const int FirstLine = 40;

    /// <summary>The length of the shifted white intervals.</summary>
    public const int Lines = 104;

    /// <summary>
    /// These fourteen steps sum to 26. Step i is added on handler call i + 2, so the first call
    /// adds nothing.
    /// </summary>
    private static readonly int[] Steps = [4, 3, 3, 3, 2, 2, 2, 2, 1, 1, 1, 1, 1, 0];

    /// <summary>Total displacement after <paramref name="counter"/> handler calls.</summary>
    public static int Displacement(int counter)
    {
        int total = 0;
        // Counters of 1 or less give 0, and counters of 15 or more give the full 26. For example,
        // counter 3 gives 4 + 3 = 7.
        for (int i = 0; i < System.Math.Clamp(counter - 1, 0, Steps.Length); i++)
        {
            total += Steps[i];
        }

        return total;
    }

    /// <summary>Direction of the displacement applied to <paramref name="line"/>: 1 or -1 in alternating 24-line bands.</summary>
    public static int Sign(int line) => (((line - FirstLine) / 24) % 2) == 0 ? 1 : -1;

    /// <summary>Whether <paramref name="line"/> lies in the visible interrupted region.</summary>
    public static bool Covers(int line) => line is >= FirstLine and < 144;
}
