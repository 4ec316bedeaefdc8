namespace SF2.Core.Game;

/// <summary>
/// How the player moves on the map: the save's <c>PLAYER_TYPE</c> byte, 0 for Bowie on foot,
/// 1 for the caravan and 2 for the raft.
/// </summary>
public enum PlayerVehicle
{
    /// <summary>Bowie walks.</summary>
    Bowie = 0,

    /// <summary>The party rides the caravan.</summary>
    Caravan = 1,

    /// <summary>The party rides the raft.</summary>
    Raft = 2,
}
