using System.Text.Json;
using SF2.Core.Serialization;

namespace SF2.Core.Battle.Loop;

/// <summary>Round-trip savepoints of the battle state (RunDefeatCheck's battle_sram save). The
/// harness takes one before choosing its move and restores it before applying the choice, so the
/// applied state is byte-identical to the serialized one.</summary>
public static class BattleStateJson
{
    /// <summary>Serializes <paramref name="state"/> to JSON.</summary>
    public static string Serialize(BattleState state) =>
        JsonSerializer.Serialize(state, Sf2JsonContext.Default.BattleState);

    /// <summary>Loads a battle state from JSON.</summary>
    public static BattleState Deserialize(string json) =>
        JsonSerializer.Deserialize(json, Sf2JsonContext.Default.BattleState)
        ?? throw new InvalidDataException("the battle state JSON is empty");

    /// <summary>Writes the battle state to <paramref name="path"/> as JSON.</summary>
    public static void Write(BattleState state, string path) =>
        File.WriteAllText(path, Serialize(state));

    /// <summary>Loads a battle state from a JSON file.</summary>
    public static BattleState Read(string path) => Deserialize(File.ReadAllText(path));
}
