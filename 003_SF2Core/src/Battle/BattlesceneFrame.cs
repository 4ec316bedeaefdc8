namespace SF2.Core.Battle;

/// <summary>
/// The named bytes the battlescene animation scripts read and write.
/// </summary>
public sealed class BattlesceneFrame
{
    /// <summary>The combatant HP values.</summary>
    public int[] CombatantHp { get; set; } = System.Array.Empty<int>();

    /// <summary>The unnamed bytes that follow the HP values.</summary>
    public byte[] Unnamed { get; set; } = System.Array.Empty<byte>();

    /// <summary><c>Unstructured_Bat_DebugDodge</c>.</summary>
    public int DebugDodge { get; set; }

    /// <summary><c>Unstructured_Bat_DebugCritical</c>.</summary>
    public int DebugCritical { get; set; }

    /// <summary><c>Unstructured_Bat_DebugDouble</c>.</summary>
    public int DebugDouble { get; set; }

    /// <summary><c>Unstructured_Bat_DebugCounter</c>.</summary>
    public int DebugCounter { get; set; }

    /// <summary>The actor of the <c>Explode</c> handler.</summary>
    public int ExplodingActor { get; set; }

    /// <summary><c>Bat_Explode</c>.</summary>
    public int Explode { get; set; }

    /// <summary><c>Bat_SpecialCritical</c>.</summary>
    public int SpecialCritical { get; set; }

    /// <summary><c>Bat_IneffectiveAttackToggle</c>.</summary>
    public int IneffectiveAttackToggle { get; set; }

    /// <summary><c>Bat_DoubleAttack</c>.</summary>
    public int DoubleAttack { get; set; }

    /// <summary><c>Bat_CounterAttack</c>.</summary>
    public int CounterAttack { get; set; }

    /// <summary><c>Bat_SilencedCharAnim</c>.</summary>
    public int SilencedActor { get; set; }

    /// <summary><c>Bat_Inaction_Stun</c>.</summary>
    public int StunInaction { get; set; }

    /// <summary><c>Bat_Inaction_Curse</c>.</summary>
    public int CurseInaction { get; set; }

    /// <summary><c>Bat_MuddledCharAnim</c>.</summary>
    public int MuddledActor { get; set; }

    /// <summary><c>Bat_TargetIsOnSameSide</c>.</summary>
    public int TargetIsOnSameSide { get; set; }

    /// <summary><c>Bat_RangedAttack</c>.</summary>
    public int RangedAttack { get; set; }

    /// <summary><c>Bat_DedgeAttack</c>.</summary>
    public int Dodge { get; set; }

    /// <summary>Whether the target dies.</summary>
    public int TargetDies { get; set; }

    /// <summary><c>CriticalHit</c>.</summary>
    public int CriticalHit { get; set; }

    /// <summary>The ailment being inflicted.</summary>
    public int InflictAilment { get; set; }

    /// <summary><c>Hyper_Cutoff</c>.</summary>
    public int Cutoff { get; set; }
}
