namespace SF2.Import.MapSetups;

/// <summary>How a script reference is addressed</summary>
public enum HandlerAddressForm
{
    /// <summary><c>.w</c></summary>
    AbsoluteWord,

    /// <summary><c>.l</c></summary>
    AbsoluteLong,
}
