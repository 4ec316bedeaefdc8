namespace SF2.Core.Game;

/// <summary>How the player moves on the map.</summary>
public enum PlayerVehicle
{
    OnFoot,
    Bowie,
    Caravan,
    Raft,
}
