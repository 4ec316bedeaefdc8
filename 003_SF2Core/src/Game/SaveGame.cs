using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

using SF2.Core.Serialization;

namespace SF2.Core.Game
{
    /// <summary>
    /// A saved game
    /// </summary>
    public sealed class SaveDocument
    {
        /// <summary>
        /// Defaults to the format this build writes, so a document built in code serializes as
        /// current.
        /// </summary>
        public int Version { get; set; } = SaveGame.FormatVersion;

        /// <summary>Which of the two save slots this document is for</summary>
        public int Slot { get; set; }

        /// <summary>Whether the game had been finished when it was saved</summary>
        public bool GameCompleted { get; set; }

        /// <summary>
        /// Starts as an empty state, so a new document never holds a null state.
        /// </summary>
        public GameState State { get; set; } = new();
    }

    /// <summary>
    /// Reading and writing saved games
    ///
    /// A save document is a JSON envelope around the game state. The field
    /// being walked and the step counter are left out of it; loading takes
    /// them, with the rest of the state a save does not carry, from the game
    /// as it stands
    /// </summary>
    public static class SaveGame
    {
        /// <summary>
        /// Deserialize accepts only this exact version, so raising it makes every earlier save
        /// unreadable.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>The game keeps two saves</summary>
        public const int SlotCount = 2;

        /// <summary>
        /// Deserialize matches the "format" field against this, while Envelope.Format sets its own
        /// literal; the two texts must stay equal or written saves will not load.
        /// </summary>
        public const string Format = "sf2-save";

        // The game flag that marks a battle as suspended
        private const int SuspendedBattleFlag = 0x58;

        /// <summary>A document for a game to be written to a slot</summary>
        public static SaveDocument Capture(GameState state, int slot, bool gameCompleted = false)
        {
            ArgumentNullException.ThrowIfNull(state);
            // The slot must be 0 or 1 while SlotCount is 2; Deserialize checks the same range.
            ArgumentOutOfRangeException.ThrowIfNegative(slot);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, SlotCount);

            // Clearing fields below must not touch the running game, so they are cleared on a
            // copy.
            GameState copy = GameStateCopy.Clone(state);

            // The field and the step counter are not saved; Load takes both from the game as it
            // stands.
            copy.Field                       = null;
            copy.StepCounter                 = 0;

            return new SaveDocument
            {
                Version       = FormatVersion,
                Slot          = slot,
                GameCompleted = gameCompleted,
                State         = copy,
            };
        }

        /// <summary>
        /// Whether the state holds a battle and has the suspended-battle flag set
        /// </summary>
        public static bool IsSuspendedBattle(GameState state)
            => state.Saved.Battle is not null && SF2.Core.Battle.Rules.GameFlags.Check(state.Saved, SuspendedBattleFlag);

        /// <summary>The document as JSON text</summary>
        public static string Serialize(SaveDocument save)
        {
            ArgumentNullException.ThrowIfNull(save);

            Envelope envelope = new()
            {
                Version       = save.Version,
                Slot          = save.Slot,
                GameCompleted = save.GameCompleted,
                Game          = save.State,
            };

            // Goes through the source-generated context, so Envelope and everything GameState
            // holds must be registered in Sf2JsonContext.
            return JsonSerializer.Serialize(envelope, Sf2JsonContext.Default.Envelope);
        }

        /// <summary>
        /// A save document from JSON text, checked for its format, version and slot
        /// </summary>
        public static SaveDocument Deserialize(string json)
        {
            ArgumentNullException.ThrowIfNull(json);

            JsonNode document;
            try
            {
                // Parse gives null for the JSON literal null; the JsonObject test below rejects
                // that as well.
                document = JsonNode.Parse(json)!;
            }
            catch (JsonException exception)
            {
                // Callers only have to catch InvalidDataException for any unreadable save.
                throw new InvalidDataException("the save file is not JSON", exception);
            }

            // The format is checked before any other field, so other JSON is rejected without
            // reading further.
            if (document is not JsonObject object_ || (string?)object_["format"] != Format)
            {
                throw new InvalidDataException($"not an {Format} document");
            }

            int version = object_["version"] is { } versionNode
                ? (int)versionNode
                : throw new InvalidDataException("the save document has no version");

            // There is no migration: any other version is refused, older or newer.
            if (version != FormatVersion)
            {
                throw new InvalidDataException(
                    $"save format version {version} is not read by this build (version {FormatVersion})");
            }

            int slot = object_["slot"] is { } slotNode
                ? (int)slotNode
                : throw new InvalidDataException("the save document has no slot");

            // A slot out of range is refused here as well as in Capture.
            if (slot < 0 || slot >= SlotCount)
            {
                throw new InvalidDataException($"save slot {slot} is not 0-{SlotCount - 1}");
            }

            // The game state is read by GameStateJson from its own JSON text, not through the
            // envelope's type.
            JsonNode game = object_["game"]
                ?? throw new InvalidDataException("the save document holds no game state");

            // A missing gameCompleted reads as false.
            return new SaveDocument
            {
                Version       = version,
                Slot          = slot,
                GameCompleted = (bool?)object_["gameCompleted"] ?? false,
                State         = GameStateJson.Deserialize(game.ToJsonString()),
            };
        }

        /// <summary>A game state from a save document</summary>
        /// <param name="save">The document to read the game from</param>
        /// <param name="current">
        /// The game as it stands, for the state the document does not carry:
        /// the random generator, the options, the AI and scratch areas, the
        /// battle scene, the step counter, the marathon and the field
        /// </param>
        public static GameState Load(SaveDocument save, GameState current)
        {
            ArgumentNullException.ThrowIfNull(save);
            ArgumentNullException.ThrowIfNull(current);

            // Works on a copy, not on the document's own state object.
            GameState state = GameStateCopy.Clone(save.State);
            // These parts come from the game as it stands and replace whatever the document's
            // state held.
            state.Saved.Rng = current.Saved.Rng;
            state.Saved.Options = current.Saved.Options;
            state.Saved.Ai = current.Saved.Ai;
            state.Saved.Scratch = current.Saved.Scratch;
            state.Saved.Battlescene = current.Saved.Battlescene;
            state.StepCounter = current.StepCounter;
            state.Marathon = current.Marathon;
            state.Field = current.Field;
            return state;
        }

        /// <summary>
        /// The shape written to disk; the JsonPropertyName attributes fix the field names, so
        /// renaming properties does not change saves.
        /// </summary>
        public sealed class Envelope
        {
            [System.Text.Json.Serialization.JsonPropertyName("version")]
            public int Version { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("slot")]
            public int Slot { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("gameCompleted")]
            public bool GameCompleted { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("format")]
            public string Format { get; set; } = "sf2-save";

            [System.Text.Json.Serialization.JsonPropertyName("game")]
            public GameState Game { get; set; } = new();
        }
    }
}
