/*
 * Script command record carrying one Entity value, tagged with the ClonePosition kind.
 */
namespace SF2.Core.Script;

public sealed record ActClonePosition
    (int Entity
    ) : ActCommand((int)ActCommandKind.ClonePosition);
