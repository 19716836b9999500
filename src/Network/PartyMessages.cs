using ProtoBuf;

namespace lanlara.src.Network;

/// <summary>
/// Loadout set sent to a player: name, item codes and description, so the client can show
/// the items and a tooltip. Used as an entry inside a <see cref="LoadoutPickRequestMsg"/>.
/// </summary>
[ProtoContract]
public class LoadoutSetInfoMsg
{
    /// <summary>
    /// Set name the client shows and sends back as SetName in the response.
    /// </summary>
    [ProtoMember(1)] public string Name;
    /// <summary> Comma-separated item codes. </summary>
    [ProtoMember(2)] public string ItemCodes;
    /// <summary> Free-text description shown in tooltips. </summary>
    [ProtoMember(3)] public string Description;

    /// <summary>
    /// Builds one entry per name; names decides the length, so extra item codes or descriptions are
    /// dropped.
    /// </summary>
    public static LoadoutSetInfoMsg[] FromArrays(string[] names, string[] itemCodes, string[] descriptions)
    {
        // A null names array gives a null result rather than an empty one, so callers must accept
        // a null Sets.
        if (names == null) return null;
        // Shorter itemCodes or descriptions arrays are allowed; missing slots become null instead
        // of throwing.
        var arr = new LoadoutSetInfoMsg[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            // Example: names of length 3 with itemCodes of length 1 gives ItemCodes only on entry
            // 0 and null on entries 1 and 2.
            arr[i] = new LoadoutSetInfoMsg
            {
                Name = names[i],
                ItemCodes = itemCodes != null && i < itemCodes.Length ? itemCodes[i] : null,
                Description = descriptions != null && i < descriptions.Length ? descriptions[i] : null,
            };
        }
        // Entries keep the order of names, so index i matches names[i].
        return arr;
    }
}

/// <summary>
/// Server to client. The player picks one set and the client replies with
/// <see cref="LoadoutPickResponseMsg"/> carrying the same EventId.
/// </summary>
[ProtoContract]
public class LoadoutPickRequestMsg
{
    /// <summary>
    /// Echoed in LoadoutPickResponseMsg so the server can match the reply to this request.
    /// </summary>
    [ProtoMember(1)] public long EventId;
    [ProtoMember(2)] public string EventCode;
    [ProtoMember(3)] public LoadoutSetInfoMsg[] Sets;
    /// <summary>
    /// Tags 4 and 5 are unused here; reusing them for new fields would change what older peers
    /// read.
    /// </summary>
    [ProtoMember(6)] public float TimeoutSeconds;
    /// <summary> Current default set name for this event code. </summary>
    [ProtoMember(7)] public string CurrentDefault;
    /// <summary> Registration id, echoed back in the response. </summary>
    [ProtoMember(8)] public string RegistrationGuid;
}

/// <summary>
/// Client to server reply to LoadoutPickRequestMsg.
/// </summary>
[ProtoContract]
public class LoadoutPickResponseMsg
{
    /// <summary>
    /// Must equal the EventId of the request being answered.
    /// </summary>
    [ProtoMember(1)] public long EventId;
    [ProtoMember(2)] public string EventCode;
    /// <summary>
    /// Expected to be the Name of one of the offered sets.
    /// </summary>
    [ProtoMember(3)] public string SetName;
    /// <summary> When true, server stores SetName as the default for EventCode. </summary>
    [ProtoMember(4)] public bool MakeDefault;
    /// <summary> Echoed from request. </summary>
    [ProtoMember(5)] public string RegistrationGuid;
}

/// <summary>Client to server: remove the default mapping for this event code.</summary>
[ProtoContract]
public class ClearLoadoutDefaultMsg
{
    /// <summary>
    /// Event code whose default set mapping is removed.
    /// </summary>
    [ProtoMember(1)] public string EventCode;
}

/// <summary>Client to server: list all default mappings.</summary>
[ProtoContract]
public class RequestLoadoutDefaultsMsg { }

/// <summary>Server to client: response to RequestLoadoutDefaultsMsg.</summary>
[ProtoContract]
public class LoadoutDefaultsListMsg
{
    /// <summary>
    /// One entry per event code that has a default set.
    /// </summary>
    [ProtoMember(1)] public LoadoutDefaultEntryMsg[] Entries;
}

/// <summary>
/// Pairs an event code with its default set name.
/// </summary>
[ProtoContract]
public class LoadoutDefaultEntryMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string SetName;
}

/// <summary>
/// Client to server party command; which of the other fields matter depends on Action.
/// </summary>
[ProtoContract]
public class PartyActionMsg
{
    [ProtoMember(1)] public PartyAction Action;
    /// <summary> Target player's name for invites. </summary>
    [ProtoMember(2)] public string TargetName;
    /// <summary> For Accept: the inviter whose invite is accepted. </summary>
    [ProtoMember(3)] public string InviterName;
}

/// <summary>
/// Server to client snapshot of the recipient's party and pending invites.
/// </summary>
[ProtoContract]
public class PartyStateMsg
{
    /// <summary> True when the recipient is in a party. </summary>
    [ProtoMember(1)] public bool InParty;
    /// <summary>
    /// Party identity, matched by PartyInviteMsg.PartyGuid.
    /// </summary>
    [ProtoMember(2)] public string PartyGuid;
    [ProtoMember(3)] public string LeaderUid;
    /// <summary>
    /// Leader is flagged both by LeaderUid and by IsLeader on the member entry.
    /// </summary>
    [ProtoMember(4)] public PartyMemberMsg[] Members;
    /// <summary> Invites this recipient is currently the target of. </summary>
    [ProtoMember(5)] public PartyInviteMsg[] PendingInvitesForMe;
    /// <summary>
    /// Party size limit that the server enforces.
    /// </summary>
    [ProtoMember(6)] public int MaxSize;
    /// <summary> The recipient's own uid. </summary>
    [ProtoMember(7)] public string SelfUid;
}

/// <summary>
/// One party member as shown to the recipient.
/// </summary>
[ProtoContract]
public class PartyMemberMsg
{
    [ProtoMember(1)] public string Uid;
    [ProtoMember(2)] public string Name;
    [ProtoMember(3)] public bool IsLeader;
    /// <summary>
    /// Members stay listed while offline, with this flag false.
    /// </summary>
    [ProtoMember(4)] public bool Online;
}

/// <summary>
/// A pending invite to a party.
/// </summary>
[ProtoContract]
public class PartyInviteMsg
{
    [ProtoMember(1)] public string PartyGuid;
    [ProtoMember(2)] public string InviterName;
    /// <summary> Seconds left on the invite, computed by the server at time of push. </summary>
    [ProtoMember(3)] public float SecondsRemaining;
}

/// <summary>
/// Server to client result of a party action.
/// </summary>
[ProtoContract]
public class PartyOperationResultMsg
{
    [ProtoMember(1)] public bool Success;
    /// <summary> Server-provided message shown to the player. </summary>
    [ProtoMember(2)] public string Message;
}
