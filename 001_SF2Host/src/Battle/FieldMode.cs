namespace SF2.Host.Battle;

/// <summary>What the battlefield's own menu shows.</summary>
public enum FieldMode
{
    None,
    Cursor,
    List,
    Menu,
    Minimap,
    Screen,
    Settings,
    SuspendPrompt,
    SuspendText,
}
