/*
 * Command record holding one Entity value, tagged with the WaitOtherDestination kind.
 */
namespace SF2.Core.Script;

public sealed record ActWaitOtherDestination
    (int Entity
    ) : ActCommand((int)ActCommandKind.WaitOtherDestination);
