namespace SF2.Core.Field.Rules;

/// <summary>What an area search's Return value says.</summary>
public static class AreaOutput
{
}
