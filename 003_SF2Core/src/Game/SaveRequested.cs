namespace SF2.Core.Game;

/// <summary>The player chose Save from the menu. The host writes a save file.</summary>
public sealed record SaveRequested() : GameEvent;
