namespace SF2.Core.Battle.Rules;

/// <summary>The tail a turn's back half writes after the animation, which
/// ProcessKilledCombatants then reads:
/// DeadAndFleeingCombatantsList = $ffff, TargetDirection = $ff (the input
/// was captured before the move, so TargetDirection is $ff exactly when
/// that move killed someone), while DealsItemsTableEntry keeps whatever the
/// last healing spell wrote (battleturncharacterscript.asm:150-165).</summary>
public sealed record CasualtyReport(
    IReadOnlyList<byte> DeadList,
    // The ally that killed: the attacker, or the counter script's target
    // (CounterAttackScript.asm:640-657).
    byte FirstAlly);
