using SF2.Core.Data.Graphics;

namespace SF2.Host;

/// <summary>
/// The pad filter for opposing directions. A pad can report Up with Down, or Left with Right, at
/// once (a keyboard, or a worn pad); the game is never shown both. On each axis the direction held
/// before its opposite was pressed is kept, and a pair that arrives in the same poll gives neither.
/// While a pair is held the filter is masked.
/// </summary>
public sealed class DirectionFilter
{
    /// <summary>The directions the last <see cref="Reduce"/> passed on.</summary>
    private PadDirections _last;

    /// <summary>True while the last <see cref="Reduce"/> found an opposing pair held.</summary>
    public bool Masked { get; private set; }

    /// <summary>One poll's directions with each opposing pair reduced to the side held before.</summary>
    public PadDirections Reduce(PadDirections raw)
    {
        Masked = false;
        var reduced = raw;
        foreach (var (one, other) in new[] { (PadDirections.Up, PadDirections.Down), (PadDirections.Left, PadDirections.Right) })
        {
            var pair = one | other;
            if ((raw & pair) != pair) continue;
            Masked = true;
            // Only a side that passed last poll passes again; with neither before, neither passes.
            reduced = (reduced & ~pair) | (_last & pair);
        }
        _last = reduced;
        return reduced;
    }

    /// <summary>Forgets the held directions and unmasks.</summary>
    public void Reset()
    {
        _last = PadDirections.None;
        Masked = false;
    }
}
