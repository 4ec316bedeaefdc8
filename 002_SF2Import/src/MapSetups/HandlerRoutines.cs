/*
 * Translates between ROM handler addresses and `MapEventRoutine` values in both directions, using
 * one fixed table of address, routine and assembly-origin text. Static initialization builds two
 * dictionaries from that table, one per direction. `TryGet` does a lookup that returns false when
 * the address is not in the table. `AddressOf` indexes the reverse dictionary directly, so it
 * throws `KeyNotFoundException` for a routine not in the table. `All` exposes the table, origin
 * strings included, in declaration order.
 */
using SF2.Core.Field.Events;

namespace SF2.Import.MapSetups;

/// <summary>The shared handler-coroutine registry: authored <see cref="MapEventRoutine"/> enum value →
/// ROM address → original ASM-label comment.</summary>
public static class HandlerRoutines
{
    /// <summary>
    /// Each address and each routine may appear only once, because both dictionaries below are
    /// built with `ToDictionary`, which throws `ArgumentException` on a duplicate key. That throw
    /// happens during static initialization, so the first use of the class fails with
    /// `TypeInitializationException`. Entries whose origin contains "-&gt;" register the
    /// jump-interface stub address, not the target routine. For example, `ShopMenu` resolves to
    /// 0x00020000, the `j_ShopMenu` stub, so a call into the stub maps to that routine. Row order
    /// affects only the order seen through `All`.
    /// </summary>
    private static readonly (uint Address, MapEventRoutine Routine, string Origin)[] Table =
    [
        (0x0004790E, MapEventRoutine.DisplayTacticalBaseQuote, "code/common/scripting/map/headquartersfunctions.asm:DisplayTacticalBaseQuote"),
        (0x000477EA, MapEventRoutine.MoveEntityOutOfMap, "code/common/scripting/map/mapsetupsfunctions_1.asm:MoveEntityOutOfMap"),
        (0x00047808, MapEventRoutine.MakeEntityWalk, "code/common/scripting/map/mapsetupsfunctions_1.asm:MakeEntityWalk"),
        (0x0004781A, MapEventRoutine.ChangeEntityFacing, "code/common/scripting/map/mapsetupsfunctions_1.asm:ChangeEntityFacing"),
        (0x00047832, MapEventRoutine.GetRhodeFacing, "code/common/scripting/map/mapsetupsfunctions_1.asm:GetRhodeFacing"),
        (0x00047856, MapEventRoutine.CheckRandomBattle, "code/common/scripting/map/mapsetupsfunctions_1.asm:CheckRandomBattle"),
        (0x000476E8, MapEventRoutine.DisplayCurrentPortrait, "code/common/scripting/map/mapsetupsfunctions_1.asm:DisplayCurrentPortrait"),
        (0x00047722, MapEventRoutine.DisplayAreaDescription, "code/common/scripting/map/mapsetupsfunctions_1.asm:DisplayAreaDescription"),
        (0x00004708, MapEventRoutine.WaitForViewScrollEnd, "code/common/maps/camerafunctions.asm:WaitForViewScrollEnd"),
        (0x00045638, MapEventRoutine.GetEntityPortaitAndSpeechSfx, "code/common/scripting/entity/getentityportaitandspeechsfx.asm:GetEntityPortaitAndSpeechSfx"),
        (0x00006260, MapEventRoutine.DisplayText, "code/common/scripting/text/textfunctions_1.asm:DisplayText"),
        (0x00000F04, MapEventRoutine.Sleep, "code/common/tech/interrupts/vintengine_1.asm:Sleep"),
        (0x00000CD6, MapEventRoutine.FadeInFromBlack, "code/common/tech/interrupts/fadingcommands.asm:FadeInFromBlack"),
        (0x00020000, MapEventRoutine.ShopMenu, "code/common/tech/jumpinterfaces/s05_jumpinterface.asm:j_ShopMenu -> code/common/menus/shop/shopactions.asm:ShopMenu"),
        (0x00020004, MapEventRoutine.ChurchMenu, "code/common/tech/jumpinterfaces/s05_jumpinterface.asm:j_ChurchMenu -> code/common/menus/church/churchactions_1.asm:ChurchMenu"),
        (0x0002000C, MapEventRoutine.BlacksmithMenu, "code/common/tech/jumpinterfaces/s05_jumpinterface.asm:j_BlacksmithMenu -> code/common/menus/blacksmith/blacksmithactions.asm:BlacksmithMenu"),
        (0x00020010, MapEventRoutine.CaravanMenu, "code/common/tech/jumpinterfaces/s05_jumpinterface.asm:j_CaravanMenu -> code/common/menus/caravan/caravanactions_1.asm:CaravanMenu"),
        (0x00020044, MapEventRoutine.FadeOutWaitForPlayerInput, "code/common/tech/jumpinterfaces/s05_jumpinterface.asm:j_FadeOut_WaitForP1Input"),
        (0x0001003C, MapEventRoutine.ClosePortraitWindow, "code/common/tech/jumpinterfaces/s03_jumpinterface_1.asm:j_ClosePortraitWindow"),
        (0x00010078, MapEventRoutine.YesNoPrompt, "code/common/tech/jumpinterfaces/s03_jumpinterface_1.asm:j_YesNoPrompt -> code/common/menus/yesnoprompt.asm:YesNoPrompt"),
        (0x00010074, MapEventRoutine.AltYesNoPrompt, "code/common/tech/jumpinterfaces/s03_jumpinterface_1.asm:j_alt_YesNoPrompt -> code/common/menus/yesnoprompt.asm:alt_YesNoPrompt"),
        (0x0001007C, MapEventRoutine.NameAlly, "code/common/tech/jumpinterfaces/s03_jumpinterface_1.asm:j_NameAlly -> code/common/menus/nameallyscreen.asm:NameAlly"),
        (0x000100B8, MapEventRoutine.ClosePortraitEyes, "code/common/tech/jumpinterfaces/s03_jumpinterface_2.asm:j_ClosePortraitEyes"),
        (0x00044DA4, MapEventRoutine.WaitForEntityToStopMoving, "code/common/scripting/entity/entityfunctions_2.asm:WaitForEntityToStopMoving"),
        (0x00047948, MapEventRoutine.InitializeNazcaShipForceMembers, "code/common/scripting/map/headquartersfunctions.asm:InitializeNazcaShipForceMembers"),
        (0x00047992, MapEventRoutine.InitializeTacticalBaseForceMembers, "code/common/scripting/map/headquartersfunctions.asm:InitializeTacticalBaseForceMembers"),
        (0x001AC068, MapEventRoutine.PlayEndingCredits, "code/common/scripting/endcredits.asm:PlayEndingCredits"),
        (0x00047EF8, MapEventRoutine.PlayIntroOrEndCutscene, "data/scripting/map/cs_introendroutine.asm:PlayIntroOrEndCutscene"),
        (0x00007094, MapEventRoutine.WitchEnd, "code/specialscreens/witchend/witchendinit.asm:WitchEnd"),
        (0x00001600, MapEventRoutine.GenerateRandomNumber, "code/common/tech/randomnumbergenerator.asm:GenerateRandomNumber"),
        (0x0004F48A, MapEventRoutine.ReceiveMandatoryItem, "code/common/stats/iteminventory.asm:ReceiveMandatoryItem"),
        (0x0004F542, MapEventRoutine.RemoveItemFromInventory, "code/common/stats/iteminventory.asm:RemoveItemFromInventory"),
        (0x0004712C, MapEventRoutine.ExecuteMapScript, "code/common/scripting/map/mapscriptengine_2.asm:ExecuteMapScript"),
        (0x0000800C, MapEventRoutine.GetMaxMp, "code/common/tech/jumpinterfaces/s02_jumpinterface.asm:j_GetMaxMp"),
        (0x00008010, MapEventRoutine.GetMaxHp, "code/common/tech/jumpinterfaces/s02_jumpinterface.asm:j_GetMaxHp"),
        (0x00008048, MapEventRoutine.GetCurrentHp, "code/common/tech/jumpinterfaces/s02_jumpinterface.asm:j_GetCurrentHp"),
        (0x000080B8, MapEventRoutine.SetCurrentMp, "code/common/tech/jumpinterfaces/s02_jumpinterface.asm:j_SetCurrentMp"),
        (0x000080C0, MapEventRoutine.SetCurrentHp, "code/common/tech/jumpinterfaces/s02_jumpinterface.asm:j_SetCurrentHp"),
        (0x0000819C, MapEventRoutine.RemoveItemBySlot, "code/common/tech/jumpinterfaces/s02_jumpinterface.asm:j_RemoveItemBySlot"),
        (0x000081D0, MapEventRoutine.GetItemInventoryLocation, "code/common/tech/jumpinterfaces/s02_jumpinterface.asm:j_GetItemInventoryLocation"),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so this line and the next must stay below
    /// `Table`. If they were moved above it, `Table` would still be null when they run. As a lookup
    /// example, `TryGet(0x00006260)` yields `DisplayText`. An unregistered address such as
    /// 0x00006262 makes `TryGet` return false and leaves the routine at its default value.
    /// </summary>
    private static readonly Dictionary<uint, MapEventRoutine> ByAddress = Table.ToDictionary(t => t.Address, t => t.Routine);

    /// <summary>
    /// This dictionary is the inverse of the one above, so `AddressOf(MapEventRoutine.Sleep)` gives
    /// 0x00000F04. An enum member with no row in the table is absent here, and passing it to
    /// `AddressOf` throws `KeyNotFoundException` rather than returning a default address.
    /// </summary>
    private static readonly Dictionary<MapEventRoutine, uint> ByRoutine = Table.ToDictionary(t => t.Routine, t => t.Address);

    /// <summary>Every registry entry as <c>(Address, Routine, Origin)</c>.</summary>
    public static IReadOnlyList<(uint Address, MapEventRoutine Routine, string Origin)> All => Table;

    /// <summary>Resolves a ROM address to its registered routine id.</summary>
    public static bool TryGet(uint address, out MapEventRoutine routine) => ByAddress.TryGetValue(address, out routine);

    /// <summary>The ROM address of a registered routine.</summary>
    public static uint AddressOf(MapEventRoutine routine) => ByRoutine[routine];
}
