namespace SF2.Core.Battle;

/// <summary>
/// A hero who walked onto a battle — the player's own <see cref="Game.PartyMember"/>, or an NPC who
/// joined for that fight. Carries the combat state that lives and dies with the battle: the combatant's
/// current stats (gear modifiers ride along on it) and its remaining MP. Never persisted; the battle
/// folds survivors' state back onto permanent members at its end (e.g. MP).
/// </summary>
/// <param name="NpcId">The joining NPC's id, or <c>null</c> for the player's own hero.</param>
/// <param name="Level">Level at entry; grows if the hero levels up mid-fight.</param>
public sealed record PartyCombatant(string ClassId, int Level, Stats.Stats Stats, int CurrentMp,
                                    string DisplayName, string? NpcId = null)
{
    /// <summary>True if this combatant is the given party slot of the player's own party.</summary>
    public bool IsOwner(int partySlot) => NpcId is null && PartySlot == partySlot;

    /// <summary>Position in the player's own party (0-based); <c>-1</c> for joined NPCs.</summary>
    public int PartySlot { get; init; } = -1;
}
