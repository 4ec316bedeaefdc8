namespace
SF2.Core.Battle.Loop;

using SF2.Core.Sound;

public sealed record SetWindow (int Combatant,
    int
    Hp, int
    Mp) :
    BattlesceneStep
{
    /// <summary>
    /// This stays null unless set in an object initializer.
    /// </summary>
    public SoundCommand? Sound { get; init; }

    /// <summary>
    /// This is default(StatusEffects) unless set; it counts in equality.
    /// </summary>
    public
    StatusEffects Status { get; init; }

    /// <summary>
    /// The window is written over a full-screen fill: the background returns to its rest
    /// position, and an enemy's window marks the enemy as moved, so the next
    /// <see cref="EndAnimation"/> puts it back. False unless set in an object initializer.
    /// </summary>
    public bool Fill { get; init; }
}
