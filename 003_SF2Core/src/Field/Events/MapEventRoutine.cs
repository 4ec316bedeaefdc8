namespace SF2.Core.Field.Events;

/// <summary>
/// A ROM routine that a map event handler calls (<c>JSR</c>/<c>JMP</c>). SF2.Import's
/// HandlerRoutines ties each registered routine to its ROM address.
/// </summary>
public enum MapEventRoutine
{
    /// <summary>Opens the current speaker's portrait.</summary>
    DisplayCurrentPortrait,

    /// <summary>Closes the portrait window.</summary>
    ClosePortraitWindow,

    /// <summary>Takes an entity off the map; its argument is an entity slot.</summary>
    MoveEntityOutOfMap,

    /// <summary>Rolls a random battle; its argument is the battle.</summary>
    CheckRandomBattle,

    /// <summary>Hands an item to the first member with room; its argument is the item.</summary>
    ReceiveMandatoryItem,

    /// <summary>The yes/no prompt.</summary>
    YesNoPrompt,

    /// <summary>The yes/no prompt's second entry point.</summary>
    AltYesNoPrompt,

    /// <summary>The church's menu.</summary>
    ChurchMenu,

    /// <summary>The caravan's menu.</summary>
    CaravanMenu,

    /// <summary>Waits until the view stops scrolling.</summary>
    WaitForViewScrollEnd,

    /// <summary>Reads an entity's portrait and speech sound (returned in d1 and d2).</summary>
    GetEntityPortaitAndSpeechSfx,

    /// <summary>Waits a number of frames.</summary>
    Sleep,

    /// <summary>Fades the screen in from black.</summary>
    FadeInFromBlack,

    /// <summary>Fades out and waits for player 1's input (<c>j_FadeOut_WaitForP1Input</c>).</summary>
    FadeOutWaitForPlayerInput,

    /// <summary>Closes the portrait's eyes.</summary>
    ClosePortraitEyes,

    /// <summary>Waits until an entity stops moving.</summary>
    WaitForEntityToStopMoving,

    /// <summary>Shows a text line; its argument is the line.</summary>
    DisplayText,

    /// <summary>The name-ally screen; its argument is the ally.</summary>
    NameAlly,

    /// <summary>The headquarters' quote.</summary>
    DisplayTacticalBaseQuote,

    /// <summary>Places the force members on the Nazca ship.</summary>
    InitializeNazcaShipForceMembers,

    /// <summary>Places the force members in the headquarters.</summary>
    InitializeTacticalBaseForceMembers,

    /// <summary>The ending credits.</summary>
    PlayEndingCredits,

    /// <summary>The intro or ending cutscene.</summary>
    PlayIntroOrEndCutscene,

    /// <summary>The witch's ending screen.</summary>
    WitchEnd,

    /// <summary>The blacksmith's menu.</summary>
    BlacksmithMenu,

    /// <summary>The shop's menu, for the shop index the handler stored before the call.</summary>
    ShopMenu,

    /// <summary>Starts an entity's random walk (entity in d0, centre and range in d1-d3).</summary>
    MakeEntityWalk,

    /// <summary>Turns an entity to the facing in d1.</summary>
    ChangeEntityFacing,

    /// <summary>Reads Rhode's facing.</summary>
    GetRhodeFacing,

    /// <summary>Reads a combatant's maximum HP.</summary>
    GetMaxHp,

    /// <summary>Reads a combatant's maximum MP.</summary>
    GetMaxMp,

    /// <summary>Reads a combatant's current HP.</summary>
    GetCurrentHp,

    /// <summary>Sets a combatant's current HP.</summary>
    SetCurrentHp,

    /// <summary>Sets a combatant's current MP.</summary>
    SetCurrentMp,

    /// <summary>Removes an item from a member's inventory.</summary>
    RemoveItemFromInventory,

    /// <summary>Removes the item in a slot.</summary>
    RemoveItemBySlot,

    /// <summary>Finds where an item is held.</summary>
    GetItemInventoryLocation,

    /// <summary>Runs a map script by address.</summary>
    ExecuteMapScript,

    /// <summary>Draws a random number (range in d6, result in d7).</summary>
    GenerateRandomNumber,

    /// <summary>The area-description dispatcher a map setup's description code jumps to.</summary>
    DisplayAreaDescription,

    /// <summary>
    /// A routine that reads the menu selection, which the handler decoder refuses next to an item
    /// result. No ROM address is registered for it.
    /// </summary>
    MenuReadSelection,
}
