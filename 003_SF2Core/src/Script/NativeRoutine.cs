namespace SF2.Core.Script;

/// <summary>
/// A native routine that script command 0A calls. The import side keeps the ROM address of each;
/// the members carry no value of their own.
/// </summary>
public enum NativeRoutine
{
    /// <summary>Jaro's region-triggered join in battle 32.</summary>
    JaroJoinsForce,

    /// <summary>Flashes the storm palette.</summary>
    ApplyStormEffect,

    /// <summary>Autoscrolls the main and the second area layer.</summary>
    AdvanceAreaLayerAutoscroll,

    /// <summary>Fades the screen in from white.</summary>
    FadeInFromWhite,

    /// <summary>Fades the screen out to white.</summary>
    FadeOutToWhite,

    /// <summary>Waits for the music to end, plays the previous music and waits for player 1's input.</summary>
    WaitForPlayerInput,

    /// <summary>Starts the second layer's vertical autoscroll for the magic tunnel's lift.</summary>
    EnterMagicTunnelLift,

    /// <summary>Sets the magic tunnel's second-layer vertical autoscroll the other way.</summary>
    SetMagicTunnelLayerY,

    /// <summary>Ramps the magic tunnel's second layer down.</summary>
    LowerMagicTunnelLayer,

    /// <summary>Ramps the magic tunnel's second layer up.</summary>
    RaiseMagicTunnelLayer,

    /// <summary>Stops the magic tunnel's second layer.</summary>
    ResetMagicTunnelLayer,

    /// <summary>Ramps the ship deck's second layer forward.</summary>
    AdvanceShipDeckLayer,

    /// <summary>Ramps the ship deck's second layer back.</summary>
    RetreatShipDeckLayer,

    /// <summary>Stops the ship deck's second layer.</summary>
    ResetShipDeckLayer,

    /// <summary>Positions the second view plane.</summary>
    SetSecondViewPlane,

    /// <summary>Places the second layer and the special sprite's layer.</summary>
    PlaceSecondLayerAndSpecialSprite,

    /// <summary>Sets the special sprite's layer.</summary>
    SetSpecialSpriteLayer,

    /// <summary>Sets the second layer's horizontal scroll.</summary>
    SetSecondLayerX,

    /// <summary>Ramps the second layer back.</summary>
    RetreatSecondLayer,

    /// <summary>Lowers the special sprite's layer.</summary>
    LowerSpecialSpriteLayer,

    /// <summary>Shows the special sprite's first variant.</summary>
    ShowSpecialSpriteVariant0,

    /// <summary>Shows the special sprite's second variant.</summary>
    ShowSpecialSpriteVariant1,

    /// <summary>Shows the special sprite's third variant.</summary>
    ShowSpecialSpriteVariant2,

    /// <summary>Tints the map's palette for a flashback.</summary>
    TintPaletteForFlashback,

    /// <summary>Restores the map's palette after a flashback.</summary>
    RestorePaletteAfterFlashback,

    /// <summary>Puts the Nazca ship's palette on the map.</summary>
    SetNazcaShipPalette,

    /// <summary>Puts the prism flowers battlefield's palette on the map.</summary>
    SetPrismFlowersPalette,

    /// <summary>Makes the current palette the base palette.</summary>
    SyncPaletteBaseToCurrent,

    /// <summary>Opens the painting's portrait window.</summary>
    OpenPaintingPortrait,

    /// <summary>Closes the portrait's eyes.</summary>
    ClosePortraitEyes,

    /// <summary>Restores a hidden roof.</summary>
    RestoreHiddenRoof,

    /// <summary>Parks the allies not in the force off the map (the Nazca ship's force members).</summary>
    ParkAbsentForceMembers,

    /// <summary>Makes Yeel the egress map.</summary>
    SetEgressMapToYeel,

    /// <summary>A routine of the common map scripts.</summary>
    BbcsGateInit,

    /// <summary>A routine of battle 3's before-battle cutscene.</summary>
    Battle03Battle,

    /// <summary>A routine of battle 16's after-battle cutscene.</summary>
    Battle16AfterScene,

    /// <summary>Another routine of battle 16's after-battle cutscene.</summary>
    Battle16AfterBattle,

    /// <summary>A routine of battle 32's after-battle cutscene.</summary>
    Battle32AfterBattle,

    /// <summary>A routine of battle 33's before-battle cutscene.</summary>
    Battle33BeforeBattle,

    /// <summary>A routine of battle 34's after-battle cutscene.</summary>
    Battle34AfterBattle,

    /// <summary>A script routine of map 44.</summary>
    NazcaFlees,

    /// <summary>A script routine of map 63.</summary>
    BowieJogs,

    /// <summary>A script routine of map 63.</summary>
    BowieStands,

    /// <summary>A script routine of map 63.</summary>
    BowieWaits,

    /// <summary>A script routine of map 63.</summary>
    BowieTurns,

    /// <summary>A script routine of map 63.</summary>
    BowieUp,

    /// <summary>A routine of map 73's setup.</summary>
    IntroQuakeOn,

    /// <summary>A routine of map 73's setup.</summary>
    IntroQuakeOff,

    /// <summary>A routine of map 73's setup.</summary>
    IntroSq2Rect,

    /// <summary>A routine of map 73's setup.</summary>
    IntroSq2Rect2,

    /// <summary>A routine of map 59's setup.</summary>
    ShedInitCar,

    /// <summary>A routine of map 59's setup.</summary>
    ShedSetEntity,

    /// <summary>A routine of map 59's setup.</summary>
    ShedStopEntity,

    /// <summary>A routine of map 59's setup.</summary>
    ShedSetZoom,

    /// <summary>A routine of map 59's setup.</summary>
    ShedSupplyRuns,

    /// <summary>A script routine of map 34.</summary>
    PromenadeKazin,

    /// <summary>A script routine of map 34.</summary>
    PromenadeFlick,

    /// <summary>A script routine of map 34.</summary>
    PromenadeWiggums,

    /// <summary>A script routine of map 7.</summary>
    Man7Fight,

    /// <summary>A script routine of map 7.</summary>
    Man7ResultCheck,

    /// <summary>A routine of map 59's setup.</summary>
    ShedSupplyRunsClock,

    /// <summary>A script routine of map 37.</summary>
    DwarfWall,

    /// <summary>A routine of map 18's setup.</summary>
    CavernOpens,

    /// <summary>A script routine of map 31.</summary>
    BlackDog,

    /// <summary>A routine of map 59's setup.</summary>
    MasksRise,

    /// <summary>A script routine of map 8.</summary>
    Man08IdleFight,
}
