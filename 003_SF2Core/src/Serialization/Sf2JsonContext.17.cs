using System.Text.Json.Serialization;

namespace SF2.Core.Serialization;

[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(SF2.Core.Game.GameState))]
[JsonSerializable(typeof(SF2.Core.Battle.BattleState))]
[JsonSerializable(typeof(SF2.Core.Game.SaveDocument))]
[JsonSerializable(typeof(SF2.Core.Game.SaveGame.Envelope))]
public partial class Sf2JsonContext : JsonSerializerContext;
