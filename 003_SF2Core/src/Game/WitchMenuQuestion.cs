using System.Collections.Generic;

namespace SF2.Core.Game
{
    /// <summary>
    /// Witch menu question. Menu is the menu to render; Initial is the
    /// cursor seed; Offered is the JOIN list order.
    /// </summary>
    public sealed record WitchMenuQuestion(
        WitchMenu Menu,
        int Initial,
        IReadOnlyList<int> Offered)
        : Question<WitchMenuAnswer>;
}
