using ProtoBuf;

namespace lanlara.src.Network;

/// <summary>
/// Server -> client when an event opens for registration: the event, seconds left and the
/// registration count out of MaxParties.
/// </summary>
[ProtoContract]
public class EventInviteMsg
{
    /// <summary>
    /// Key used for updates and for EventInviteClosedMsg.
    /// </summary>
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string Category;
    [ProtoMember(3)] public float SecondsLeft;
    /// <summary>
    /// Registered is counted against MaxParties, so parties, not players, are counted.
    /// </summary>
    [ProtoMember(4)] public int Registered;
    [ProtoMember(5)] public int MaxParties;
    /// <summary> True while the recipient is already registered. </summary>
    [ProtoMember(6)] public bool YouAreIn;
    /// <summary> True when this updates an invite the recipient already has. </summary>
    [ProtoMember(7)] public bool IsUpdate;
}

/// <summary>
/// Server -> client when registration for EventCode closes; Reason is the human-readable cause.
/// </summary>
[ProtoContract]
public class EventInviteClosedMsg
{
    /// <summary>
    /// Closes the invite with this code on the client.
    /// </summary>
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string Reason;
}
