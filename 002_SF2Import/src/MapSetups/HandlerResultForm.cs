namespace SF2.Import.MapSetups;

/// <summary>What a branch's target holds after the handler does its work</summary>
public enum HandlerResultForm
{
    /// <summary><c>moveq #n, d0</c></summary>
    MoveQuick,

    /// <summary><c>move.w #n, d0</c></summary>
    MoveWord,

    /// <summary><c>clr.w d0</c></summary>
    Clear,
}
