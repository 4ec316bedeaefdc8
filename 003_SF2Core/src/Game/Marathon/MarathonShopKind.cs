namespace SF2.Core.Game.Marathon;

/// <summary>What a marathon shop sells.</summary>
public enum MarathonShopKind
{
    Weapon,
    Item,
}
