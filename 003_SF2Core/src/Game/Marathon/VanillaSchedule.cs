/*
 * Builds the single schedule exposed as MarathonSchedule.Vanilla. It holds the battles in play
 * order, the two allies present before the first battle, the shop windows, the script sites the
 * schedule leaves out and free-text notes. Create passes these arrays directly to the constructor.
 * The helpers Battle, OptionalBattle, Join, SadJoin and Shop keep each entry to one call. Each
 * entry carries a MarathonSource built by At, which comes in through this using static directive,
 * pointing at the assembly file and line it was read from. Array order matters: First, Next and
 * ShopsBefore work on position in the battle array, not on battle number.
 */
using static SF2.Core.Game.Marathon.MarathonSource;

namespace SF2.Core.Game.Marathon;

/// <summary>
/// The vanilla schedule, transcribed from the original scripts (not the community build). Every
/// entry carries its file and line.
/// </summary>
internal static class VanillaSchedule
{
    /// <summary>
    /// Shared unlock description for the battles opened by a random-battle zone: 3, 14, 17, 19, 21,
    /// 24 and 26. Only the description is shared. Each of those entries passes its own zone-event
    /// file and line separately, and that site becomes the battle's source and its unlock flag's
    /// source. Editing this text changes the description of all seven entries at once.
    /// </summary>
    private const string RandomZone = "random-battle zone (CheckRandomBattle, mapsetupsfunctions_1.asm:513)";
    /// <summary>
    /// Unlock description used only by optional battle 44. Its file and line, like every other
    /// entry's, are passed beside it rather than held here.
    /// </summary>
    private const string SpecialStage = "the special stage's yes/no prompt (cs_StartSpecialBattle)";

    /// <summary>
    /// Returns a new schedule on every call. The static Vanilla property calls it once, in its
    /// initializer, so other code shares that one instance. The battle array is in play order, so
    /// battle 44 sits between 19 and 20 and battle 0 comes last. Next(19) therefore yields 44, and
    /// Next(0) yields null. Joins placed in a battle's entry are what JoinsAfter returns for that
    /// battle: battle 1 carries ally 3, and battle 23 carries six allies. Battle numbers must stay
    /// unique, because Find and Position return the first match. The shop list has no entries
    /// numbered 22 or 24; shop 22 appears among the exclusions.
    /// </summary>
    public static MarathonSchedule Create() => new(
        MarathonSchedule.VanillaId,
        new[]
        {
            Battle(1, "story flag set by Astral's tower scene",
                "data/maps/entries/map21/mapsetups/s2_entityevents_506.asm", 67,
                Join(3, MarathonJoinKind.Join, At("data/maps/entries/map03/mapsetups/scripts_1.asm", 204))),
            Battle(2, "story flag set when leaving Granseal for Yeel",
                "data/maps/entries/map03/mapsetups/s3_zoneevents_609.asm", 18),
            Battle(3, RandomZone,
                "data/maps/entries/map66/mapsetups/s3_zoneevents.asm", 53,
                SadJoin(4, At("data/maps/entries/map43/mapsetups/s6_initfunction.asm", 193))),
            Battle(4, "story flag set when Hawel dies",
                "data/maps/entries/map43/mapsetups/s6_initfunction.asm", 197),
            Battle(5, "story flag set in Galam castle",
                "data/maps/entries/map16/mapsetups/scripts.asm", 200,
                Join(5, MarathonJoinKind.Join, At("data/battles/entries/battle05/cs_afterbattle.asm", 25))),
            Battle(6, "story flag set by battle 5's after-battle scene",
                "data/battles/entries/battle05/cs_afterbattle.asm", 29,
                Join(6, MarathonJoinKind.Join, At("data/maps/entries/map03/mapsetups/s2_entityevents_506.asm", 184))),
            Battle(7, "story flag set by battle 6's before-battle scene",
                "data/battles/entries/battle06/cs_beforebattle.asm", 56),
            Battle(8, "story flag set on the damaged ship",
                "data/maps/entries/map14/mapsetups/scripts_2.asm", 214,
                Join(7, MarathonJoinKind.JoinWithAi, At("data/maps/entries/map07/mapsetups/scripts.asm", 87))),
            Battle(9, "story flag set on the south Parmecia overworld",
                "data/maps/entries/map69/mapsetups/s3_zoneevents.asm", 30,
                Join(8, MarathonJoinKind.Join, At("data/maps/entries/map08/mapsetups/s2_entityevents.asm", 207))),
            Battle(10, "story flag set on the south-east Parmecia overworld",
                "data/maps/entries/map70/mapsetups/s3_zoneevents.asm", 34),
            Battle(11, "story flag set on entering New Granseal castle",
                "data/maps/entries/map07/mapsetups/s6_initfunction.asm", 16),
            Battle(12, "story flag set in Mount Volcano",
                "data/maps/entries/map52/mapsetups/scripts.asm", 79,
                Join(7, MarathonJoinKind.AiControlOff, At("data/maps/entries/map11/mapsetups/scripts.asm", 150))),
            Battle(13, "story flag set in Polca",
                "data/maps/entries/map13/mapsetups/scripts.asm", 349),
            Battle(14, RandomZone,
                "data/maps/entries/map70/mapsetups/s3_zoneevents.asm", 16),
            Battle(15, "story flag set in the shrine south of Ribble",
                "data/maps/entries/map61/mapsetups/scripts.asm", 28,
                Join(10, MarathonJoinKind.Join, At("data/maps/entries/map72/mapsetups/s6_initfunction.asm", 50))),
            Battle(16, "story flag set in the Bedoe scene",
                "data/maps/entries/map72/mapsetups/s6_initfunction.asm", 60,
                Join(9, MarathonJoinKind.Join, At("data/maps/entries/map13/mapsetups/scripts.asm", 310))),
            Battle(17, RandomZone,
                "data/maps/entries/map69/mapsetups/s3_zoneevents.asm", 15,
                Join(12, MarathonJoinKind.Join, At("data/maps/entries/map09/mapsetups/scripts.asm", 155))),
            Battle(18, "story flag set when Rohde joins the party",
                "data/maps/entries/map09/mapsetups/scripts.asm", 123),
            Battle(19, RandomZone,
                "data/maps/entries/map68/mapsetups/s3_zoneevents.asm", 12),
            OptionalBattle(44, SpecialStage,
                "data/maps/entries/map24/mapsetups/s6_initfunction.asm", 50),
            Battle(20, "story flag set at the Harpies' Pond",
                "data/maps/entries/map51/mapsetups/s3_zoneevents.asm", 73,
                Join(13, MarathonJoinKind.Join, At("data/battles/entries/battle20/cs_afterbattle.asm", 35))),
            Battle(21, RandomZone,
                "data/maps/entries/map67/mapsetups/s3_zoneevents.asm", 56),
            Battle(22, "story flag set on the Desktop",
                "data/maps/entries/map22/mapsetups/scripts.asm", 9),
            Battle(23, "story flag set in Willard's burrow",
                "data/maps/entries/map27/mapsetups/scripts.asm", 42,
                Join(14, MarathonJoinKind.Join,
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 263),
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 281)),
                Join(16, MarathonJoinKind.Join,
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 292),
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 310)),
                Join(15, MarathonJoinKind.Join,
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 350),
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 368)),
                Join(17, MarathonJoinKind.Join,
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 321),
                    At("data/maps/entries/map33/mapsetups/s2_entityevents.asm", 339)),
                Join(18, MarathonJoinKind.Join, At("data/maps/entries/map06/mapsetups/scripts.asm", 348)),
                Join(11, MarathonJoinKind.Join, At("data/maps/entries/map72/mapsetups/scripts.asm", 103))),
            Battle(24, RandomZone,
                "data/maps/entries/map72/mapsetups/s3_zoneevents.asm", 90),
            Battle(25, "story flag set in the North Cave scene",
                "data/maps/entries/map72/mapsetups/scripts.asm", 140),
            Battle(26, RandomZone,
                "data/maps/entries/map72/mapsetups/s3_zoneevents.asm", 21,
                Join(19, MarathonJoinKind.Join, At("data/battles/entries/battle26/cs_afterbattle.asm", 85))),
            Battle(27, "story flag set on the north Parmecia overworld",
                "data/maps/entries/map74/mapsetups/s3_zoneevents.asm", 16),
            Battle(28, "story flag set with battle 27",
                "data/maps/entries/map74/mapsetups/s3_zoneevents.asm", 18),
            Battle(29, "story flag set with battle 27",
                "data/maps/entries/map74/mapsetups/s3_zoneevents.asm", 19),
            Battle(30, "story flag set with battle 27",
                "data/maps/entries/map74/mapsetups/s3_zoneevents.asm", 20,
                Join(20, MarathonJoinKind.Join, At("data/maps/entries/map15/mapsetups/scripts.asm", 93)),
                Join(21, MarathonJoinKind.Join, At("data/maps/entries/map01/mapsetups/scripts.asm", 59))),
            Battle(31, "story flag set by Frayja's Pacalon scene",
                "data/maps/entries/map36/mapsetups/scripts.asm", 19),
            Battle(32, "story flag set on the north Parmecia overworld",
                "data/maps/entries/map74/mapsetups/s3_zoneevents.asm", 28,
                Join(22, MarathonJoinKind.Join, At("data/battles/entries/battle33/cs_beforebattle.asm", 72)),
                Join(23, MarathonJoinKind.Join, At("data/battles/entries/battle32/cs_afterbattle.asm", 54)),
                Join(23, MarathonJoinKind.AiControlOff, At("data/battles/entries/battle32/cs_afterbattle.asm", 55))),
            Battle(33, "story flag set by Frayja's Pacalon scene",
                "data/maps/entries/map36/mapsetups/scripts.asm", 20),
            Battle(34, "story flag set by Frayja's Pacalon scene",
                "data/maps/entries/map36/mapsetups/scripts.asm", 21,
                Join(24, MarathonJoinKind.Join, At("data/maps/entries/map39/mapsetups/scripts.asm", 70)),
                Join(29, MarathonJoinKind.Join, At("data/maps/entries/map63/mapsetups/scripts.asm", 96))),
            Battle(35, "story flag set on the Roft-region overworld",
                "data/maps/entries/map76/mapsetups/s3_zoneevents.asm", 18,
                Join(26, MarathonJoinKind.Join, At("data/maps/entries/map38/mapsetups/scripts.asm", 80)),
                Join(25, MarathonJoinKind.Join, At("data/maps/entries/map45/mapsetups/scripts.asm", 168))),
            Battle(36, "story flag set by the Nazca ship shootdown scene",
                "data/maps/entries/map59/mapsetups/s6_initfunction.asm", 20),
            Battle(37, "story flag set on the Galam-kingdom overworld",
                "data/maps/entries/map77/mapsetups/s3_zoneevents.asm", 15),
            Battle(38, "story flag set after battle 37 on the Granseal-kingdom overworld",
                "data/maps/entries/map66/mapsetups/s3_zoneevents.asm", 20),
            Battle(39, "story flag set after battle 38 on the Granseal-kingdom overworld",
                "data/maps/entries/map66/mapsetups/s3_zoneevents.asm", 39),
            Battle(40, "story flag set by the Nazca ship shootdown scene",
                "data/maps/entries/map59/mapsetups/s6_initfunction.asm", 21,
                Join(28, MarathonJoinKind.Join, At("data/maps/entries/map41/mapsetups/scripts.asm", 79)),
                Join(27, MarathonJoinKind.Join, At("data/maps/entries/map05/mapsetups/scripts_1.asm", 537))),
            Battle(41, "story flag set on the Ancient Tower ascent",
                "data/maps/entries/map56/mapsetups/s3_zoneevents.asm", 22),
            Battle(42, "story flag set by the Nazca ship shootdown scene",
                "data/maps/entries/map59/mapsetups/s6_initfunction.asm", 22),
            Battle(43, "story flag set by the Nazca ship shootdown scene",
                "data/maps/entries/map59/mapsetups/s6_initfunction.asm", 23),
            OptionalBattle(0, "unlocked by the ending (the special battle)",
                "code/specialscreens/witchend/witchend.asm", 159)},
        new[]
        {
            Join(1, MarathonJoinKind.Join, At("data/maps/entries/map03/mapsetups/scripts_1.asm", 168)),
            Join(2, MarathonJoinKind.Join, At("data/maps/entries/map03/mapsetups/scripts_1.asm", 168)),
        },
        new[]
        {
            Shop(0, "SHOP_WEAPON_GRANSEAL",       2, 6,   At("data/maps/entries/map03/mapsetups/s2_entityevents_609.asm", 87)),
            Shop(1, "SHOP_WEAPON_GALAM_0",        5, 30,  At("data/maps/entries/map16/mapsetups/s2_entityevents.asm", 101)),
            Shop(2, "SHOP_WEAPON_NEW_GRANSEAL_0", 9, 23,  At("data/maps/entries/map06/mapsetups/s2_entityevents_701.asm", 238)),
            Shop(3, "SHOP_WEAPON_RIBBLE",         10, null,
                At("data/maps/entries/map08/mapsetups/s2_entityevents.asm", 103),
                At("data/maps/entries/map08/mapsetups/s2_entityevents.asm", 180)),
            Shop(4, "SHOP_WEAPON_POLCA",          12, null, At("data/maps/entries/map13/mapsetups/s2_entityevents.asm", 78)),
            Shop(5, "SHOP_WEAPON_BEDOE",          16, null, At("data/maps/entries/map10/mapsetups/s2_entityevents.asm", 149)),
            Shop(6, "SHOP_WEAPON_HASSAN_0",       18, null, At("data/maps/entries/map09/mapsetups/s2_entityevents.asm", 60)),
            Shop(7, "SHOP_WEAPON_HASSAN_1",       18, null, At("data/maps/entries/map09/mapsetups/s2_entityevents.asm", 151)),
            Shop(8, "SHOP_WEAPON_NEW_GRANSEAL_1", 24, null, At("data/maps/entries/map06/mapsetups/s2_entityevents_701.asm", 252)),
            Shop(9, "SHOP_WEAPON_KETTO",          27, null, At("data/maps/entries/map25/mapsetups/s2_entityevents.asm", 105)),
            Shop(10, "SHOP_WEAPON_PACALON",       31, null, At("data/maps/entries/map02/mapsetups/s2_entityevents.asm", 121)),
            Shop(11, "SHOP_WEAPON_TRISTAN",       28, null, At("data/maps/entries/map15/mapsetups/s2_entityevents.asm", 164)),
            Shop(12, "SHOP_WEAPON_MOUN",          35, null, At("data/maps/entries/map31/mapsetups/s2_entityevents_830.asm", 35)),
            Shop(13, "SHOP_WEAPON_ROFT",          36, null, At("data/maps/entries/map38/mapsetups/s2_entityevents.asm", 241)),
            Shop(14, "SHOP_WEAPON_GALAM_1",       36, null, At("data/maps/entries/map16/mapsetups/s2_entityevents_530.asm", 217)),
            Shop(15, "SHOP_ITEM_GRANSEAL",        2, 6,   At("data/maps/entries/map03/mapsetups/s2_entityevents_609.asm", 373)),
            Shop(16, "SHOP_ITEM_GALAM_0",         5, 30,  At("data/maps/entries/map16/mapsetups/s2_entityevents.asm", 215)),
            Shop(17, "SHOP_ITEM_NEW_GRANSEAL_0",  9, 23,  At("data/maps/entries/map06/mapsetups/s2_entityevents_701.asm", 38)),
            Shop(18, "SHOP_ITEM_RIBBLE",          10, null, At("data/maps/entries/map08/mapsetups/s2_entityevents.asm", 181)),
            Shop(19, "SHOP_ITEM_POLCA",           12, null, At("data/maps/entries/map13/mapsetups/s2_entityevents.asm", 90)),
            Shop(20, "SHOP_ITEM_BEDOE",           16, null, At("data/maps/entries/map10/mapsetups/s2_entityevents.asm", 60)),
            Shop(21, "SHOP_ITEM_HASSAN",          18, null, At("data/maps/entries/map09/mapsetups/s2_entityevents.asm", 72)),
            Shop(23, "SHOP_ITEM_NEW_GRANSEAL_1",  24, null, At("data/maps/entries/map06/mapsetups/s2_entityevents_701.asm", 51)),
            Shop(25, "SHOP_ITEM_PACALON",         31, null, At("data/maps/entries/map02/mapsetups/s2_entityevents.asm", 133)),
            Shop(26, "SHOP_ITEM_TRISTAN",         28, null, At("data/maps/entries/map15/mapsetups/s2_entityevents.asm", 141)),
            Shop(27, "SHOP_ITEM_KETTO",           27, null,
                At("data/maps/entries/map25/mapsetups/s2_entityevents.asm", 177),
                At("data/maps/entries/map31/mapsetups/s2_entityevents_830.asm", 161)),
            Shop(28, "SHOP_ITEM_ROFT",            36, null,
                At("data/maps/entries/map38/mapsetups/s2_entityevents.asm", 253),
                At("data/maps/entries/map29/mapsetups/s2_entityevents.asm", 39)),
            Shop(29, "SHOP_ITEM_GALAM_1",         36, null,
                At("data/maps/entries/map16/mapsetups/s2_entityevents_530.asm", 142),
                At("data/maps/entries/map05/mapsetups/s2_entityevents_530.asm", 52)),
        },
        new[]
        {
            new MarathonExclusion(
                MarathonSiteKind.Join, 1, At("data/maps/entries/map03/mapsetups/scripts_1.asm", 23),
                "Alternative opening scene for the same Sarah-and-Chester join; the schedule uses the other site."),
            new MarathonExclusion(
                MarathonSiteKind.Join, 7, At("data/maps/entries/map11/mapsetups/scripts.asm", 149),
                "Second join command for Peter, already in the force; the following joinForceAI clears AI control (F11)."),
            new MarathonExclusion(
                MarathonSiteKind.Join, 23, At("data/battles/entries/battle32/cs_regiontriggered_1.asm", 22),
                "In-battle region cutscene: it runs during battle 32 and joins Jaro with AI control on (the plain join at :20 is the community build's branch; csub_JaroJoinForce at :51 does the JoinForce). The schedule uses battle 32's after-battle join instead, which also clears AI control (F12)."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 23, At("data/battles/entries/battle32/cs_regiontriggered_1.asm", 51),
                "JoinForce inside csub_JaroJoinForce, the region-triggered Jaro join (see above)."),
            new MarathonExclusion(
                MarathonSiteKind.Join, 22, At("data/battles/entries/battle33/cs_beforebattle.asm", 79),
                "joinBatParty forces Frayja into the active party; F12 does not reproduce story-forced line-ups, and the join itself is the battle-32 entry."),
            new MarathonExclusion(
                MarathonSiteKind.Join, 28, At("data/maps/entries/map05/mapsetups/scripts_1.asm", 46),
                "Second Lemon join site (Yeel, after Chaz joins); the schedule uses the Devil's Head site, which the story reaches first."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/common/stats/newgame.asm", 23),
                "Bowie's join, part of task F-18's new game, not the schedule."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/gameflow/battle/cutscenes/afterbattlecutscenesend.asm", 15),
                "Dead data: table_AfterBattleJoins names ally 0 for every battle, so this join never adds an ally."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/gameflow/special/battletest.asm", 14),
                "Debug battle test, not the story."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/gameflow/battle/battledebugfunction1B120A.asm", 27),
                "Debug helper, not the story."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/common/scripting/map/mapscriptengine_1.asm", 1800),
                "csc54_joinForceAi's implementation (the command, not a story site)."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/common/scripting/map/mapscriptengine_2.asm", 386),
                "csc08_joinForce's implementation (the command, not a story site)."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/common/scripting/map/mapscriptengine_2.asm", 388),
                "csc08_joinForce's special case for join 128 (Sarah and Chester)."),
            new MarathonExclusion(
                MarathonSiteKind.NativeCall, 0, At("code/common/scripting/map/mapscriptengine_2.asm", 393),
                "csc08_joinForce's implementation (the command, not a story site)."),
            new MarathonExclusion(
                MarathonSiteKind.Unlock, 8, At("data/maps/entries/map72/mapsetups/s3_zoneevents.asm", 85),
                "Repeat encounter for battle 8 on the Bedoe overworld; its story unlock is on the damaged ship (map14), which the party reaches first."),
            new MarathonExclusion(
                MarathonSiteKind.Unlock, 43, At("data/battles/entries/battle42/cs_afterbattle.asm", 271),
                "Battle 42's after-battle scene sets battle 43's unlock flag again; that scene is not played (F12) and map 59's init already opens the battle."),
            new MarathonExclusion(
                MarathonSiteKind.Shop, 22, At("data/maps/entries/map22/mapsetups/s2_entityevents.asm", 326),
                "SHOP_MINATURES_ROOM is inside the community build's MINIATURES_SHOP branch (STANDARD_BUILD), so the vanilla build has no such shop."),
            new MarathonExclusion(
                MarathonSiteKind.Shop, 22, At("data/maps/entries/map26/mapsetups/s2_entityevents.asm", 83),
                "The Desktop's other miniatures-room handler, also inside the community build's MINIATURES_SHOP branch."),
        },
        new[]
        {
            "Battle order follows the unlock sites: battles 1-43 are numbered in the order the "
                + "story opens them, and the two out-of-sequence entries are the ones decision "
                + "F10 names - battle 44 (the timed Fairy Woods special stage, reachable from the "
                + "Elven Village after battle 19) and battle 0 (all bosses, unlocked by the "
                + "ending) last.",
            "Creed's Mansion lets exactly one of Eric, Randolf, Tyrin and Karna join "
                + "(flag 787 and the other three shrinking away, map33/mapsetups/s2_entityevents.asm:265-270). "
                + "F11 says every ally joins, so the schedule joins all four; the story's choice is part of "
                + "the scene F12 does not reproduce.",
            "Lemon has two join sites (Devil's Head with the Force Sword, and Yeel after Chaz); the "
                + "schedule uses the first, which the story reaches first.",
            "Taya's scene in Mitula Shrine is reachable as soon as the shrine door opens before "
                + "battle 30 (flag 840, map00/mapsetups/s3_zoneevents.asm:163); her dialogue mentions the "
                + "ancient ship, which suggests the story intends it near battle 35. The schedule takes the "
                + "earliest point the trigger allows.",
            "The battle code reads no story flag beyond the structural ones and the force flags: the "
                + "unlocked (400+b), intro-cutscene (450+b) and completed (500+b) flags, the region flags "
                + "(90+), the joined/party flags (0-63) and the difficulty bits (78/79). The intro-cutscene "
                + "flag is not preset: the battle start sets it (ExecuteBattleStartCutscene, battleloop_1.asm:60), "
                + "and the before-battle scripts are skipped through the routine's skip path instead of by the "
                + "flag (F-32's note, decision F12), so the cutscenes the ROM plays at a battle's start still play. "
                + "The follower flags (66, 70, 71, 76) and Kiwi's flag 6 are read only by before- and after-battle scripts, "
                + "which marathon does not play (F12).",
            "Difficulty (flags 78/79) comes from the new game's witch choice (task F-18), not from "
                + "the schedule.",
            "Shop windows are a reading of each handler's variant flag and the story point at which its town is reached. "
                + "Galam 1, the Yeel underground and the Dwarven Village use the return to Grans (after battle 35) "
                + "rather than their variant flag alone (530, which turns on at battle 30 while the party is in Parmecia)."
        });

    /// <summary>
    /// The unlocked (400 + battle) and completed (500 + battle) flags every battle has;
    /// <c>getbattle.asm:42</c> and <c>battleloop_2.asm:35</c> are the vanilla build's readers and
    /// writers of these two.
    /// </summary>
    private static MarathonBattle Battle(int battle, string unlock, string file, int line, params MarathonJoin[] joins)
        => Entry(battle, optional: false, unlock, file, line, joins);

    /// <summary>
    /// Entries built here report true from IsOptional. They take no joins, so JoinsAfter returns an
    /// empty list for them. They get the same two flags as any other battle: for battle 44 that is
    /// 444 set and 544 clear, and for battle 0 it is 400 set and 500 clear. Only two entries use
    /// this helper, battles 44 and 0. Both still count as positions in the array, so they fall
    /// inside every shop window that spans them.
    /// </summary>
    private static MarathonBattle OptionalBattle(int battle, string unlock, string file, int line)
        => Entry(battle, optional: true, unlock, file, line, Array.Empty<MarathonJoin>());

    /// <summary>
    /// Common builder behind Battle and OptionalBattle, so required and optional battles get
    /// identical flag rules. The same At(file, line) is used twice: once as the battle's own source
    /// and once as the unlocked flag's source. The unlock site and the flag write are therefore
    /// recorded as one place. The joins list is stored as given, and its order is kept as written
    /// in the call.
    /// </summary>
    private static MarathonBattle Entry(int battle, bool optional, string unlock, string file, int line,
        IReadOnlyList<MarathonJoin> joins)
    {
        // Each battle gets exactly two flags, 400 + battle set and 500 + battle cleared. Tracing
        // battle 17 gives flag 417 set and 517 clear. With the battle numbers used here (0 to 44),
        // the unlocked range is 400 to 444 and the completed range is 500 to 544, so the two never
        // overlap. A battle number of 100 would give an unlocked flag of 500, the same number as
        // battle 0's completed flag. The completed flag is sourced at its reader and writer in the
        // battle loop, not at the unlock site, because no script presets it.
        return new MarathonBattle(
            battle, optional, unlock, At(file, line), joins,
            new[]
            {
                new MarathonBattleFlag(400 + battle, Set: true, At(file, line),
                    "Unlocked: CheckBattle needs it before it will start the battle (getbattle.asm:42)."),
                new MarathonBattleFlag(500 + battle, Set: false,
                    At("code/gameflow/battle/battleloop_2.asm", 35),
                    "First attempt: a victory sets it (BattleExits), and a defeat or an Egress "
                    + "leaves it clear for the retry."),
            });
    }

    /// <summary>
    /// Builds a join that is not sad, with the caller's kind. Several sources can be given when one
    /// join has more than one script site; each ally in battle 23's entry from map 33 has two. The
    /// same ally may appear in more than one entry under different kinds. Ally 7 joins with
    /// JoinWithAi after battle 8 and gets AiControlOff after battle 12. Ally 23 gets Join and then
    /// AiControlOff in battle 32's entry, and that order is kept in the list.
    /// </summary>
    private static MarathonJoin Join(int ally, MarathonJoinKind kind, params MarathonSource[] sources)
        => new(ally, kind, SadJoin: false, sources);

    /// <summary>
    /// Always builds a Join kind with SadJoin set to true, so a caller cannot pair the sad flag
    /// with any other kind. It is used once, for ally 4 in battle 3's entry.
    /// </summary>
    private static MarathonJoin SadJoin(int ally, params MarathonSource[] sources)
        => new(ally, MarathonJoinKind.Join, SadJoin: true, sources);

    /// <summary>
    /// First and last are battle numbers, not positions. ShopsBefore turns them into positions at
    /// query time, and a null last means the shop never closes. For example, shop 2 with window 9
    /// to 23 covers positions 8 to 23, which includes battle 44, placed between 19 and 20. Shop 0
    /// with window 2 to 6 shows for battles 2 through 6 but not for 7. A first battle missing from
    /// the battle list would keep the shop from ever being returned. Shop order follows this array,
    /// not the opening battle: Tristan, opening at 28, comes after Pacalon, opening at 31.
    /// </summary>
    private static MarathonShop Shop(int shop, string name, int first, int? last, params MarathonSource[] sources)
        => new(shop, name, first, last, sources);
}
