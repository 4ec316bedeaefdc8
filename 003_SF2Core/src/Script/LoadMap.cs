/*
 * Script command holding a map and camera coordinates, passing 72 to ScriptCommand.
 */
namespace SF2.Core.Script;

public sealed record LoadMap(int Map, int CameraX, int CameraY) : ScriptCommand(72);
