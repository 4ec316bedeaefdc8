using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;

namespace SF2.Core.Field.Rules;

/// <summary>Where a loaded game resumes on the overworld: its save point, and the raft after a thunder run.</summary>
public static class Savepoints
{
    /// <summary><c>FLAG_GAME_STARTED</c> (macrodefines_2.asm:370).</summary>
    private const int FlagGameStarted = 0x18F;

    /// <summary><c>FLAG_RAFT_REDUCED_TO_NOTHING_RESET_ON_MAP_JUMP_AND_SKIP_ON_MEGACRAM_CRAMASTYLE</c> (macrodefines_2.asm:443-444).</summary>
    private const int FlagRaftUnlocked = 0x40;

    /// <summary><c>MAP_CURRENT</c> (macrodefines_7.asm:140): the save point that held the raft when the reset fired.</summary>
    private const int MapCurrent = 0xFF;

    /// <summary>The renderer's facing codes (variables.exp:3437-3443).</summary>
    private const int FacingUp = 1, FacingDown = 3;

    /// <summary><c>NEW_GAME_MAP</c> (macrodefines_7.asm:131).</summary>
    private const int GameStartMap = 3;

    /// <summary><c>NEW_GAME_X</c> (macrodefines_7.asm:132).</summary>
    private const int GameStartX = 56;

    /// <summary><c>NEW_GAME_Y</c> (macrodefines_7.asm:133).</summary>
    private const int GameStartY = 3;

    /// <summary>
    /// Where a loaded game puts the party and, with the raft unlocked, where the raft goes back.
    /// </summary>
    /// <remarks>
    /// Two source orders, both "first take wins", and neither is obvious. The egress point search goes
    /// from the highest epi down and the highest wins (egressinit.asm:79-94, run by EventResult's Load
    /// leg, mesdispatch.asm:898-959). The raft search goes the other way and stops at the first
    /// table_RaftResetMapCoordinates pair matching the map cell, or any-map pair, or failing that the
    /// any-any pair, at table end (FieldPlayLoad ResetRaft, FieldPlayLoad.asm:572-749);
    /// epi1's c0f8 @ (17,22) precedes epi2's c110 @ (12,21) in
    /// asm/field/source/RaftResetCoordinates.asm:41-43, with every gateway map_select = $FF.
    /// </remarks>
    public static (MapPlacement Party, RaftPlacement? Raft) GetSavepointForMap(BattleState state, BattleExitData data, int? map)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(data);

        // NewGame (game_new_game.asm:62-79): epi 0 already carries these, so a fresh save is unaffected either way.
        if (!GameFlags.Check(state, FlagGameStarted))
        {
            // Before the started flag is set the saved map is not read, so map may be null here.
            return (new MapPlacement(GameStartMap, GameStartX, GameStartY, FacingDown), null);
        }

        // A started game needs the saved map; without one it throws.
        if (map is not { } saved)
        {
            throw new NotSupportedException("the egress point of the saved game's map is needed but the caller does not know it (EGRESS_MAP; egressinit.asm:11)");
        }
        // Keeps the low eight bits, so the map is compared in 0..255.
        int savedMap = saved & MapCurrent;

        // The first entry for the map wins; a miss leaves cell (1,1) of that map.
        var party = new MapPlacement(savedMap, 1, 1, FacingUp);
        foreach (var entry in data.Savepoints)
        {
            if (entry.Map != savedMap) continue;
            // The entry's own facing replaces the default FacingUp.
            party = new MapPlacement(entry.Map, entry.X, entry.Y, entry.Facing);
            break;
        }

        // Without the raft flag, no raft placement is returned even when raft rows would match.
        if (!GameFlags.Check(state, FlagRaftUnlocked)) return (party, null);

        foreach (var raft in data.RaftResets)
        {
            // A MapCurrent row matches whatever map the party ends on. Rows are checked in table
            // order, so a map-specific row only wins when it comes before such a row.
            if (raft.SavepointMap != MapCurrent && raft.SavepointMap != party.Map) continue;

            return (party, new RaftPlacement(raft.RaftMap, raft.RaftX, raft.RaftY));
        }

        // Reached only when no row is for the party's map and none is for MapCurrent.
        throw new NotSupportedException("table_RaftResetMapCoordinates has no any-map row: the ROM's search would run past the table");
    }
}
