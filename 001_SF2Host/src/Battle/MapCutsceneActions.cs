using System.Collections.Generic;
using SF2.Core.Script;

namespace SF2.Host.Battle;

/// <summary>Cutscene actions are caller-visible animation work.</summary>
public abstract record CutsceneAction;

/// <summary>A copy of a block region from a source position to a destination position.</summary>
public sealed record BlocksCopiedAction(
    int SourceX,
    int SourceY,
    int Width,
    int Height,
    int DestinationX,
    int DestinationY) : CutsceneAction;

/// <summary>An actor-facing update.</summary>
public sealed record FacingAction(int Entity, int Facing) : CutsceneAction;

/// <summary>Actor movement as a list of entity actions.</summary>
public sealed record EntityMovedAction(
    int Entity,
    IReadOnlyList<EntityAction> Actions) : CutsceneAction;
