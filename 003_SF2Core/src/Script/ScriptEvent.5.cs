namespace SF2.Core.Script;

/// <summary>
/// Typed Tier-1 events used by the interpreter to coordinate with an
/// external orchestrator (host). The host executes one event and
/// calls <c>ScriptInterpreter.Resume</c> to continue.
///
/// Events are opaque at the SF2 layer — the host decides how to
/// interpret them against the targeted game (SF2/SSF2/FE4).
/// </summary>
public abstract record ScriptEvent;
