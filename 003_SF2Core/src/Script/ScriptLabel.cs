/*
 * Wraps integer ids in distinct struct types, so different kinds of label or reference cannot be
 * swapped.
 */
#nullable enable

namespace SF2.Core.Script;

public readonly record struct ScriptLabel(int Id);
public readonly record struct EntityListLabel(int Id);

public readonly record struct ActscriptRef(int Id);

public readonly record struct WalkPathRef(int Id);

public readonly record struct UnknownNativeRef(int Id);
