namespace SF2.Core.Data.Graphics;

/// <summary>
/// The frame timings that animate a casualty: its spins, then its rising puffs.
/// </summary>
public static class CasualtyPresentation
{
    public const int Spins = 12;

    public const int SpinFrames = 3;

    public const int DeathSoundFrame = 37;

    /// <summary>The rising puffs.</summary>
    public const int Puffs = 3;

    /// <summary>Frames each puff plays.</summary>
    public const int PuffFrames = 8;

    /// <summary>The puff particle.</summary>
    public const int PuffSprite = 63;

    public const int RemovedFrame = 61;

    public const int AfterFrames = 10;

    public const int TotalFrames = 70;

    public const int SpawnSpinFrames = 37;

    /// <summary>
    /// This reads as (11 - step) &amp; 3, so the spins face 3, 2, 1, 0 and repeat.
    /// </summary>
    public static int SpinFacing(int step) => 11 - step & 3;

    /// <summary>
    /// This equals step + 1, so puffs 0 to 2 face 1 to 3.
    /// </summary>
    public static int PuffFacing(int step) => 3 - (3 - 1 - step);

    /// <summary>
    /// Which spin [<paramref name="frame"/>] falls in; -1 after the spins.
    /// </summary>
    public static int SpinStep(int frame) => frame is >= 0 and < SpawnSpinFrames
        ? frame < 4 ? 0 : 1 + (frame - 4) / SpinFrames
        : -1;

    /// <summary>
    /// Which puff [<paramref name="frame"/>] falls in; -1 outside any puff.
    /// </summary>
    public static int PuffStep(int frame) => frame >= SpawnSpinFrames && frame < RemovedFrame
        ? (frame - SpawnSpinFrames) / PuffFrames
        : -1;

    /// <summary>
    /// This reads as (14 - step) &amp; 3; step 0 faces 2.
    /// </summary>
    public static int SpawnFacing(int step) => 11 - step + 3 & 3;
}
