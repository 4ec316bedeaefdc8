namespace SF2.Core.Game.Marathon;

/// <summary>What a marathon shop sells.</summary>
public enum MarathonShopKind
{
    /// <summary>A <c>SHOP_WEAPON_</c> shop.</summary>
    Weapon,

    /// <summary>A <c>SHOP_ITEM_</c> shop.</summary>
    Items,
}
