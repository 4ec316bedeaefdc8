namespace SF2.Core.Game.Marathon;

/// <summary>What happens at a marathon site.</summary>
public enum MarathonSiteKind
{
    Join,
    NativeCall,
    Unlock,
    Shop,
}
