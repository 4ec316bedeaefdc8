using System;

namespace SF2.Host.Audio;

/// <summary>
/// Keeps the audio generator's ring at a steady fill: primes it with silence once, refills it with
/// silence when it runs dry, and asks for blocks one frame longer or shorter (or cut back harder
/// when the ring is overfull) so the game's frame clock and the sound card's clock do not drift apart.
/// </summary>
public sealed class BufferController
{
    private readonly int _framesPerBlock;

    /// <summary>The fill, in frames, the controller steers the ring towards: half its capacity.</summary>
    private readonly int _target;

    /// <summary>How far the fill may wander from the target before a block is made one frame longer or shorter.</summary>
    private readonly int _tolerance;

    /// <summary>
    /// Sets up the controller for a ring of <paramref name="capacity"/> frames fed one block of
    /// <paramref name="framesPerBlock"/> frames per game frame.
    /// </summary>
    public BufferController(int capacity, int framesPerBlock)
    {
        _framesPerBlock = framesPerBlock;
        _target = capacity / 2;
        _tolerance = framesPerBlock / 4;
    }

    /// <summary>Blocks made one frame longer because the ring was running low.</summary>
    public long Stretched { get; private set; }

    /// <summary>Blocks made one frame shorter because the ring was filling up.</summary>
    public long Trimmed { get; private set; }

    /// <summary>Blocks cut back by more than two frames because the ring was overfull.</summary>
    public long Resyncs { get; private set; }

    /// <summary>
    /// The frames of silence to push at start-up so the ring, already holding
    /// <paramref name="queued"/> frames, starts at the target fill.
    /// </summary>
    public int Prime(int queued) => Math.Max(0, _target - queued);

    /// <summary>
    /// The frames of silence to push when the ring, holding <paramref name="available"/> frames,
    /// has less than one block left and so would run dry before the next block; 0 otherwise.
    /// </summary>
    public int Refill(int available) => available < _framesPerBlock ? _target - available : 0;

    /// <summary>
    /// The length the frame's block should have with <paramref name="available"/> frames waiting in
    /// the ring: one frame longer below the target, one shorter above it, and a tenth of a block
    /// shorter once the ring holds more than a block above the target.
    /// </summary>
    public int Decide(int available)
    {
        int excess = available - _target;
        if (excess > _framesPerBlock)
        {
            Resyncs++;
            return _framesPerBlock - _framesPerBlock / 10;
        }
        if (excess > _tolerance)
        {
            Trimmed++;
            return _framesPerBlock - 1;
        }
        if (excess < -_tolerance)
        {
            Stretched++;
            return _framesPerBlock + 1;
        }
        return _framesPerBlock;
    }

    /// <summary>
    /// Removes <paramref name="cut"/> frames, spread evenly over the block, from the first
    /// <paramref name="frames"/> interleaved stereo frames of <paramref name="mix"/>, closing the gaps
    /// in place, and returns the frames left.
    /// </summary>
    public static int CutInterleaved(float[] mix, int frames, int cut)
    {
        int kept = 0;
        int removed = 0;
        for (int i = 0; i < frames; i++)
        {
            // Frame i is dropped when it is the first frame at or past the next evenly spaced mark.
            if (removed < cut && i >= (long)(2 * removed + 1) * frames / (2 * cut))
            {
                removed++;
                continue;
            }
            mix[kept * 2] = mix[i * 2];
            mix[kept * 2 + 1] = mix[i * 2 + 1];
            kept++;
        }
        return kept;
    }
}
