using System.Collections.Immutable;

namespace SF2.Core.Data.Graphics;

/// <summary>
/// The animation a map tileset applies to its own tiles: a table of timed
/// steps copying frame tiles over them.
/// </summary>
public sealed record MapTileAnimation(
	TileSet FrameTiles,
	ImmutableArray<TileAnimationStep> Steps)
{
	/// <summary>Begins playback.</summary>
	public MapTileAnimationState Start() => new(this);
}

/// <summary>
/// The playback of one <see cref="MapTileAnimation"/>: which draw tiles it
/// currently shows and when it next changes.
/// </summary>
public sealed class MapTileAnimationState
{
	private readonly MapTileAnimation _animation;
	private int _next;
	private readonly Dictionary<int, int> _shows = [];
	/// <summary>
	/// Starting at one makes the first Tick fire step 0 at once.
	/// </summary>
	private int _counter = 1;

	internal MapTileAnimationState(MapTileAnimation animation) => _animation = animation;

	/// <summary>
	/// Advances by one VDP frame; bumps <see cref="Version"/> when a step fires.
	/// </summary>
	public void Tick()
	{
		// A step fires on the tick the countdown reaches zero, and its Frames then reload the
		// countdown.
		if (--_counter != 0)
			return;

		// Steps must hold at least one step, because both this index and the modulo below need it.
		var step = _animation.Steps[_next];
		// A destination keeps its source tile until a later step writes the same destination.
		for (var i = 0; i < step.TileCount; i++)
			_shows[step.DestinationTile + i] = step.SourceTile + i;
		_counter = step.Frames;
		_next = (_next + 1) % _animation.Steps.Length;
		Version++;
	}

	/// <summary>
	/// Increments whenever a step fires, including a frame the animation leaves
	/// a tile unchanged.
	/// </summary>
	public int Version { get; private set; }

	/// <summary>
	/// The last step that fired, or -1 before the first.
	/// </summary>
	public int LastStep => Version == 0 ? -1 : (_next + _animation.Steps.Length - 1)
		% _animation.Steps.Length;

	/// <summary>
	/// The frames left before the next step fires.
	/// </summary>
	public int Counter => _counter;

	/// <summary>
	/// The animated tile now shown at <paramref name="tileIndex"/>, or empty.
	/// </summary>
	public ReadOnlySpan<byte> Replacement(int tileIndex) =>
		_shows.TryGetValue(tileIndex, out var source)
			? _animation.FrameTiles.Tile(source)
			: default;

	/// <summary>
	/// Tells whether <paramref name="tileIndex"/> is one of the animated tiles.
	/// </summary>
	public bool IsAnimated(int tileIndex)
	{
		// Every step counts, whether it has fired or not, so a tile can be animated while
		// Replacement still returns empty.
		foreach (var step in _animation.Steps)
			if (tileIndex >= step.DestinationTile
				&& tileIndex < step.DestinationTile + step.TileCount)
				return true;

		return false;
	}
}
