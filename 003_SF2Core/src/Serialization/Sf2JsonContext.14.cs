using System.Text.Json.Serialization;
using SF2.Core.Game;
using SF2.Core.Battle;

namespace SF2.Core.Serialization;

/// <summary>
/// Source-generated JSON serialization context covering all save-relevant
/// types.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(GameState))]
[JsonSerializable(typeof(BattleState))]
[JsonSerializable(typeof(SaveDocument))]
[JsonSerializable(typeof(SaveGame.Envelope))]
public partial class Sf2JsonContext : JsonSerializerContext;
