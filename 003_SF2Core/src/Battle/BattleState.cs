namespace SF2.Core.Battle;

/// <summary>
/// The mutable slice of battle RAM the engine owns.
/// </summary>
/// <remarks>
/// This is playthrough state: it exists only while a battle is running and leaves with it.
/// Combatants are ordered team-first.
/// </remarks>
public sealed class BattleState
{
    /// <summary>The SRAM flag vector.</summary>
    public int[] SetFlags { get; set; } = System.Array.Empty<int>();

    /// <summary><c>_DealsItems</c>, the dealer's inventory.</summary>
    public byte[] DealsItems { get; set; } = System.Array.Empty<byte>();

    /// <summary><c>Caravan_Inventory</c>.</summary>
    public byte[] CaravanItems { get; set; } = System.Array.Empty<byte>();

    /// <summary>The enemy item drop flags.</summary>
    public int[] EnemyItemDropFlags { get; set; } = System.Array.Empty<int>();

    /// <summary>The AI memory.</summary>
    public AiMemory Ai { get; set; } = new(System.Array.Empty<byte>(), System.Array.Empty<byte>(), 0);

    /// <summary>The two combat-time RNG streams.</summary>
    public RngState Rng { get; set; } = new(0, 0);

    /// <summary>The battle's own option flags.</summary>
    public BattleOptions Options { get; set; } = new(false, false, false);

    /// <summary>Local scratch that is not battle state proper.</summary>
    public BattleScratch Scratch { get; set; } = new();

    /// <summary>
    /// The turn order as stored in <c>_BattleTurnOrder</c>.
    /// </summary>
    public TurnEntry[] TurnOrder { get; set; } = System.Array.Empty<TurnEntry>();

    /// <summary>
    /// <c>CurrentTurn</c>: the number of combatants still to act this round.
    /// </summary>
    public int CurrentTurn { get; set; }

    /// <summary>The battle grid, <c>_Area</c>.</summary>
    public BattleArea Area { get; set; } = new(0, 0, 0, 0);

    /// <summary>
    /// The combatant array in <c>_BattleCombatants</c> order — team first.
    /// </summary>
    public Combatant[] Combatants { get; set; } = System.Array.Empty<Combatant>();

    /// <summary>
    /// The encounter context, if any.
    /// </summary>
    public int? Battle { get; set; }

    /// <summary>The map id, <c>BattleMap</c>.</summary>
    public int Map { get; set; }

    /// <summary><c>_Gold</c>.</summary>
    public uint Gold { get; set; }

    /// <summary>The battlescene's named bytes.</summary>
    public BattlesceneFrame? Battlescene { get; set; }
}
