/*
 * Reaction step that carries a combatant's HP and MP, plus optional sound, status and Instant
 * settings.
 */
namespace SF2.Core.Battle.Loop;

using SF2.Core.Sound;

public sealed record React (int Combatant, int Hp, int Mp) :
    BattlesceneStep
{
    /// <summary>
    /// Null unless set in an object initializer.
    /// </summary>
    public SoundCommand? Sound { get; init; }

    public
    StatusEffects Status { get; init; }

    public bool Instant { get; init; }
}
