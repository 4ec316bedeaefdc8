namespace SF2.Core.Script;

/// <summary>A script world that places the entities of an entity list or of the map setup.</summary>
public interface IEntityListWorld
{
    /// <summary>Places the entities of <paramref name="list"/>, the main entity from its header.</summary>
    EntitiesDeclared LoadMapEntities(EntityList list);

    /// <summary>Places the entities of <paramref name="list"/> again, the player where it stands.</summary>
    EntitiesDeclared ReloadEntities(EntityList list);

    /// <summary>Places the map setup's entities, the player at the given cell and facing.</summary>
    EntitiesDeclared LoadMapSetupEntities(int x, int y, int facing);
}
