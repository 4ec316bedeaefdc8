namespace
SF2.Core.Battle.Loop;

/// <summary>
/// Equal Message and Timed values make two steps compare equal.
/// </summary>
public sealed record ShowMessage (BattlesceneMessage
Message, bool Timed) : BattlesceneStep
{
    /// <summary>
    /// Close the dialogue window once the message has been shown. False unless set in an object
    /// initializer; it counts in equality.
    /// </summary>
    public bool ClosesAfter { get; init; }
}
