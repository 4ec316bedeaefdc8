namespace SF2.Core.Game.Marathon;

/// <summary>How an ally joins in a marathon.</summary>
public enum MarathonJoinKind
{
    /// <summary>The ally joins the force under the player's control (<c>csc08_joinForce</c>).</summary>
    Join,

    /// <summary>The ally joins the force with its AI control on (<c>csc54_joinForceAi</c>).</summary>
    JoinWithAi,

    /// <summary><c>AL_AI_CONTROL</c> with 0: the ally's AI control is switched off; nobody joins.</summary>
    AiControlOff,
}
