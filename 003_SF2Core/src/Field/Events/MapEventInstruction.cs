namespace SF2.Core.Field.Events;

/// <summary>
/// One instruction of a decoded map-event program. This is the
/// engine's control-flow language for a map's <c>.evt</c> scripts
/// (LORVIVIO-0087-field-event-execution §2.2).
/// </summary>
/// <remarks>
/// <para>
/// The design mirrors <see cref="SF2.Core.Script.ScriptInstruction"/>
/// exactly — one record per known opcode, carrying
/// <see cref="MapEventInstruction.Target"/> and
/// <see cref="MapEventInstruction.EndsControl"/>, with the interpreter
/// evaluating over a closed <c>switch</c> with no instruction-level
/// default — and this section adds the second instruction word the
/// six-byte asset slots it drives determine. It does not reuse
/// <c>ScriptDecoder</c>: that decoder binds the two-word participant
/// form from the single-slot work-file participant formats and guards
/// address 0, both of which are wrong here — the map-event assets are
/// bytecode-only six-byte slots whose every program starts at address
/// 0 (LORVIVIO-0087-field-event-execution §2.3, Appendix B).
/// </para>
/// <para>
/// One record exists per <i>instruction form</i>, not per opcode digit
/// value. The 85 dispatch-table entries collapse onto the six layout
/// record types below because several digits alias onto one real
/// handler (the PC-default sub-program by bit 15 of the central word,
/// or by the hazard sub-opcode's own bit 14), and because the seven
/// distinct evaluated conditions are seven parameterizations of one
/// flag test and one script-word test rather than seven near-identical
/// records (LORVIVIO-0087-field-event-execution §2.1, §4.1).
/// The fire-and-forget instructions that share the already-carried
/// three-word/two-word shapes instead reuse the carried record shapes
/// in the interpreter layer, keyed by their <see cref="MapEventOpcode"/>,
/// rather than minting a new sibling record for every digit.
/// </para>
/// </remarks>
public abstract record MapEventInstruction
{
    /// <summary>The instruction this one can branch to, or null when it
    /// has no branch target.</summary>
    public virtual MapEventLabel? Target => null;

    /// <summary>True for instructions that hand control back to the
    /// scheduler rather than continuing the current program in place.
    /// <see cref="MapEventReturn"/> and <see cref="MapEventJump"/> are
    /// the carried members: a visible action (overlay or dialogue)
    /// suspends through the interpreter's own sub-state rather than
    /// through this flag.
    /// </summary>
    public virtual bool EndsControl => false;
}

/// <summary>
/// Ends the current program and hands control back to the scheduler
/// (LORVIVIO-0087-field-event-execution §4.5 step 1): opcode 0, and the
/// first word of opcode 14's PC-mode form. This is the only return
/// instruction any map uses, and one of exactly two (alongside the
/// dead-back-end generic distributor's fifth back-end half,
/// LORVIVIO-0087 §11.2a).
/// </summary>
public sealed record MapEventReturn : MapEventInstruction
{
    /// <inheritdoc />
    public override bool EndsControl => true;
}

/// <summary>
/// Unconditionally transfers to a labeled instruction: opcode 20, and
/// the second word of both opcode 14 two-word branch forms. No carried
/// map rides a jump that jumps to itself or creates a loop
/// (LORVIVIO-0087 §11.4), so a plain interpreter loop is enough.
/// </summary>
public sealed record MapEventJump(MapEventLabel To) : MapEventInstruction
{
    /// <summary>
    /// Both Target and EndsControl are set here. The jump names where control goes and also hands
    /// control back to the scheduler, unlike the conditional branches, which keep running in place
    /// when they are not taken.
    /// </summary>
    public override MapEventLabel? Target => To;

    /// <inheritdoc />
    public override bool EndsControl => true;
}

/// <summary>
/// Opcode 18 (event flag mask 0 / clear): jump to
/// <paramref name="To"/> when <see cref="Flag"/> is false, falling
/// through when it is true.
/// </summary>
public sealed record MapEventJumpIfFlagClear(int Flag, MapEventLabel To)
    : MapEventInstruction
{
    /// <summary>
    /// Target is overridden so this flag test has a branch target at all, since the base returns
    /// null. EndsControl stays false, so when the flag is set the current program carries on in
    /// place with the next instruction.
    /// </summary>
    public override MapEventLabel? Target => To;
}

/// <summary>
/// Opcode 14 (event flag mask 1 / set): jump to
/// <paramref name="To"/> when <see cref="Flag"/> is true, falling
/// through when it is false (LORVIVIO-0087 §4.4, dispatch 0x2787).
/// </summary>
public sealed record MapEventJumpIfFlagSet(int Flag, MapEventLabel To)
    : MapEventInstruction
{
    /// <summary>
    /// This has the same shape as the clear test with the sense inverted: a set flag takes To and a
    /// clear one falls through. EndsControl stays false, so the fall-through continues the current
    /// program rather than returning to the scheduler.
    /// </summary>
    public override MapEventLabel? Target => To;
}

/// <summary>
/// Opcode 14 PC mode, event flag 0xFE: jump when the last yes/no
/// column-1 overlay was <i>not</i> answered yes (LORVIVIO-0087 §4.4,
/// dispatch 0x2791). The answer register in the loader's RAM is real
/// and shared, but the interpreter owns its own copy of that value
/// next to the rest of its state rather than reaching through to the
/// loader or the overlay UI.
/// </summary>
public sealed record MapEventJumpIfAnsweredNo(MapEventLabel To)
    : MapEventInstruction
{
    /// <summary>
    /// Any answer other than yes takes this branch, so To names the no path and falling through is
    /// the yes path. The record carries only the label because the answer itself comes from the
    /// interpreter's state.
    /// </summary>
    public override MapEventLabel? Target => To;
}

/// <summary>
/// Opcode 14 PC mode, event flag 0xFD: records that the instruction
/// immediately after this one answers the most recent yes/no column-1
/// overlay later asked in this same map's lifetime (LORVIVIO-0087 §4.4,
/// dispatch 0x279B, with its own write helper). It does not itself
/// end the run and has no fall-through-vs-jump outcome of its own.
/// </summary>
public sealed record MapEventTestAnswer : MapEventInstruction;
