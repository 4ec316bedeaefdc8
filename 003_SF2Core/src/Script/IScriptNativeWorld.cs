namespace SF2.Core.Script;

/// <summary>A script world that carries out native routines.</summary>
public interface IScriptNativeWorld
{
    /// <summary>Runs <paramref name="routine"/>; false where this world does not know it.</summary>
    bool TryCallNative(NativeRoutine routine, ICollection<ScriptEvent> events);
}
