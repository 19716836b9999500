/*
 * Declares the protobuf-net contracts that carry event, schedule, admin, template, duel, match
 * history, inventory audit, leaderboard and loadout data over the network. The types hold only
 * fields and empty constructors, with no logic. Each field is identified on the wire by its
 * ProtoMember number, not its name or declaration order, so renaming a field is harmless but
 * renumbering or reusing a number breaks exchange with peers that use the other layout. Several
 * contracts have no fields and carry meaning only through their type, while list contracts wrap
 * arrays of entry contracts declared next to them.
 */
using lanlara.src.EventManagers;
using lanlara.src.Duels;
using ProtoBuf;

namespace lanlara.src.Network;

/// <summary>
/// Has no fields, so it serializes to an empty payload and its type alone is the signal.
/// </summary>
[ProtoContract]
public class RequestPlayerAccessMsg { }

[ProtoContract]
public class PlayerAccessListMsg
{
    /// <summary>
    /// An empty array writes no entries on the wire, so a receiver may get null instead of a
    /// zero-length array and should handle both.
    /// </summary>
    [ProtoMember(1)] public PlayerAccessEntryMsg[] Players;
    /// <summary>
    /// A plain count sent next to Players; nothing here ties it to the array's length, so it can be
    /// nonzero while Players is null or empty.
    /// </summary>
    [ProtoMember(2)] public int OmittedCount;
}

[ProtoContract]
public class PlayerAccessEntryMsg
{
    [ProtoMember(1)] public string PlayerUid;
    [ProtoMember(2)] public string PlayerName;
    [ProtoMember(3)] public bool Online;
    [ProtoMember(4)] public bool MaySpectate;
    [ProtoMember(5)] public bool SpectateFromRole;
    [ProtoMember(6)] public bool QueueBlacklisted;
    [ProtoMember(7)] public string RoleCode;
}

[ProtoContract]
public class PlayerAccessActionMsg
{
    /// <summary>
    /// An enum field travels as its integer value, so renumbering or reordering PlayerAccessAction
    /// members changes what an already-encoded action means.
    /// </summary>
    [ProtoMember(1)] public PlayerAccessAction Action;
    [ProtoMember(2)] public string PlayerUid;
    [ProtoMember(3)] public string PlayerName;
}

[ProtoContract]
public class RequestAdminEventListMsg { }

[ProtoContract]
public class AdminEventListMsg
{
    [ProtoMember(1)] public AdminEventListEntryMsg[] Events;
}

[ProtoContract]
public class AdminEventListEntryMsg
{
    [ProtoMember(1)] public string Code;
    [ProtoMember(2)] public string Category;
    [ProtoMember(3)] public bool Enabled;
    /// <summary>
    /// Place types travel here as a string array, whereas TemplateListEntryMsg carries them as one
    /// string.
    /// </summary>
    [ProtoMember(4)] public string[] EventPlaceTypes;
    [ProtoMember(5)] public int MinPlayers;
    [ProtoMember(6)] public int MaxPlayers;
    [ProtoMember(7)] public bool Rated;
    /// <summary>
    /// Readiness is an enum sent by value; ReadinessDetail is a separate free-text string with no
    /// link to it beyond sitting in the same entry.
    /// </summary>
    [ProtoMember(8)] public EventReadiness Readiness;
    [ProtoMember(9)] public string ReadinessDetail;
    [ProtoMember(10)] public int RequiredSpawns;
}

[ProtoContract]
public class ToggleEventEnabledMsg
{
    [ProtoMember(1)] public string Code;
}

[ProtoContract]
public class AdminActionMsg
{
    /// <summary>
    /// IntValue and BotMode are sent with every action whatever its kind; an unset IntValue and an
    /// explicit zero both read back as 0, so a receiver cannot tell them apart.
    /// </summary>
    [ProtoMember(1)] public AdminAction Action;
    [ProtoMember(2)] public string EventCode;
    [ProtoMember(3)] public int IntValue;
    [ProtoMember(4)] public BotMatchMode BotMode;
}

[ProtoContract]
public class RequestScheduleStateMsg { }

[ProtoContract]
public class ScheduleStateMsg
{
    [ProtoMember(1)] public bool Enabled;
    [ProtoMember(2)] public int IntervalMinutes;
    [ProtoMember(3)] public float SecondsUntilNext;
    [ProtoMember(4)] public string NextEventCode;
    [ProtoMember(5)] public string[] RotationCodes;
    [ProtoMember(6)] public int MinPlayersToStart;
    [ProtoMember(7)] public int MaxConcurrentEvents;
    [ProtoMember(8)] public int OnlinePlayers;
    [ProtoMember(9)] public int RunningEvents;
    /// <summary>
    /// OpenSignupCodes and OpenSignupSeconds are separate arrays matched only by index, so codes
    /// [a, b] with seconds [30, 90] pair a with 30 and b with 90; nothing enforces equal lengths,
    /// so a reader should bound its loop by the shorter array.
    /// </summary>
    [ProtoMember(10)] public string[] OpenSignupCodes;
    [ProtoMember(11)] public float[] OpenSignupSeconds;
}

[ProtoContract]
public class EventStateUpdateMsg
{
    /// <summary>
    /// The field shares its type's name, which C# allows; the compiler resolves each use to the
    /// field or the type from context.
    /// </summary>
    [ProtoMember(1)] public EventState EventState;
    [ProtoMember(2)] public string GameModeCode;
    [ProtoMember(3)] public string ArenaName;
    [ProtoMember(4)] public float CountdownSeconds;
    [ProtoMember(5)] public float TimeRemainingSeconds;
    [ProtoMember(6)] public float MaxDurationSeconds;
    /// <summary>
    /// A long EventId field also appears in ScoreboardUpdateMsg, KillFeedMsg, EventResultMsg and
    /// EventListEntryMsg, so messages of different types can be matched on it.
    /// </summary>
    [ProtoMember(7)] public long EventId;
    [ProtoMember(8)] public string StartCryLangKey;
}

[ProtoContract]
public class ScoreboardUpdateMsg
{
    [ProtoMember(1)] public ScoreEntryMsg[] Entries;
    [ProtoMember(2)] public long EventId;
    /// <summary>
    /// Scores are placed by array position only; no team id travels with each score.
    /// </summary>
    [ProtoMember(3)] public int[] TeamScores;
    [ProtoMember(4)] public int ZoneOwnerTeam;
    [ProtoMember(5)] public int TeamScoreLimit;
}

[ProtoContract]
public class ScoreEntryMsg
{
    [ProtoMember(1)] public string PlayerName;
    [ProtoMember(2)] public int TeamId;
    [ProtoMember(3)] public int Kills;
    [ProtoMember(4)] public int Deaths;
    [ProtoMember(5)] public bool Alive;
}

[ProtoContract]
public class KillFeedMsg
{
    [ProtoMember(1)] public string KillerName;
    [ProtoMember(2)] public string VictimName;
    [ProtoMember(3)] public string Method;
    [ProtoMember(4)] public long EventId;
}

[ProtoContract]
public class EventResultMsg
{
    [ProtoMember(1)] public string[] WinnerNames;
    [ProtoMember(2)] public ScoreEntryMsg[] FinalScores;
    [ProtoMember(3)] public float DurationSeconds;
    [ProtoMember(4)] public long EventId;
}

[ProtoContract]
public class EventListMsg
{
    [ProtoMember(1)] public EventListEntryMsg[] Events;
}

[ProtoContract]
public class EventListEntryMsg
{
    [ProtoMember(1)] public string GameModeCode;
    [ProtoMember(2)] public string ArenaName;
    [ProtoMember(3)] public int CurrentPlayers;
    [ProtoMember(4)] public int MaxPlayers;
    [ProtoMember(5)] public EventState State;
    [ProtoMember(6)] public long EventId;
    [ProtoMember(7)] public bool IsQueued;
    [ProtoMember(8)] public LoadoutSetInfoMsg[] LoadoutSets;
    /// <summary>
    /// Field numbers 9 and 10 are skipped in this contract; because fields are matched by number,
    /// the gap costs nothing on the wire and MinPlayers is read only under 11.
    /// </summary>
    [ProtoMember(11)] public int MinPlayers;
    [ProtoMember(12)] public string Category;
    [ProtoMember(13)] public bool Rated;
    /// <summary>
    /// Item lists travel as single strings here, not as arrays, so the receiver has to split them
    /// itself.
    /// </summary>
    [ProtoMember(14)] public string EntryFeeItems;
    [ProtoMember(15)] public int EntryFeeRakePercent;
    [ProtoMember(16)] public string WinnerItems;
    [ProtoMember(17)] public RewardTierMsg[] PlacementRewards;
    [ProtoMember(18)] public string ParticipationItems;
    [ProtoMember(19)] public bool RewardCapActive;
    [ProtoMember(20)] public int RewardsRemaining;
    /// <summary>
    /// These two durations are doubles, while the other time fields in this file are floats or
    /// ints.
    /// </summary>
    [ProtoMember(21)] public double SecondsToNextReward;
    [ProtoMember(22)] public double QueuedSeconds;
}

[ProtoContract]
public class RewardTierMsg
{
    [ProtoMember(1)] public int Place;
    [ProtoMember(2)] public string Items;
}

[ProtoContract]
public class ClientConfigSyncMsg
{
    [ProtoMember(1)] public string MainDialogHotkey;
    [ProtoMember(2)] public bool MaySpectate;
    [ProtoMember(3)] public bool Diagnostics;
}

[ProtoContract]
public class JoinEventRequestMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string LoadoutSet; // null = default
}

[ProtoContract]
public class LeaveEventRequestMsg
{
    [ProtoMember(1)] public string EventCode;
}

[ProtoContract]
public class RequestEventListMsg { }

[ProtoContract]
public class RequestTemplateListMsg { }

[ProtoContract]
public class TemplateListMsg
{
    [ProtoMember(1)] public TemplateListEntryMsg[] Templates;
}

[ProtoContract]
public class TemplateListEntryMsg
{
    [ProtoMember(1)] public string Code;
    [ProtoMember(2)] public string Description;
    [ProtoMember(3)] public string PlaceTypes;
    /// <summary>
    /// Place types are one string here, unlike the string arrays in AdminEventListEntryMsg and
    /// CreateTemplateFromSchematicMsg.
    /// </summary>
    [ProtoMember(4)] public bool OnDemand;
}

// ===== Template Place Management Messages =====

[ProtoContract]
public class PlaceTemplateMsg
{
    [ProtoMember(1)] public string TemplateCode;
}

[ProtoContract]
public class RemovePlaceWithRestoreMsg
{
    /// <summary>
    /// The place is named by a 64-bit id, not by template code.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
}

[ProtoContract]
public class TplActionMsg
{
    [ProtoMember(1)] public TplAction Action;
    [ProtoMember(2)] public string TemplateCode;
}

[ProtoContract]
public class TplSessionStateMsg
{
    [ProtoMember(1)] public bool InSession;
    [ProtoMember(2)] public string TemplateCode;
    [ProtoMember(3)] public long PlaceId;
    /// <summary>
    /// The axes are split into three arrays matched by index, so entry i is (OffsetsX[i],
    /// OffsetsY[i], OffsetsZ[i]); for example X [0, 2], Y [1, 1], Z [0, 3] give (0, 1, 0) and (2,
    /// 1, 3), and nothing enforces equal lengths.
    /// </summary>
    [ProtoMember(4)] public int[] OffsetsX;
    [ProtoMember(5)] public int[] OffsetsY;
    [ProtoMember(6)] public int[] OffsetsZ;
    /// <summary>
    /// The origin travels as three separate ints, not as a combined position type.
    /// </summary>
    [ProtoMember(7)] public int OriginX;
    [ProtoMember(8)] public int OriginY;
    [ProtoMember(9)] public int OriginZ;
}

[ProtoContract]
public class RequestSchematicListMsg { }

[ProtoContract]
public class SchematicListMsg
{
    [ProtoMember(1)] public SchematicListEntryMsg[] Schematics;
}

[ProtoContract]
public class SchematicListEntryMsg
{
    [ProtoMember(1)] public string Name;
    /// <summary>
    /// Dimensions are three separate ints, one per axis.
    /// </summary>
    [ProtoMember(2)] public int SizeX;
    [ProtoMember(3)] public int SizeY;
    [ProtoMember(4)] public int SizeZ;
    [ProtoMember(5)] public bool HasTemplate;
}

[ProtoContract]
public class CreateTemplateFromSchematicMsg
{
    [ProtoMember(1)] public string SchematicName;
    [ProtoMember(2)] public string TemplateCode;
    /// <summary>
    /// Sent as an array; a null and an empty array look the same on the wire.
    /// </summary>
    [ProtoMember(3)] public string[] PlaceTypes;
    [ProtoMember(4)] public bool OnDemand;
}

// ===== Duel Messages =====

[ProtoContract]
public class DuelChallengeMsg
{
    [ProtoMember(1)] public string TargetName;
    [ProtoMember(2)] public DuelKind Kind;
    /// "CODE:N[,CODE:N…]" per side.
    [ProtoMember(3)] public string WagerItems;
    /// The arena / ruleset to duel on. Empty = the Dueling default.
    [ProtoMember(4)] public string EventCode;
    /// <summary>
    /// Mutators are plain strings; this contract does not check them against
    /// DuelTargetListMsg.DisabledMutators.
    /// </summary>
    [ProtoMember(5)] public string[] Mutators;
}

[ProtoContract]
public class DuelPromptMsg
{
    [ProtoMember(1)] public long ChallengeId;
    [ProtoMember(2)] public string ChallengerName;   // who's sending the invite
    [ProtoMember(3)] public DuelKind Kind;
    /// <summary>
    /// A plain int; this contract has no separate team lists, so the count is the only size
    /// information the prompt carries.
    /// </summary>
    [ProtoMember(4)] public int SideSize;
    /// how long the prompt stays up.
    [ProtoMember(5)] public float TimeoutSeconds;
    /// The stake — what you risk.
    [ProtoMember(6)] public string WagerItems;
    /// Which ruleset (an arena template) this duel runs on. Empty = the Dueling default.
    [ProtoMember(7)] public string EventCode;
    // Head-to-head record between the recipient and the challenger.
    [ProtoMember(8)] public int YourWinsVsChallenger;
    [ProtoMember(9)] public int ChallengerWinsVsYou;
    [ProtoMember(10)] public int DrawsVsChallenger;
    /// The mutator selection for this invite.
    [ProtoMember(11)] public string[] Mutators;
}

[ProtoContract]
public class DuelResponseMsg
{
    [ProtoMember(1)] public long ChallengeId;
    [ProtoMember(2)] public bool Accept;
}

[ProtoContract]
public class DuelClosedMsg
{
    [ProtoMember(1)] public long ChallengeId;
}

[ProtoContract]
public class RequestDuelTargetsMsg { }

[ProtoContract]
public class DuelTargetListMsg
{
    [ProtoMember(1)] public string[] PlayerNames;
    /// <summary>
    /// SideSizes is a separate array from PlayerNames, and nothing in this contract enforces equal
    /// lengths, so readers should check both before indexing.
    /// </summary>
    [ProtoMember(2)] public int[] SideSizes;
    [ProtoMember(3)] public int YourSideSize;
    [ProtoMember(4)] public DuelModeMsg[] Modes;
    [ProtoMember(5)] public string[] DisabledMutators;
    // Head-to-head record vs each target, parallel to PlayerNames.
    [ProtoMember(6)] public int[] WinsVs;
    /// <summary>
    /// For target index 2 the record reads WinsVs[2], LossesVs[2] and DrawsVs[2]; the three arrays
    /// must be read at the same index.
    /// </summary>
    [ProtoMember(7)] public int[] LossesVs;
    [ProtoMember(8)] public int[] DrawsVs;
}

[ProtoContract]
public class DuelModeMsg
{
    [ProtoMember(1)] public string Code;
    /// The mode's configured loadout-set names, in config order.
    [ProtoMember(2)] public string[] LoadoutSetNames;
}

// === Match history ===
[ProtoContract]
public class RequestMatchHistoryMsg { }

[ProtoContract]
public class MatchHistoryMsg
{
    [ProtoMember(1)] public MatchHistoryEntryMsg[] Entries;
}

[ProtoContract]
public class MatchHistoryEntryMsg
{
    [ProtoMember(1)] public string EventCode;
    /// <summary>
    /// A long holds Unix seconds beyond the 32-bit range.
    /// </summary>
    [ProtoMember(2)] public long TimestampUnix;
    [ProtoMember(3)] public string[] WinnerNames;
    [ProtoMember(4)] public MatchHistoryScoreMsg[] Scores;
    /// <summary>
    /// Whole seconds as an int, unlike the float DurationSeconds in EventResultMsg.
    /// </summary>
    [ProtoMember(5)] public int DurationSeconds;
}

[ProtoContract]
public class MatchHistoryScoreMsg
{
    [ProtoMember(1)] public string PlayerName;
    [ProtoMember(2)] public int Kills;
    [ProtoMember(3)] public int Deaths;
    [ProtoMember(4)] public bool Won;
}

// ===== Inventory audit (admin) =====

[ProtoContract]
public class OpenInventoryAuditMsg { }

[ProtoContract]
public class RequestInventoryAuditMsg
{
    [ProtoMember(1)] public string NameFilter;
    [ProtoMember(2)] public bool IncludeEveryone;
    /// <summary>
    /// A limit of zero and an unset limit arrive the same, as 0.
    /// </summary>
    [ProtoMember(3)] public int HistoryLimit;
    /// <summary>
    /// Travels in the same request as the name filter; this contract does not make one override the
    /// other.
    /// </summary>
    [ProtoMember(4)] public string HistoryUid;
    public RequestInventoryAuditMsg() { }
}

[ProtoContract]
public class InventoryAuditRowMsg
{
    [ProtoMember(1)] public string PlayerUid;
    [ProtoMember(2)] public string PlayerName;
    [ProtoMember(3)] public bool Online;
    [ProtoMember(4)] public bool InMatch;
    [ProtoMember(5)] public bool HasActive;
    [ProtoMember(6)] public int ActiveStacks;
    [ProtoMember(7)] public string ActiveEventCode;
    /// seconds since the active backup was written.
    [ProtoMember(8)] public long ActiveAgeSeconds;
    [ProtoMember(9)] public bool ActiveKeepLive;
    [ProtoMember(10)] public bool HasParked;
    [ProtoMember(11)] public int ParkedStacks;
    [ProtoMember(12)] public string ParkedEventCode;
    [ProtoMember(13)] public long ParkedAgeSeconds;
    /// <summary>
    /// A bool per row here, while InventoryAuditListMsg has an int field of the same name.
    /// </summary>
    [ProtoMember(14)] public bool Unreadable;
    [ProtoMember(15)] public bool UnsettledInHistory;
}

/// One audit-log line.
[ProtoContract]
public class InventoryAuditHistoryMsg
{
    [ProtoMember(1)] public long AtUnix;
    /// <summary>
    /// Kind is a raw int, not an enum, so no type constrains it and a receiver gets whatever
    /// integer was written.
    /// </summary>
    [ProtoMember(2)] public int Kind;
    [ProtoMember(3)] public string PlayerUid;
    [ProtoMember(4)] public string PlayerName;
    [ProtoMember(5)] public string EventCode;
    [ProtoMember(6)] public int StackCount;
    [ProtoMember(7)] public string Detail;
}

[ProtoContract]
public class InventoryAuditListMsg
{
    [ProtoMember(1)] public InventoryAuditRowMsg[] Rows;
    [ProtoMember(2)] public InventoryAuditHistoryMsg[] History;
    [ProtoMember(3)] public bool AuditEnabled;
    [ProtoMember(4)] public int PlayersChecked;
    /// <summary>
    /// An int count under the same name as the per-row bool Unreadable.
    /// </summary>
    [ProtoMember(5)] public int Unreadable;
}

// ===== Backup detail =====

[ProtoContract]
public class RequestInventoryBackupDetailMsg
{
    [ProtoMember(1)] public string PlayerUid;
    [ProtoMember(2)] public bool Parked; // false = active slot
    public RequestInventoryBackupDetailMsg() { }
}

[ProtoContract]
public class InventoryBackupDetailMsg
{
    // ItemCodes/Quantities/Resolved are parallel arrays.
    [ProtoMember(1)] public string PlayerUid;
    [ProtoMember(2)] public string PlayerName;
    [ProtoMember(3)] public bool Parked;
    [ProtoMember(4)] public bool Present;
    [ProtoMember(5)] public long SavedAtUnix;
    [ProtoMember(6)] public string EventCode;
    [ProtoMember(7)] public int StackCount;
    [ProtoMember(8)] public bool KeepLive;
    /// <summary>
    /// Health and MaxHealth travel as two floats; this contract does not relate them.
    /// </summary>
    [ProtoMember(9)] public float Health;
    [ProtoMember(10)] public float MaxHealth;
    /// <summary>
    /// Index i across ItemCodes, Quantities and Resolved describes one stack, so code c with
    /// quantity 16 and Resolved false sit at the same i; StackCount is sent separately and is not
    /// tied to these lengths.
    /// </summary>
    [ProtoMember(11)] public string[] ItemCodes;
    [ProtoMember(12)] public int[] Quantities;
    [ProtoMember(13)] public bool[] Resolved;
}

// ===== Backup action (restore / dismiss) =====

[ProtoContract]
public class InventoryBackupActionMsg
{
    /// <summary>
    /// Enum sent by value; the target is named only by PlayerUid, with no parked or active flag
    /// like the detail request has.
    /// </summary>
    [ProtoMember(1)] public InventoryBackupAction Action;
    [ProtoMember(2)] public string PlayerUid;
    public InventoryBackupActionMsg() { }
}

// ===== Leaderboard Messages =====

[ProtoContract]
public class RequestLeaderboardMsg
{
    /// <summary>
    /// A single optional code; a null string is not written, so the receiver sees it as unset.
    /// </summary>
    [ProtoMember(1)] public string EventCode;
    public RequestLeaderboardMsg() { }
}

[ProtoContract]
public class LeaderboardMsg
{
    [ProtoMember(1)] public LeaderboardEntryMsg[] Entries;
    /// <summary>
    /// The list of codes travels in the same reply as the filtered code, so one message can fill
    /// both a selector and the table.
    /// </summary>
    [ProtoMember(2)] public string[] AvailableEventCodes;
    [ProtoMember(3)] public string FilteredEventCode;
    public LeaderboardMsg() { }
}

[ProtoContract]
public class LeaderboardEntryMsg
{
    [ProtoMember(1)] public string PlayerName;
    [ProtoMember(2)] public int Wins;
    [ProtoMember(3)] public int Losses;
    [ProtoMember(4)] public int Kills;
    [ProtoMember(5)] public int Deaths;
    [ProtoMember(6)] public int EventsPlayed;
    /// <summary>
    /// KDRatio and WinRate are sent as precomputed floats next to the counts, so the receiver gets
    /// them as given rather than deriving them.
    /// </summary>
    [ProtoMember(7)] public float KDRatio;
    [ProtoMember(8)] public float WinRate;
    /// <summary>
    /// Rating is a whole number, sent alongside the other stats.
    /// </summary>
    [ProtoMember(9)] public int Rating;
    public LeaderboardEntryMsg() { }
}

// ===== Loadout Messages =====

[ProtoContract]
public class RequestLoadoutListMsg
{
    /// <summary>
    /// Kind uses field number 9 in every loadout contract, even where it is the only field; on the
    /// wire only the number counts, not the position.
    /// </summary>
    [ProtoMember(9)] public string Kind;
    public RequestLoadoutListMsg() { }
}

[ProtoContract]
public class LoadoutListMsg
{
    [ProtoMember(1)] public LoadoutEventMsg[] Events;
    [ProtoMember(9)] public string Kind;
    public LoadoutListMsg() { }
}

[ProtoContract]
public class LoadoutEventMsg
{
    [ProtoMember(1)] public string EventCode;
    /// <summary>
    /// Sets nest whole LoadoutSetMsg contracts, so each set is encoded as its own embedded message.
    /// </summary>
    [ProtoMember(2)] public LoadoutSetMsg[] Sets;
    public LoadoutEventMsg() { }
}

[ProtoContract]
public class LoadoutSetMsg
{
    [ProtoMember(1)] public string Name;
    /// <summary>
    /// ItemCodes and ItemQuantities match by index, so codes [a, b] with quantities [1, 4] mean one
    /// a and four b; nothing enforces equal lengths.
    /// </summary>
    [ProtoMember(2)] public string[] ItemCodes;
    [ProtoMember(3)] public int[] ItemQuantities;
    public LoadoutSetMsg() { }
}

[ProtoContract]
public class SaveLoadoutFromInvMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string SetName;
    /// <summary>
    /// Names the target only by event code, set name and Kind; unlike SaveLoadoutMsg it carries no
    /// item arrays.
    /// </summary>
    [ProtoMember(9)] public string Kind;
}

[ProtoContract]
public class SaveLoadoutMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string SetName;
    /// <summary>
    /// Same index pairing as LoadoutSetMsg: ItemCodes[i] goes with ItemQuantities[i].
    /// </summary>
    [ProtoMember(3)] public string[] ItemCodes;
    [ProtoMember(4)] public int[] ItemQuantities;
    [ProtoMember(9)] public string Kind;
}

[ProtoContract]
public class DeleteLoadoutSetMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string SetName;
    /// <summary>
    /// A set is named by event code, set name and Kind together.
    /// </summary>
    [ProtoMember(9)] public string Kind;
}

[ProtoContract]
public class ImportInlineSetsMsg
{
    /// <summary>
    /// Only the event code and Kind travel; no set names or items are sent.
    /// </summary>
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(9)] public string Kind;
}
