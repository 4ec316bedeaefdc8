namespace SF2.Core.Script;

/// <summary>A script world that knows which entity slot an entity stands in.</summary>
public interface IEntitySlotWorld
{
    /// <summary>The slot of <paramref name="entity"/>, or null where it has none.</summary>
    int? EntitySlotOf(int entity);
}
