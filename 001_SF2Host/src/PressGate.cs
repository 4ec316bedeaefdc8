namespace SF2.Host;

/// <summary>
/// Swallows a held press key until it is let go once.
///
/// Beginning while anything is held closes the gate; it opens again on the first poll that finds
/// nothing held.
/// </summary>
public sealed class PressGate
{
    public bool Open { get; private set; }

    public void Begin(bool anythingHeld) => Open = !anythingHeld;

    public void Poll(bool anythingHeld)
    {
        // Poll only opens; closing happens solely in Begin.
        if (!anythingHeld) Open = true;
    }
}
