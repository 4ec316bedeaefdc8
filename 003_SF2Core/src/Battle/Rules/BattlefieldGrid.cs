using System;
namespace SF2.Core.Battle.Rules;

/// <summary>
/// The battlefield grid: 48x48 bytes of terrain with bit 7 as the enemy-occupied
/// flag (track-h/docs/move_range.md). Only what the battle rules use is here, and
/// the move code extends it.
/// </summary>
internal static class BattlefieldGrid
{
    /// <summary>BATTLEFIELD_GRID_WIDTH, also the row stride (ram.asm).</summary>
    public const int Width = 48;
    /// <summary>BATTLEFIELD_GRID_HEIGHT.</summary>
    public const int Height = 48;
    /// <summary>BATTLEFIELD_GRID_SIZE.</summary>
    public const int CellCount = Width * Height;

    /// <summary>MOUNTAIN_02, the refusal in the grid byte (ram.asm, terrain section).</summary>
    public const byte Obstructed = 0xFF;

    /// <summary>
    /// The move code's impassable bit in a terrain byte (movedata, movetypes.dat:1-9).
    /// </summary>
    public const byte TerrainImpassableBit = 0x40;

    /// <summary>
    /// PopUpdateBattlefieldEnemyTerrain's bit in a terrain byte (scripts.asm:11430,
    /// watercapture.asm:633), the occupied flag the battle rules set and clear.
    /// </summary>
    public const byte TerrainOccupiedBit = 0x80;

    /// <summary>OCCUPANT_GRID_EMPTY (ram.asm).</summary>
    public const byte NoOccupant = 0xFF;

    /// <summary>COMBATANT_HAS_NOT_ACTED (ram.asm): the reset value of every grid.</summary>
    public const byte Unset = 0xFF;

    /// <summary>
    /// Activation bit 3, the neutral marker its named third-level mask gives it
    /// (track-h/docs/move_range.md, correcting ram.asm). PopSpellData's target tests
    /// (battlemagic.asm:1287-1288) and the neutral turn skip both read it.
    /// </summary>
    public const int NeutralActivationMask = 0b1000;

    /// <summary>
    /// Bit 7 of an index is the ROM's side marker: set selects the enemy array,
    /// clear the ally one (track-h/docs/move_range.md).
    /// </summary>
    public static bool IsEnemy(int index) => (index & 0b1000_0000) != 0;

    /// <summary>
    /// A combatant's record. ACCURACY: the bit-7 addressing ($80 up to $9F indexes
    /// the enemy rows), where the disassembly names no such arithmetic.
    /// </summary>
    public static Combatant CombatantAt(BattleState state, int index)
    {
        // Ally indices 0 to 0x1F map to slots 0 to 31, and enemy indices 0x80 to 0x9F map to slots
        // 32 to 63, so 0x85 is slot 37. Any other index, including NoOccupant 0xFF, throws.
        int slot = index is >= 0x80 and < 0xA0 ? index - 0x80 + 0x20
            : index >= 0 && index < 0x20 ? index
            : throw new NotSupportedException($"combatant index {index} is not a combatant entry");
        // The highest slot is 63, so Combatants needs 64 entries for every enemy index to resolve.
        return state.Combatants[slot];
    }

    /// <summary>Whether a coordinate lies in the 48x48 grid the ROM's addressing wraps at.</summary>
    public static bool InField(int x, int y) => (uint)x < Width && (uint)y < Height;

    /// <summary>The grid index for coordinates already in range.</summary>
    public static int Cell(int x, int y) => y * Width + x;

    /// <summary>Requires a grid of exactly one battlefield's cells.</summary>
    public static void RequireCells(byte[] grid, string name)
    {
        // The length must be exactly 48 times 48, which is 2304 bytes.
        if (grid.Length != CellCount)
            throw new ArgumentException($"{name} is {grid.Length} bytes, a battlefield grid is {CellCount}.", name);
    }
}
