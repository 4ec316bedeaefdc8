namespace SF2.Core.Script;

/// <summary>A script world told of the script's timed waits.</summary>
public interface ITimedWaitWorld
{
    /// <summary>The script slept for <paramref name="frames"/> frames.</summary>
    void Slept(int frames);

    /// <summary>The script ended.</summary>
    void Ended();
}
