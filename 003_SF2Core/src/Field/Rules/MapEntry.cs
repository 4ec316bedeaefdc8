using System;
using System.Collections.Immutable;
using SF2.Core.Battle;
using SF2.Core.Battle.Rules;
using SF2.Core.Data.Battles;
using SF2.Core.Data.Maps;

namespace SF2.Core.Field.Rules;

/// <summary>
/// The battle-entry predicates that pick a map's outcome. A port of
/// <c>src/scenes/battles/map_entry.asm</c>.
/// </summary>
public static class MapEntry
{
    /// <summary>
    /// The map chunk saved on the player (<c>MAP_CURRENT</c>): the sentinel
    /// a coordinate or the initial battle may carry instead of a map.
    /// </summary>
    public const int MapCurrent = 255;

    /// <summary>
    /// <c>UNLOCKED_FLAGS_START</c>: the battle entries keep their unlocked
    /// flags from here, in the entries' order; the completed counterpart
    /// sits <see cref="CompletedOffset"/> higher.
    /// </summary>
    public const int UnlockedFlagsStart = 400;

    /// <summary>
    /// <c>MAP_COMPLETED_OFFSET</c>: the offset of the "already won" copy of
    /// an <c>UNLOCKED_FLAG</c>, kept 100 above it.
    /// </summary>
    public const int CompletedOffset = 100;

    /// <summary>
    /// <c>MAP_EVENT_FLAGS_START</c>: the start of the block cleared when a
    /// special battle's transition to exploration finishes.
    /// </summary>
    public const int TempFlagsStart = 256;

    /// <summary><c>TEMP_FLAGS_COUNT</c>.</summary>
    public const int TempFlagsCount = 128;

    /// <summary>
    /// <c>CheckSwitchMap</c>: the original map flags some maps divert to
    /// when a flag is set. The scan keeps going after a replacement fails.
    /// </summary>
    public static int SwitchMap(BattleState state, int map, MapGlobalData maps)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(maps);

        // The first entry for this map whose flag is set wins. Entries with a clear flag are
        // passed over, so table order decides between several.
        foreach (FlagSwitchedMap switched in maps.FlagSwitchedMaps)
        {
            if (switched.Map != map)
            {
                continue;
            }

            if (!GameFlags.Check(state, switched.Flag))
            {
                continue;
            }

            return switched.ReplacementMap;
        }

        return map;
    }

    /// <summary>
    /// <c>CheckUnlockedBattleMaps</c>: an unlocked entry for the current map
    /// whose trigger matches sets the battle area; its unlocked flag is
    /// cleared once the completed copy is set. Returns the chosen entry, or
    /// <c>null</c>.
    /// </summary>
    public static BattleMapCoordinates? CheckBattle(
        BattleState state, int map, int x, int y, ImmutableArray<BattleMapCoordinates> coordinates)
    {
        ArgumentNullException.ThrowIfNull(state);

        // MapCurrent stands for the map the state is on.
        int currentMap = map == MapCurrent ? state.Map : map;

        for (int i = 0; i < coordinates.Length; i++)
        {
            BattleMapCoordinates candidate = coordinates[i];

            if (candidate.Map != currentMap)
            {
                continue;
            }

            // The flag follows the entry's position in the whole table, not its position among
            // matches. For example, entry 3 uses flag 403, and its completed copy is 503.
            int flag = UnlockedFlagsStart + i;

            if (!GameFlags.Check(state, flag))
            {
                continue;
            }

            // A null trigger coordinate matches any position on that axis.
            if (candidate.TriggerX is int triggerX && triggerX != x)
            {
                continue;
            }

            if (candidate.TriggerY is int triggerY && triggerY != y)
            {
                continue;
            }

            // The area is set whether or not the battle was already won.
            state.Area = new BattleArea(candidate.X, candidate.Y, candidate.Width, candidate.Height);

            // Clearing the unlocked flag makes later scans skip this entry, but the entry is still
            // returned this time.
            if (GameFlags.Check(state, flag + CompletedOffset))
            {
                GameFlags.Clear(state, flag);
            }

            return candidate;
        }

        return null;
    }

    /// <summary>
    /// <c>clear_map_setup_temp_flags</c>: clears the temp event block once
    /// the transition to the populated exploration has finished.
    /// </summary>
    public static void ClearMapSetupTempFlags(BattleState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // This clears flags 256 through 383.
        for (int flag = TempFlagsStart; flag < TempFlagsStart + TempFlagsCount; flag++)
        {
            GameFlags.Clear(state, flag);
        }
    }
}
