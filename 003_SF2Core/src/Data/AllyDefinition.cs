namespace SF2.Core.Data
{
    /// <summary>
    /// One static ally row: its start block and its growth.
    /// </summary>
    public sealed record AllyDefinition(int Index, string Name, AllyStartData Start, AllyGrowth Growth);
}
