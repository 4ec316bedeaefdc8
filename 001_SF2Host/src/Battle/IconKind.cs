namespace SF2.Host.Battle;

/// <summary>The kind of icon in a member screen's field.</summary>
public enum IconKind
{
    Item,
    Spell,
    Jewel,
}
