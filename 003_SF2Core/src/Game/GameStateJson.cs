using System.Text.Json;
using SF2.Core.Serialization;

namespace SF2.Core.Game;

/// <summary>
/// Serialises a <see cref="GameState"/> to the project's own JSON save file.
/// The shape is the record's own, so no format is invented here — only a way of
/// writing it down.
/// </summary>
public static class GameStateJson
{
    public static string Serialize(GameState state) =>
        JsonSerializer.Serialize(state, Sf2JsonContext.Default.GameState);

    /// <summary>
    /// A JSON literal null deserialises to null. It is turned into InvalidDataException here, so
    /// callers never receive a null state.
    /// </summary>
    public static GameState Deserialize(string json) =>
        JsonSerializer.Deserialize(json, Sf2JsonContext.Default.GameState)
        ?? throw new InvalidDataException("the game state JSON is empty");

    /// <summary>
    /// Overwrites any file already at the path.
    /// </summary>
    public static void Write(GameState state, string path) =>
        File.WriteAllText(path, Serialize(state));

    public static GameState Read(string path) => Deserialize(File.ReadAllText(path));
}
