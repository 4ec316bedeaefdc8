using SF2.Core.Battle.Rules;

namespace SF2.Core.Battle.Loop;

/// <summary>The outcome of one combatant attacking another.</summary>
/// <param name="Dodged">The target avoided the attack entirely.</param>
/// <param name="Dealt">Hit points of harm actually applied to <paramref name="Target"/>, as the
/// replay shows it. It can differ from <paramref name="Damage"/>. Defaults to the neutral
/// <c>-1</c>, meaning "not recorded".</param>
/// <param name="Ailment">A critical hit's bad status on the target. Defaults to none.</param>
/// <param name="MpDrained">A critical hit's stolen MP. Defaults to 0.</param>
public sealed record Attacked(
    int Attacker,
    int Target,
    AttackKind Kind,
    bool Dodged,
    int Damage,
    bool Critical,
    bool CutOff,
    bool TargetDefeated,
    StatusEffects Inflicted,
    int Dealt = -1,
    CriticalAilment? Ailment = null,
    int MpDrained = 0) : BattleEvent;
