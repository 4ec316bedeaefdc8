using System.Text.Json.Serialization;

namespace SF2.Core.Serialization;

[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(Game.GameState))]
[JsonSerializable(typeof(Battle.BattleState))]
[JsonSerializable(typeof(Game.SaveDocument))]
[JsonSerializable(typeof(Game.SaveGame.Envelope))]
public partial class Sf2JsonContext : JsonSerializerContext;
