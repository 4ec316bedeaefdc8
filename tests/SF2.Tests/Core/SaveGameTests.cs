/*
 * Round-trips a GameState through SaveGame, following Capture, Serialize, Deserialize and Load in
 * turn. The two games are compared as GameStateJson text, so any saved part that does not come
 * back shows as a difference. The refusal cases parse a good save and change one JSON property
 * each, and every variant must make Deserialize throw InvalidDataException. A last test checks
 * that Load takes the RNG, the step counter and the field state from the game passed in, not from
 * the document.
 */
using System.Text.Json.Nodes;
using SF2.Core.Battle;
using SF2.Core.Battle.Loop;
using SF2.Core.Field;
using SF2.Core.Game;

namespace SF2.Tests.Core;

public class SaveGameTests
{
    /// <summary>A game between two battles, every saved part away from its default.</summary>
    static GameState Game()
    {
        // Every value set below differs from a new game's default, so losing any of them on the
        // way back would break the comparison.
        BattleState saved = TinyBattle.State(4321);
        saved.SetFlags = [3, 70, 399];
        saved.Gold = 1234;
        saved.Map = 17;
        saved.CaravanItems = [5, 9];
        saved.TurnOrder = [new TurnEntry(0, 40), new TurnEntry(128, 2)];
        saved.Combatants[0].Exp = 42;
        saved.Combatants[0].Items[1] = new ItemSlot(12, true, false, false, true);
        saved.Combatants[0].Status = StatusEffects.None with { Poison = true, Slow = 2 };
        return new GameState
        {
            Saved = saved,
            PlayerType = PlayerVehicle.Caravan,
            EgressMap = 3,
            Raft = new RaftPlacement(66, 10, 11),
            MessageSpeed = 2,
            NoBattleMessages = true,
            SuspendedBattleSeconds = 90,
            SpecialBattleRecord = 7,
            MithrilOrders = [1, 0, 2, 0],
            StepCounter = 9,
        };
    }

    [Fact]
    public void ASavedGameReadsBackEqual()
    {
        GameState game = Game();

        // Slot 1 and a completed game are passed so that both header values are checked as well as
        // the game itself.
        string text = SaveGame.Serialize(SaveGame.Capture(game, slot: 1, gameCompleted: true));
        SaveDocument back = SaveGame.Deserialize(text);

        Assert.Equal((1, true), (back.Slot, back.GameCompleted));
        // Load is given the same game as the current one, so the running parts it keeps from there
        // match too.
        Assert.Equal(GameStateJson.Serialize(game), GameStateJson.Serialize(SaveGame.Load(back, game)));
    }

    [Theory]
    [InlineData("damaged")]      // cut short: not JSON any more
    [InlineData("foreign")]      // another program's document
    [InlineData("newer")]        // another version of the format
    [InlineData("slot")]         // a slot the game does not have
    [InlineData("no game")]
    public void ADamagedOrForeignSaveIsRefused(string fault)
    {
        string text = SaveGame.Serialize(SaveGame.Capture(Game(), slot: 0));
        // Parsed into a mutable JsonObject so that a single property can be changed or removed
        // before writing it out again.
        var document = JsonNode.Parse(text)!.AsObject();
        string broken = fault switch
        {
            "damaged" => text[..(text.Length / 2)],
            "foreign" => Edit(document, d => d["format"] = "other-save"),
            "newer" => Edit(document, d => d["version"] = SaveGame.FormatVersion + 1),
            "slot" => Edit(document, d => d["slot"] = SaveGame.SlotCount),
            _ => Edit(document, d => d.Remove("game")),
        };

        Assert.Throws<InvalidDataException>(() => SaveGame.Deserialize(broken));
    }

    /// <summary>
    /// Changes the document in place and returns its new text; each test case parses its own
    /// document, so edits never pile up.
    /// </summary>
    static string Edit(JsonObject document, Action<JsonObject> edit)
    {
        edit(document);
        return document.ToJsonString();
    }

    [Fact]
    public void TheRunningPartsComeFromTheGameAsItStandsNotFromTheSave()
    {
        GameState saved = Game();
        // A field state is set on the saved game, yet the captured document must carry none.
        saved.Field = new FieldState();
        SaveDocument document = SaveGame.Capture(saved, slot: 0);
        GameState current = Game();
        // The current game differs from the saved one in RNG and step count, so the assertion
        // below shows which of the two Load took them from.
        current.Saved.Rng = new RngState(999, 7);
        current.StepCounter = 31;
        current.Field = new FieldState();

        GameState loaded = SaveGame.Load(document, current);

        Assert.NotNull(saved.Field);
        Assert.Null(document.State.Field);
        Assert.Equal((current.Saved.Rng, 31), (loaded.Saved.Rng, loaded.StepCounter));
        Assert.NotNull(loaded.Field);
        // Gold comes through from the saved part at the value both games were built with.
        Assert.Equal(1234u, loaded.Saved.Gold);
    }
}
