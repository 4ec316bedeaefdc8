namespace SF2.Core.Game.Marathon;

/// <summary>How an ally joins in a marathon.</summary>
public enum MarathonJoinKind
{
    Join,
    JoinPlayerControlled,
    JoinWithAi,
    AiControlOff,
}
