namespace SF2.Core.Script;

/// <summary>A script command that is skipped when the ally it acts on is dead.</summary>
public interface ISkippedForDeadAlly
{
    /// <summary>The entity whose death skips the command.</summary>
    int DeadCheckedEntity { get; }
}
