namespace SF2.Core.Data
{
    /// <summary>
    /// One critical-hit setting.
    /// </summary>
    public sealed record CriticalHitDefinition(int Setting, byte OneInChance, byte DamageShift);
}
