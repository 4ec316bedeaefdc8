using SF2.Core.Battle;
using SF2.Core.Game;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SF2.Core.Serialization;

// Source-generated System.Text.Json metadata for the game's serializable
// types. Naming policy is Pascal (no options here).
[JsonSourceGenerationOptions(
    WriteIndented = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(GameState))]
[JsonSerializable(typeof(BattleState))]
[JsonSerializable(typeof(SaveDocument))]
[JsonSerializable(typeof(SaveGame.Envelope))]
public partial class Sf2JsonContext : JsonSerializerContext;
