namespace SF2.Core.Game;

/// <summary>Which four-way diamond menu is asked.</summary>
public enum DiamondMenu
{
    /// <summary>The field menu (MEMBER, MAGIC, ITEM, SEARCH).</summary>
    Field,

    /// <summary>The item menu (USE, GIVE, DROP, EQUIP).</summary>
    Item,

    /// <summary>The church's menu.</summary>
    Church,

    /// <summary>The shop's menu.</summary>
    Shop,

    /// <summary>The caravan's menu.</summary>
    Caravan,

    /// <summary>The caravan's depot menu.</summary>
    Depot,
}
