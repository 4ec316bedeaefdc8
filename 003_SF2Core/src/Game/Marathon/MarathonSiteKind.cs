namespace SF2.Core.Game.Marathon;

/// <summary>What a marathon edit site left out of the schedule does.</summary>
public enum MarathonSiteKind
{
    /// <summary>A scenario join command.</summary>
    Join,

    /// <summary>A join made by native code rather than by a scenario command.</summary>
    NativeCall,

    /// <summary>A battle's unlock flag being set.</summary>
    Unlock,

    /// <summary>A shop being opened.</summary>
    Shop,
}
