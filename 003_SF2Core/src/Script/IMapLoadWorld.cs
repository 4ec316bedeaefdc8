using SF2.Core.Field;

namespace SF2.Core.Script;

/// <summary>A script world that loads maps for the map-load commands.</summary>
public interface IMapLoadWorld
{
    /// <summary>Loads <paramref name="map"/> with the camera at the given cell.</summary>
    void LoadMap(int map, int cameraX, int cameraY);

    /// <summary>Reloads the current map with the camera at the given cell.</summary>
    void ReloadMap(int cameraX, int cameraY);

    /// <summary>The area that the last load picked, if any.</summary>
    FieldArea? Area { get; }
}
