namespace SF2.Core.Field.Rules;

/// <summary>What an area search's <see cref="AreaSearch.Return"/> value says.</summary>
public static class AreaOutput
{
    /// <summary>
    /// The search found nothing to show: an empty search outside the field menu returns 0
    /// (<see cref="Probes.CheckArea"/>), and the action button then opens the field menu instead.
    /// Every other result returns -1, which keeps the current dialogue.
    /// </summary>
    public const int NothingDone = 0;
}
