namespace SF2.Host.Marathon;

using Godot;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Battle.Rules;
using SF2.Core.Battle.Setup;
using SF2.Core.Game;
using SF2.Core.Game.Marathon;
using SF2.Core.Game.Rules;
using SF2.Host.Battle;
using System.Text.Json;

// the marathon's host pieces: the seeded opening, the battle-session bundle
// built from the loaded ROM's tables, the smoke fixture, and the save file
// under user://.
public static class MarathonHost
{
    /// <summary>
    /// A fixed seed makes the opening the same on every new game.
    /// </summary>
    public const ushort StartSeed = 0x1234;

    public static string DefaultSavePath =>
        ProjectSettings.GlobalizePath("user://marathon-save.json");

    // the save slot recorded in a written save
    public static int Slot { get; set; }

    public static GameState Empty(BattleSessionData data, int battle = 1, ushort seed = StartSeed)
    {
        BattleState state = BattleStart.FromRom(data, battle, seed);
        // Set explicitly so the game's generator starts from the given seed.
        state.Rng = new RngState(seed, 0);
        return new GameState
        {
            Saved = state,
            EgressMap = 3,
            MessageSpeed = HostSettings.MessageSpeed,
            NoBattleMessages = HostSettings.NoBattleMessages,
        };
    }

    /// <summary>The marathon's data from the loaded ROM: the battle tables, the vanilla schedule,
    /// the service tables and the battle options; <paramref name="baseLevels"/> is a scripted
    /// run's (--auto, --flow), whose battles play themselves.</summary>
    public static MarathonData Data(RomContent content, bool baseLevels) => new(
        content.SessionData(),
        MarathonSchedule.Vanilla,
        content.ServiceTables,
        BattleOptions: new BattleSessionOptions(
            EnemyPolicy.RefuseUntilAiPorted,
            content.AiPolicy(),
            new RomLevelUp(content.BattleData), // in-battle level-up from the ROM's own tables
            AutoBattle: baseLevels,
            EnemyNames: content.EnemyNames)); // the ROM's enemy monster names

    // ?smoke: the whole promotion order, so the converters can cross it: a prepared
    // would-be Centaur (Anri, TargetClass 9, Kingdom item Pass the source's way),
    // plus one inventory item the prepared party can use
    public static void SmokeFixture(GameState state)
    {
        ForceMembership.JoinForce(state.Saved, 9); // Anri
        // Anri joins the force but is taken out of the battle party, so he is prepared without
        // being fielded.
        AllyStart.LeaveBattleParty(state.Saved, 9);
        Inventory.AddItem(state.Saved, 0, 0); // Herb (Arn's altar promotion)
    }

    /// <summary>
    /// File.ReadAllText throws when the file is missing. Callers must check or catch.
    /// </summary>
    public static SaveDocument Read(string path) =>
        SaveGame.Deserialize(System.IO.File.ReadAllText(path));

    public static void Write(string path, GameState state, int? slot = null)
    {
        // Creates the parent folder first. An existing folder is left as it is.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // the tester's save marker rides in the save's bytes
        string body = Options.TesterApples.Stamp(
            SaveGame.Serialize(SaveGame.Capture(state, System.Math.Clamp(slot ?? Slot, 0, 1))),
            Options.HostOptions.State.TesterApples);
        System.IO.File.WriteAllText(path, body);
        // Flush after every write, or the web build loses the save on reload.
        FlushUserFiles();
    }

    // the web build's user:// is an IndexedDB-backed folder; without a sync the
    // browser keeps the save only until the next page load
    internal static void FlushUserFiles()
    {
        if (OS.HasFeature("web"))
            JavaScriptBridge.Eval("getDotnetRuntime(0).Module.FS.syncfs(false, () => {})", true);
    }
}
