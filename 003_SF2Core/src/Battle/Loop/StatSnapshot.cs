namespace SF2.Core.Battle.Loop;

/// <summary>
/// What Recalibrate can move in a battle, captured for the record and the diff.
/// </summary>
public readonly record struct StatSnapshot(int MaxHp, int MaxMp,
    int Attack, int Defense, int Agility, int Move)
{
    /// <summary>
    /// Only the low seven bits of agility are captured, so higher bits never show in a diff.
    /// </summary>
    internal static StatSnapshot Of(Combatant c) => new(
        c.HpMax, c.MpMax, c.Attack.Base, c.Defense.Base, c.Agility.Base & 0x7F, c.Move.Base);

    internal StatSnapshot Minus(StatSnapshot o) => new(
        MaxHp - o.MaxHp, MaxMp - o.MaxMp, Attack - o.Attack,
        Defense - o.Defense, Agility - o.Agility, Move - o.Move);

    public bool IsZero => this == default;
}
