namespace SF2.Core.Script;

/// <summary>The random numbers that actscripts draw.</summary>
public interface IActscriptRandom
{
    /// <summary>A number from 0 to <paramref name="count"/> - 1.</summary>
    int Next(int count);
}
