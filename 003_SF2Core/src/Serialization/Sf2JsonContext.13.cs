using System.Text.Json;
using System.Text.Json.Serialization;
using SF2.Core.Battle;
using SF2.Core.Field;
using SF2.Core.Game;

namespace SF2.Core.Serialization;

[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(GameState))]
[JsonSerializable(typeof(BattleState))]
[JsonSerializable(typeof(SaveDocument))]
[JsonSerializable(typeof(SaveGame.Envelope))]
public partial class Sf2JsonContext : JsonSerializerContext;
