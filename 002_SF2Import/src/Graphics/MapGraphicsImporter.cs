using System.Collections.Immutable;
using SF2.Core.Data.Graphics;

namespace SF2.Import.Graphics;

using TileSet = SF2.Core.Data.Graphics.TileSet;

/// <summary>
/// Everything the map data says about how a map's layer tiles are built,
/// as one <see cref="MapGraphics"/> per <see cref="MapHeader.Map"/>.
/// </summary>
public static partial class MapGraphicsImporter;
