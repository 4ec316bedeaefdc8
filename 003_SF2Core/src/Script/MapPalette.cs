namespace SF2.Core.Script;

/// <summary>A palette that a native routine puts on the map.</summary>
public enum MapPalette
{
    Flashback,
    FlashbackRestored,
    NazcaShip,
    PrismFlowersBattlefield,
    BaseFromCurrent,
}
