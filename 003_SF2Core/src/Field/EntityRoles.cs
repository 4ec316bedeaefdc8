namespace SF2.Core.Field;

/// <summary>
/// The per-map roster of acting roles the savegame's entity list holds, for
/// <c>Entity_Array_Read_JumpTable</c> and its per-map readers.
/// </summary>
/// <remarks>
/// One entry per entity, the character number the entity names. <see cref="Copy"/> hands a caller its own
/// copy of the lists to mutate.
/// </remarks>
public sealed class EntityRoles
{
    /// <summary>
    /// The byte index list's size: sixty-four entries.
    /// </summary>
    public const int IndexListSize = 64;

    /// <summary>
    /// The allies the list holds: 32 entries, trailing zeros.
    /// </summary>
    public int[] Allies { get; set; } = new int[32];

    /// <summary>
    /// The NPCs the list holds: 31 entries.
    /// </summary>
    public int[] Npcs { get; set; } = new int[31];

    /// <summary>
    /// The map's raft: zero where a map places none.
    /// </summary>
    public int Raft { get; set; }

    /// <summary>
    /// The map's followers: character numbers. Empty where a map places none.
    /// </summary>
    public int[] Followers { get; set; } = [];

    /// <summary>
    /// A copy of the list, for a caller to mutate over the canonical rows.
    /// </summary>
    public static EntityRoles Copy(EntityRoles roles)
    {
        // A null source throws before anything is copied.
        ArgumentNullException.ThrowIfNull(roles);
        // Each array is spread into a new one, so mutating the copy's rows never reaches the
        // source's. Raft is a value and copies as one.
        return new EntityRoles
        {
            Allies = [.. roles.Allies],
            Npcs = [.. roles.Npcs],
            Raft = roles.Raft,
            Followers = [.. roles.Followers],
        };
    }
}
