using SF2.Host.Audio;

namespace SF2.Tests.Host;

public class BufferControllerTests
{
    // A ring of 7,200 frames (0.15 s at 48 kHz) fed 800-frame blocks: the target fill is 3,600.
    static BufferController Controller() => new(7200, 800);

    [Fact]
    public void PrimingFillsTheRingToHalfItsCapacity()
    {
        Assert.Equal(3600, Controller().Prime(0));
        Assert.Equal(600, Controller().Prime(3000));
        Assert.Equal(0, Controller().Prime(5000));
    }

    [Fact]
    public void ARingWithLessThanABlockLeftIsRefilledToTheTarget()
    {
        Assert.Equal(3100, Controller().Refill(500));
        Assert.Equal(0, Controller().Refill(800));
    }

    [Theory]
    [InlineData(3600, 800)]    // on target
    [InlineData(3801, 799)]    // past the tolerance of a quarter block: one frame shorter
    [InlineData(3399, 801)]    // below it: one frame longer
    [InlineData(4401, 720)]    // over a block above the target: a tenth of a block shorter
    public void ABlockIsTrimmedOrStretchedTowardsTheTarget(int available, int block)
    {
        var controller = Controller();

        Assert.Equal(block, controller.Decide(available));
        Assert.Equal((block == 799 ? 1 : 0, block == 801 ? 1 : 0, block == 720 ? 1 : 0),
            (controller.Trimmed, controller.Stretched, controller.Resyncs));
    }

    [Fact]
    public void ACutTakesFramesEvenlyOutOfTheBlock()
    {
        float[] mix = Enumerable.Range(0, 20).Select(i => (float)i).ToArray();   // 10 stereo frames

        Assert.Equal(8, BufferController.CutInterleaved(mix, 10, 2));
        Assert.Equal([0, 1, 2, 3, 6, 7, 8, 9, 10, 11, 12, 13, 16, 17, 18, 19], mix[..16]);
    }
}
