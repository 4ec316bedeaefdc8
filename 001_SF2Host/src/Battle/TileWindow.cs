namespace SF2.Host.Battle;

/// <summary>A window built of tiles, that the battle, member, item and service windows draw in.</summary>
public sealed class TileWindow
{
}
