namespace SF2.Core.Script;

/// <summary>A palette that a native routine puts on the map.</summary>
public enum MapPalette
{
    /// <summary>The flashback tint (<see cref="NativeRoutine.TintPaletteForFlashback"/>).</summary>
    Flashback,

    /// <summary>The palette restored after a flashback (<see cref="NativeRoutine.RestorePaletteAfterFlashback"/>).</summary>
    FlashbackRestored,

    /// <summary>The Nazca ship's palette (<see cref="NativeRoutine.SetNazcaShipPalette"/>).</summary>
    NazcaShip,

    /// <summary>The prism flowers battlefield's palette (<see cref="NativeRoutine.SetPrismFlowersPalette"/>).</summary>
    PrismFlowersBattlefield,

    /// <summary>The current palette made the base one (<see cref="NativeRoutine.SyncPaletteBaseToCurrent"/>).</summary>
    BaseFromCurrent,
}
