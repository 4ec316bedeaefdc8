namespace SF2.Host.Battle;

/// <summary>What the battle view is doing.</summary>
public enum ViewStage
{
    None,
    Observe,
    Steer,
    Menu,
    MenuAction,
    Target,
    Scene,
    Result,
}
