/*
 * Serves a fixed grid of attack-priority bytes. The constructor rejects any shape other than 16
 * windows of 256 bytes each, so later lookups can index directly. For returns one byte widened to
 * int, and ForMage is For with movetype 11.
 */
using System.Collections.Immutable;
namespace SF2.Core.Data.Battles;

public sealed class AttackPriorityAdjustments
{
    public const int Movetypes = 16;
    public const int WindowSize = 256;
    public const int MageMovetype = 11;

    private readonly ImmutableArray<ImmutableArray<byte>> _windows;

    public AttackPriorityAdjustments(ImmutableArray<ImmutableArray<byte>> windows)
    {
        if (windows.Length != Movetypes) throw new ArgumentException($"There are {Movetypes} movetype entries, got {windows.Length}.", nameof(windows));
        foreach (var w in windows) if (w.Length != WindowSize) throw new ArgumentException($"Each table window is {WindowSize} bytes, got {w.Length}.", nameof(windows));
        _windows = windows;
    }

    public int For(int movetype, int classByte)
    {
        // The uint cast turns negatives into huge values, so one comparison rejects both ends; for
        // example, -1 becomes 4294967295.
        if ((uint)movetype >= Movetypes) throw new ArgumentOutOfRangeException(nameof(movetype));
        if ((uint)classByte >= WindowSize) throw new ArgumentOutOfRangeException(nameof(classByte));
        return _windows[movetype][classByte];
    }

    public int ForMage(int classByte) => For(MageMovetype, classByte);
}
