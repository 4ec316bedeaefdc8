namespace SF2.Import.MapSetups;

/// <summary>What a set bit's operand word is</summary>
public enum HandlerArgumentForm
{
    /// <summary>A sign-extended byte</summary>
    MoveQuick,

    /// <summary>A whole word</summary>
    MoveWord,
}
