/*
 * Defines script command records for roof and step events, camera speed and map reload, each
 * passing its own opcode to ScriptCommand.
 */
namespace SF2.Core.Script;

public sealed record RoofEvent(int X, int Y) : ScriptCommand(Opcode.RoofEvent);

public sealed record SetCameraSpeed(int Speed) : ScriptCommand(Opcode.SetCameraSpeed);

public sealed record ReloadMap(int CameraX, int CameraY) : ScriptCommand(Opcode.ReloadMap);

public sealed record StepEvent(int X, int Y) : ScriptCommand(Opcode.StepEvent);
