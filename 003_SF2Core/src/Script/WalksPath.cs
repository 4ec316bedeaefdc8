namespace SF2.Core.Script;

/// <summary>An entity behavior that walks a wandering path, with the tag it was given.</summary>
public sealed record WalksPath(int Tag, WalkPathRef Path) : EntityBehavior;
