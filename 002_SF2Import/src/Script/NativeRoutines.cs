/*
 * Links rom addresses of assembly routines to NativeRoutine values in both directions, so a jsr
 * target can be named and a named routine turned back into its address. The single Table feeds
 * both lookup dictionaries, which are built once when the class is first used. Each entry also
 * carries a placement string of the form file path, a colon, then a label. TryGet handles the
 * address-to-routine direction and AddressOf the reverse.
 */
using SF2.Core.Script;

namespace SF2.Import.Script;

/// <summary>
/// The routines written in 68k assembly that a walked script reaches through an inline 'jsr'.
///
/// Each address names one routine, together with where it is placed in the disassembly.
/// </summary>
public static class NativeRoutines
{
    /// <summary>
    /// Addresses must be distinct and each routine may appear only once, because both dictionaries
    /// are built with ToDictionary, which throws on a duplicate key. A duplicate row here surfaces
    /// as a TypeInitializationException the first time the class is touched. The order of rows has
    /// no effect on lookups.
    /// </summary>
    private static readonly (uint Address, NativeRoutine Routine, string Placement)[] Table =
        [
            (0x4CD56, NativeRoutine.JaroJoinsForce,       "data/battles/entries/battle32/cs_regiontriggered_1.asm:csub_JaroJoinForce"),
            (0x0458E, NativeRoutine.BbcsGateInit,         "code/common/scripting/map/bbcs_11_function.asm:csub_458E"),
            (0x49816, NativeRoutine.Battle03Battle,       "data/battles/entries/battle03/cs_beforebattle.asm:csub_49816"),
            (0x4B1CA, NativeRoutine.Battle16AfterScene,   "data/battles/entries/battle16/cs_afterbattle.asm:csub_4B1CA"),
            (0x4B1D0, NativeRoutine.Battle16AfterBattle,  "data/battles/entries/battle16/cs_afterbattle.asm:csub_4B1D0"),
            (0x4CEE4, NativeRoutine.Battle32AfterBattle,  "data/battles/entries/battle32/cs_afterbattle.asm:csub_4CEE4"),
            (0x4D078, NativeRoutine.Battle33BeforeBattle, "data/battles/entries/battle33/cs_beforebattle.asm:csub_4D078"),
            (0x4D694, NativeRoutine.Battle34AfterBattle,  "data/battles/entries/battle34/cs_afterbattle.asm:csub_4D694"),
            (0x48FE2, NativeRoutine.ApplyStormEffect,     "data/scripting/map/cs_intro_stormeffect.asm:ApplyStormEffect"),
            (0x54714, NativeRoutine.NazcaFlees,           "data/maps/entries/map44/mapsetups/scripts.asm:csub_54714"),
            (0x00CEA, NativeRoutine.FadeInFromWhite,      "code/common/tech/interrupts/fadingcommands.asm:FadeInFromWhite"),
            (0x00CF4, NativeRoutine.FadeOutToWhite,       "code/common/tech/interrupts/fadingcommands.asm:FadeOutToWhite"),
            (0x20044, NativeRoutine.WaitForPlayerInput,   "code/common/tech/jumpinterfaces/s05_jumpinterface.asm:j_FadeOut_WaitForP1Input"),
            (0x5CDDC, NativeRoutine.BowieJogs,            "data/maps/entries/map63/mapsetups/scripts.asm:csub_5CDDC"),
            (0x5CDE4, NativeRoutine.BowieStands,          "data/maps/entries/map63/mapsetups/scripts.asm:sub_5CDE4"),
            (0x5CDEC, NativeRoutine.BowieWaits,           "data/maps/entries/map63/mapsetups/scripts.asm:sub_5CDEC"),
            (0x5CDF2, NativeRoutine.BowieTurns,           "data/maps/entries/map63/mapsetups/scripts.asm:sub_5CDF2"),
            (0x5CDF8, NativeRoutine.BowieUp,              "data/maps/entries/map63/mapsetups/scripts.asm:sub_5CDF8"),
            (0x5036E, NativeRoutine.IntroQuakeOn,         "data/maps/entries/map73/mapsetups/s6_initfunction.asm:sub_5036E"),
            (0x50380, NativeRoutine.IntroQuakeOff,        "data/maps/entries/map73/mapsetups/s6_initfunction.asm:sub_50380"),
            (0x5038E, NativeRoutine.IntroSq2Rect,         "data/maps/entries/map73/mapsetups/s6_initfunction.asm:sub_5038E"),
            (0x5039E, NativeRoutine.IntroSq2Rect2,        "data/maps/entries/map73/mapsetups/s6_initfunction.asm:sub_5039E"),
            (0x5F31E, NativeRoutine.ShedInitCar,          "data/maps/entries/map59/mapsetups/s6_initfunction.asm:sub_5F31E"),
            (0x5F326, NativeRoutine.ShedSetEntity,        "data/maps/entries/map59/mapsetups/s6_initfunction.asm:csub_5F326"),
            (0x5F32E, NativeRoutine.ShedStopEntity,       "data/maps/entries/map59/mapsetups/s6_initfunction.asm:sub_5F32E"),
            (0x5F338, NativeRoutine.ShedSetZoom,          "data/maps/entries/map59/mapsetups/s6_initfunction.asm:sub_5F338"),
            (0x5F16C, NativeRoutine.ShedSupplyRuns,       "data/maps/entries/map59/mapsetups/s6_initfunction.asm:sub_5F16C"),
            (0x5BFD0, NativeRoutine.PromenadeKazin,       "data/maps/entries/map34/mapsetups/scripts.asm:csub_5BFD0"),
            (0x5BFDA, NativeRoutine.PromenadeFlick,       "data/maps/entries/map34/mapsetups/scripts.asm:sub_5BFDA"),
            (0x5BFE4, NativeRoutine.PromenadeWiggums,     "data/maps/entries/map34/mapsetups/scripts.asm:sub_5BFE4"),
            (0x55EF4, NativeRoutine.Man7Fight,            "data/maps/entries/map07/mapsetups/scripts.asm:csub_55EF4"),
            (0x55F82, NativeRoutine.Man7ResultCheck,      "data/maps/entries/map07/mapsetups/scripts.asm:sub_55F82"),
            (0x5F14C, NativeRoutine.ShedSupplyRunsClock,  "data/maps/entries/map59/mapsetups/s6_initfunction.asm:csub_5F14C"),
            (0x5FD92, NativeRoutine.DwarfWall,            "data/maps/entries/map37/mapsetups/scripts.asm:sub_5FD92"),
            (0x61426, NativeRoutine.CavernOpens,          "data/maps/entries/map18/mapsetups/s6_initfunction_530.asm:csub_61426"),
            (0x5D73E, NativeRoutine.BlackDog,             "data/maps/entries/map31/mapsetups/scripts.asm:sub_5D73E"),
            (0x6269C, NativeRoutine.MasksRise,            "data/maps/entries/map59/mapsetups/s6_initfunction_543.asm:csub_6269C"),
            (0x56632, NativeRoutine.Man08IdleFight,       "data/maps/entries/map08/mapsetups/scripts.asm:j_csub_40F2"),
            (0x47948, NativeRoutine.ParkAbsentForceMembers,"code/common/scripting/map/headquartersfunctions.asm:InitializeNazcaShipForceMembers"),
        ];

    /// <summary>
    /// The only member that exposes the placement strings, since neither dictionary keeps them.
    /// </summary>
    public static IReadOnlyList<(uint Address, NativeRoutine Routine, string Placement)> All => Table;

    /// <summary>
    /// Static field initializers run in textual order, so these dictionaries must stay below Table.
    /// Moved above it, ToDictionary would receive a null array and class initialization would fail.
    /// </summary>
    private static readonly Dictionary<uint, NativeRoutine> ByAddress = Table.ToDictionary(t => t.Address, t => t.Routine);
    /// <summary>
    /// The reverse of ByAddress; a routine listed under two addresses would make this initializer
    /// throw.
    /// </summary>
    private static readonly Dictionary<NativeRoutine, uint> ByRoutine = Table.ToDictionary(t => t.Routine, t => t.Address);

    /// <summary>
    /// Returns false for an address not in Table, and routine is then left at the enum's default
    /// value. Callers should check the result before using routine.
    /// </summary>
    public static bool TryGet(uint address, out NativeRoutine routine) => ByAddress.TryGetValue(address, out routine);

    /// <summary>
    /// Throws KeyNotFoundException for a NativeRoutine value that has no row in Table, for example
    /// an enum member added without a matching entry.
    /// </summary>
    public static uint AddressOf(NativeRoutine routine) => ByRoutine[routine];
}
