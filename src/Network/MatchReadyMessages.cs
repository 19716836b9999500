using ProtoBuf;

namespace lanlara.src.Network;

/// <summary>
/// Ready check before a match: players confirm or decline within the timeout. The responses carry
/// EventId back.
/// </summary>
[ProtoContract]
public class MatchReadyRequestMsg
{
    /// <summary>
    /// Responses and the close message carry this id back.
    /// </summary>
    [ProtoMember(1)] public long EventId;
    [ProtoMember(2)] public string EventCode;
    [ProtoMember(3)] public float TimeoutSeconds;
    /// <summary>
    /// Count of players asked to confirm.
    /// </summary>
    [ProtoMember(4)] public int TotalPlayers;
}

/// <summary>
/// Player's answer; Ready false means declined.
/// </summary>
[ProtoContract]
public class MatchReadyResponseMsg
{
    [ProtoMember(1)] public long EventId;
    [ProtoMember(2)] public bool Ready;
}

/// <summary>
/// Closes the ready check for EventId on the client.
/// </summary>
[ProtoContract]
public class MatchReadyClosedMsg
{
    /// <summary>
    /// Sent when the check ends, so the client can close its prompt.
    /// </summary>
    [ProtoMember(1)] public long EventId;
}
