namespace SF2.Core.Battle;

/// <summary>
/// Battle-local scratch that is not battle state proper.
/// </summary>
public sealed class BattleScratch
{
    /// <summary>The staged action.</summary>
    public BattleAction Action { get; set; } = new(0, 0, 0, 0);

    /// <summary>The battlescene's gold accumulator.</summary>
    public int BattlesceneGold { get; set; }

    /// <summary>The battlescene's experience accumulator.</summary>
    public int BattlesceneExp { get; set; }

    /// <summary><c>Battlescene_AttackType</c>.</summary>
    public int BattlesceneAttackType { get; set; }

    /// <summary><c>Battlescene_Spell_Index</c>.</summary>
    public int BattlesceneSpellIndex { get; set; }

    /// <summary><c>Battlescene_Spell_Level</c>.</summary>
    public int BattlesceneSpellLevel { get; set; }

    /// <summary><c>_BattlesceneItem</c>.</summary>
    public int BattlesceneItem { get; set; }

    /// <summary>
    /// The AI targeting scratch board.
    /// </summary>
    public AiTargetingScratch AiTargeting { get; set; }

    /// <summary>The per-actor move string.</summary>
    public byte[] MoveString { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// The combatant list <c>GetTargets</c> walks.
    /// </summary>
    public byte[] Targets { get; set; } = System.Array.Empty<byte>();

    /// <summary>The combatants that died.</summary>
    public byte[] DeadCombatants { get; set; } = System.Array.Empty<byte>();

    /// <summary>The level-up result.</summary>
    public byte[] LevelUpResult { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// The battlescene actor list staged for <c>SpawnSprites</c>.
    /// </summary>
    public byte[] BattlesceneActors { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// The current actor's per-terrain move costs.
    /// </summary>
    public byte[] MoveCosts { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// The actor's total move cost grid — <c>_MoveCostGrid</c>.
    /// </summary>
    public byte[] TotalMoveCostGrid { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// <c>_MovableCombatGrid</c>: one byte per cell.
    /// </summary>
    public byte[] MovableGrid { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// <c>_OccupantCombatantGrid</c>: one byte per cell.
    /// </summary>
    public byte[] OccupantGrid { get; set; } = System.Array.Empty<byte>();

    /// <summary>
    /// The battle map's terrain grid.
    /// </summary>
    public byte[] Terrain { get; set; } = System.Array.Empty<byte>();
}
