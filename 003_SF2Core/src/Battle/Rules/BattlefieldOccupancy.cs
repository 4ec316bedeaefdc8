namespace SF2.Core.Battle.Rules;

/// <summary>
/// The grid's enemy-occupied flag, set and cleared either side of a range flood.
/// Both mark and clear walk the records and act by HP alone, skipping off-field
/// and obstructed tiles; a clear also skips an impassable tile
/// (PopUpdateBattlefieldEnemyTerrain, scripts.asm:11437-11474).
/// </summary>
public static class BattlefieldOccupancy
{
    /// <summary>ALLY_PARTY_FIRST (ram.asm).</summary>
    private const int AllyFirst = 0;
    /// <summary>ALLY_PARTY_LAST.</summary>
    private const int AllyLast = 29;
    /// <summary>ENEMY_PARTY_FIRST.</summary>
    private const int EnemyFirst = 0x80;
    /// <summary>ENEMY_PARTY_LAST.</summary>
    private const int EnemyLast = 0x9F;

    /// <summary>
    /// PopulateBattlefieldMovementArrays' pair of updates (movedata.asm:706-735):
    /// mark the opponents as the mover's impassable cells before the range flood,
    /// clear them after.
    /// </summary>
    public static void UpdateOccupiedByOpponents(BattleState state, int combatant, bool set)
    {
        // An enemy mover marks the allies and an ally mover marks the enemies; the side is read
        // from bit 7 of the index.
        if (BattlefieldGrid.IsEnemy(combatant)) UpdateOccupiedByAllies(state, set);
        else UpdateOccupiedByEnemies(state, set);
    }

    /// <summary>UpdateBattlefieldAllyTerrain, the ally half (scripts.asm:11437-11464).</summary>
    public static void UpdateOccupiedByAllies(BattleState state, bool set)
        => UpdateOccupiedTerrain(state, AllyFirst, AllyLast, set);

    /// <summary>UpdateBattlefieldEnemyTerrain (scripts.asm:11430).</summary>
    public static void UpdateOccupiedByEnemies(BattleState state, bool set)
        => UpdateOccupiedTerrain(state, EnemyFirst, EnemyLast, set);

    private static void UpdateOccupiedTerrain(BattleState state, int first, int last, bool set)
    {
        byte[] terrain = state.Scratch.Terrain;
        BattlefieldGrid.RequireCells(terrain, nameof(terrain));
        // The ranges are inclusive: allies 0 to 29, which leaves slots 30 and 31 unmarked, and
        // enemies 0x80 to 0x9F. Neutral combatants are marked as well.
        for (int index = first; index <= last; index++)
        {
            Combatant record = BattlefieldGrid.CombatantAt(state, index);
            // UpdateOccupied_CheckHP (scripts.asm:11444-11446): only living records count.
            if (record.Hp == 0) continue;
            // scripts.asm:11451-11452: the record's own tile; an off-field tile is skipped.
            if (!BattlefieldGrid.InField(record.X, record.Y)) continue;
            int cell = BattlefieldGrid.Cell(record.X, record.Y);
            byte terrainByte = terrain[cell];
            // UpdateOccupied_CheckForBadTerrain (scripts.asm:11451-11457): the
            // obstructed refusal, independent of the value being set.
            if (terrainByte == BattlefieldGrid.Obstructed) continue;
            // ClearOccupied_CheckMarkOnTerrain (scripts.asm:11467-11473): a clear
            // leaves an impassable tile as it is.
            if (!set && (terrainByte & BattlefieldGrid.TerrainImpassableBit) != 0) continue;
            // Only bit 7 changes. Two living combatants on one tile set it twice, and a single
            // clear removes it.
            terrain[cell] = set
                ? (byte)(terrainByte | BattlefieldGrid.TerrainOccupiedBit)
                : (byte)(terrainByte & ~BattlefieldGrid.TerrainOccupiedBit);
        }
    }
}
