namespace SF2.Core.Text;

/// <summary>A control code in a dialogue string.</summary>
public enum TextControl
{
    RegularTile,
    NewLine,
    Delay2,
    Number,
    ContextName,
    LeaderName,
    ItemName,
    SpellName,
    ClassName,
    Wait2,
    Delay1,
    Delay3,
    Wait1,
    Clear,
}
