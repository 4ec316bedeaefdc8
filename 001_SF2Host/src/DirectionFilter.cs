namespace SF2.Host;

/// <summary>The pad filter for opposing directions.</summary>
public sealed class DirectionFilter
{
}
