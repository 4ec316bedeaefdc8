namespace SF2.Import.MapSetups;

/// <summary>How a set bit transfers control</summary>
public enum HandlerBranchWidth
{
    /// <summary><c>.s</c>, a signed-byte displacement</summary>
    Short,

    /// <summary><c>.w</c>, a signed-word displacement</summary>
    Word,
}
