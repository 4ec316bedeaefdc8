namespace SF2.Core.Script;

/// <summary>A script world that runs an actscript written inline in a map script.</summary>
public interface IInlineActscriptWorld
{
    /// <summary>Starts the inline <paramref name="actscript"/> on <paramref name="entity"/>.</summary>
    void StartEntityInlineActscript(int entity, ScriptSet scripts, int segment, int line, IReadOnlyList<byte> actscript, bool wait);
}
