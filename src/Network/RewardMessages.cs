/*
 * Protobuf contracts for reading reward settings: one request and reply pair for a single event's
 * config, and one pair for the server's reward limits. The ProtoMember numbers fix the wire
 * layout, so renumbering a field breaks peers built against the old numbers.
 */
using ProtoBuf;

namespace lanlara.src.Network;

/// <summary>
/// Requests the reward config of an event.
/// </summary>
[ProtoContract]
public class RequestEventRewardConfigMsg
{
    [ProtoMember(1)] public string EventCode;
}

/// <summary>
/// Reward settings keyed by EventCode; MinMatchSeconds also appears in RewardLimitsMsg, under field
/// 4 there instead of 8.
/// </summary>
[ProtoContract]
public class EventRewardConfigMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string WinnerItems;
    [ProtoMember(3)] public RewardTierMsg[] Placement;
    [ProtoMember(4)] public int Participation;
    [ProtoMember(5)] public string ParticipationItems;
    [ProtoMember(6)] public string EntryFeeItems;
    [ProtoMember(7)] public int EntryFeeRake;
    [ProtoMember(8)] public int MinMatchSeconds;
    [ProtoMember(9)] public int RateCapExempt;
    [ProtoMember(10)] public int SeparateRewardCap;
}

/// <summary>
/// Requests the server's reward limits.
/// </summary>
[ProtoContract]
public class RequestRewardLimitsMsg
{
}

/// <summary>
/// Has no EventCode, so these values apply server-wide rather than to one event.
/// </summary>
[ProtoContract]
public class RewardLimitsMsg
{
    [ProtoMember(1)] public int RateCapBurst;
    [ProtoMember(2)] public double RateCapRefillHours;
    [ProtoMember(3)] public bool RateCapPerEvent;
    [ProtoMember(4)] public int MinMatchSeconds;
    [ProtoMember(5)] public bool RefundForfeitOnVoid;
    [ProtoMember(6)] public bool Participation;
    [ProtoMember(7)] public string WinnerItemCode;
    [ProtoMember(8)] public int WinnerQuantity;
    [ProtoMember(9)] public string ParticipationItemCode;
    [ProtoMember(10)] public int ParticipationQuantity;
}
