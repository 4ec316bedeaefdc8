namespace SF2.Core.Data.Maps;

/// <summary>
/// After new-game setup, if the record's flag is set, its entity joins the player party.
/// Raising the toggle (map flag 21) hides its bound map sprite, switching it to its
/// board-style sprite set.
/// </summary>
/// <param name="Flag">Declaration flag (<c>EVENT_FLAG_STRUCTURE_ENTERED_CASTLE_SHORELINE</c>
/// for Max, <c>EVENT_FLAG_BLAKE_ESCAPES_CARAVAN</c> for Guntz, the mode-dependent
/// <c>EVENT_FLAG_PETER_JOINED</c> for Peter).</param>
/// <param name="Entity">Follower entity declared (player-character entity table index).</param>
/// <param name="MapSprite">Map sprite hidden while the toggle is set.</param>
/// <param name="Toggle">The hiding toggle (<c>TOGGLE_FACING_ALT_FOLLOWER_HIDER</c>).</param>
public sealed record FollowerDeclaration(int Flag, int Entity, int MapSprite, int Toggle);
