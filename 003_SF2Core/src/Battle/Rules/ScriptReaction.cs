namespace SF2.Core.Battle.Rules;

/// <summary>
/// The outcome of one strike reaction script, in the same terms the formula
/// paths use - with a kill shot reporting <see cref="Kill"/>.
/// </summary>
/// <param name="Combatant">The combatant the reaction published.</param>
/// <param name="HpChange">Published hp_change, <see cref="Kill"/> for Kill.</param>
/// <param name="MpChange">Published mp_change, <see cref="Kill"/> for Kill.</param>
/// <param name="Status">Published status, bit flags.</param>
/// <param name="Flags">Published flags, the prdmg_* bits.</param>
public readonly record struct ScriptReaction(
    int Combatant,
    int HpChange,
    int MpChange,
    int Status,
    int Flags)
{
    /// <summary>No flags set.</summary>
    public const int Quiet = 0x0;
    /// <summary>Flags bit: the target was hit.</summary>
    public const int Hit = 0x1;
    /// <summary>Flags bit: recovery - damage numbers suppressed.</summary>
    public const int Recovery = 0x2;

    /// <summary>
    /// The kill shot value 0x8000 read as a signed 16-bit number, what
    /// <c>setvar hp_change, Kill</c> and <c>setvar mp_change, Kill</c> write
    /// for the respective counter.
    /// </summary>
    public const int Kill = -0x8000;
}
