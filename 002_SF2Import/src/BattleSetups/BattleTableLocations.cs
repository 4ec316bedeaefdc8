namespace SF2.Import.BattleSetups;

/// <summary>Where the tables battle setups point into ROM</summary>
internal static class BattleTableLocations
{
    /// <summary>
    /// The battles of the engine, 0 through 44.
    /// </summary>
    public const int BattleCount = 45;

    /// <summary>The 103 definitions, 56 bytes each</summary>
    public const uint EnemyDefinitions = 0x1B1A66;

    /// <summary>
    /// Records are laid end to end: 103 * 56 = 5768 bytes, ending at $1B30EE, where
    /// SpritesetPointers begins.
    /// </summary>
    public const int EnemyDefinitionSize = 56;

    public const int EnemyDefinitionCount = 103;

    /// <summary>The spriteset pointers</summary>
    public const uint SpritesetPointers = 0x1B30EE;

    /// <summary>The terrain pointers</summary>
    public const uint TerrainPointers = 0x1AD104;

    /// <summary>The map coordinate rows, 7 bytes each</summary>
    public const uint MapCoordinates = 0x7A36;

    public const int MapCoordinatesEntrySize = 7;

    /// <summary>The drop table, terminated by a halfword of <c>$FFFF</c></summary>
    public const uint EnemyItemDrops = 0xBE52;

    /// <summary>
    /// Each drop is four bytes, and byte 1 is the entity byte.
    /// </summary>
    public const int EnemyItemDropSize = 4;

    /// <summary>The land effect table</summary>
    public const uint LandEffects = 0xD824;

    public const uint KrakenMoveCostTable = 0xF9B4;
}
