namespace SF2.Core.Text;

/// <summary>A control code in a dialogue string: one of the fourteen fixed one-byte controls.</summary>
public enum TextControl
{
    /// <summary>Glyphs go on from the current column instead of the first glyph starting a new line ({DICT}).</summary>
    RegularTile,

    /// <summary>Starts a new line, scrolling a full window ({N}).</summary>
    NewLine,

    /// <summary>A delay of fixed length at any text speed ({D2}).</summary>
    Delay2,

    /// <summary>The dialogue's number ({#}).</summary>
    Number,

    /// <summary>The next name of the context, as a combatant's name ({NAME}).</summary>
    ContextName,

    /// <summary>The force leader's name ({LEADER}).</summary>
    LeaderName,

    /// <summary>The next name of the context, as an item's name ({ITEM}).</summary>
    ItemName,

    /// <summary>The next name of the context, as a spell's name ({SPELL}).</summary>
    SpellName,

    /// <summary>The next name of the context, as a class's name ({CLASS}).</summary>
    ClassName,

    /// <summary>Waits for a button, showing the arrow ({W2}).</summary>
    Wait2,

    /// <summary>A short delay that a held button cuts short ({D1}).</summary>
    Delay1,

    /// <summary>A long delay that a held button cuts short ({D3}).</summary>
    Delay3,

    /// <summary>Waits for a button without the arrow ({W1}).</summary>
    Wait1,

    /// <summary>Blanks the window and starts again at the top ({CLEAR}).</summary>
    Clear,
}
