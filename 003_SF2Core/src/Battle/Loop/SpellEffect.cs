using System.Collections.Immutable;

namespace SF2.Core.Battle.Loop;

/// <summary>A spell cast on a combatant. The optional field has a neutral default, so a spell
/// that does not record it leaves it clear.</summary>
/// <param name="Dealt">Hit points of harm actually applied to <paramref name="Target"/>, as the
/// replay shows it. It defaults to the neutral <c>-1</c>, meaning "not recorded", just as
/// <see cref="Attacked.Dealt"/> does.</param>
public sealed record SpellEffect(
    int Caster,
    int Target,
    int Spell,
    bool Failed,
    bool Critical,
    int Damage,
    int HpRecovered,
    int MpChange,
    StatusEffects Before,
    StatusEffects After,
    StatSnapshot Gains,
    bool TargetDefeated,
    int Dealt = -1) : BattleEvent;
