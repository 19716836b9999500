using System;
using ProtoBuf;

namespace lanlara.src.Network
{
    // ---------------- Tournament readiness ----------------

    /// <summary>
    /// Server -> player: a tournament match with you in it is ready.
    /// Reply within <see cref="TimeoutSeconds"/>.
    /// </summary>
    [ProtoContract] public class TournamentReadyRequestMsg
    {
        /// <summary>
        /// TournamentId and MatchId together identify the match. The response and closed messages
        /// carry the same pair so the client can match a reply or a closure to its prompt.
        /// </summary>
        [ProtoMember(1)] public long TournamentId;
        [ProtoMember(2)] public int MatchId;
        [ProtoMember(3)] public string TournamentName;
        [ProtoMember(4)] public string EventCode;
        [ProtoMember(5)] public string OpponentName;
        [ProtoMember(6)] public string RoundLabel;
        /// <summary>
        /// Sent as float seconds, so fractional timeouts are possible.
        /// </summary>
        [ProtoMember(7)] public float TimeoutSeconds;
        /// <summary>Set when the player is already marked ready.</summary>
        [ProtoMember(8)] public bool AlreadyReady;
    }

    /// <summary>Client -> server: I am ready (Accept) or tapping out (!Accept).</summary>
    [ProtoContract] public class TournamentReadyResponseMsg
    {
        [ProtoMember(1)] public long TournamentId;
        [ProtoMember(2)] public int MatchId;
        /// <summary>
        /// False means the player taps out of the match; it is not just a missing answer.
        /// </summary>
        [ProtoMember(3)] public bool Accept;
    }

    /// <summary>Server -> client: the ready window for a match has closed.</summary>
    [ProtoContract] public class TournamentReadyClosedMsg
    {
        [ProtoMember(1)] public long TournamentId;
        [ProtoMember(2)] public int MatchId;
        [ProtoMember(3)] public string Reason;
    }

    // ---------------- Tournament signup + brackets ----------------

    /// <summary>Client -> server: ask for the tournaments list.</summary>
    [ProtoContract] public class RequestTournamentListMsg
    {
        /// <summary>Include finished/cancelled tournaments for history.</summary>
        [ProtoMember(1)] public bool IncludeHistory;
    }

    /// <summary>Server -> client: compact list rows for the signup page. Arrays parallel by index.</summary>
    [ProtoContract] public class TournamentListMsg
    {
        [ProtoMember(1)] public long[] Ids;
        [ProtoMember(2)] public string[] Names;
        [ProtoMember(3)] public int[] States;
        [ProtoMember(4)] public string[] EventCodesPacked;
        [ProtoMember(5)] public int[] EntrantCounts;
        [ProtoMember(6)] public int[] MaxEntrants;
        [ProtoMember(7)] public string[] EntryFeePacked;
        [ProtoMember(8)] public string[] PotPacked;
        [ProtoMember(9)] public bool[] YouAreIn;
        [ProtoMember(10)] public long[] SignupDeadlineUnix;
        [ProtoMember(11)] public int[] TeamSizes;
        /// <summary>Timed open (unix seconds).</summary>
        [ProtoMember(12)] public long[] OpenAtUnix;

        /// <summary>
        /// Every accessor is bounds-checked through At, so Count follows only Ids. Shorter or
        /// missing sibling arrays yield defaults rather than throwing.
        /// </summary>
        public int Count => Ids?.Length ?? 0;

        /// <summary>
        /// A row without a name falls back to "#" plus its id, or "#0" when the id is missing too.
        /// </summary>
        public string NameAt(int i) => At(Names, i) ?? $"#{At(Ids, i)}";
        public int StateAt(int i) => At(States, i);
        /// <summary>
        /// Null strings become empty so callers can split or display them without null checks.
        /// </summary>
        public string EventsAt(int i) => At(EventCodesPacked, i) ?? "";
        public int EntrantsAt(int i) => At(EntrantCounts, i);
        public int MaxEntrantsAt(int i) => At(MaxEntrants, i);
        public string FeeAt(int i) => At(EntryFeePacked, i) ?? "";
        public string PotAt(int i) => At(PotPacked, i) ?? "";
        public bool JoinedAt(int i) => At(YouAreIn, i);
        public long DeadlineAt(int i) => At(SignupDeadlineUnix, i);
        /// <summary>
        /// A missing or zero team size is shown as 1, so callers never see a team size below 1.
        /// </summary>
        public int TeamSizeAt(int i) => Math.Max(1, At(TeamSizes, i));
        public long OpensAt(int i) => At(OpenAtUnix, i);

        /// <summary>
        /// Returns default(T) when the array is null or the index is out of range. protobuf-net
        /// leaves an empty repeated field null, so a row with no sent data reads as 0, false or
        /// null.
        /// </summary>
        static T At<T>(T[] array, int i) =>
            array != null && i >= 0 && i < array.Length ? array[i] : default;
    }

    /// <summary>Client -> server: ask for a full bracket view.</summary>
    [ProtoContract] public class RequestTournamentBracketMsg
    {
        [ProtoMember(1)] public long TournamentId;
    }

    /// <summary>
    /// Server -> client: full bracket state (for the tournament detail tree and standings).
    /// Match arrays are parallel by index.
    /// </summary>
    [ProtoContract] public class TournamentBracketMsg
    {
        [ProtoMember(1)] public long TournamentId;
        [ProtoMember(2)] public string Name;
        /// <summary>TournamentState as int.</summary>
        [ProtoMember(3)] public int State;
        [ProtoMember(4)] public string[] EntrantIds;
        [ProtoMember(5)] public string[] EntrantNames;
        [ProtoMember(6)] public int[] EntrantSeeds;
        /// <summary>Member names per entrant; parallel to EntrantIds.</summary>
        [ProtoMember(30)] public string[] EntrantMembers;
        [ProtoMember(7)] public int[] MatchIds;
        [ProtoMember(8)] public int[] MatchRounds;
        [ProtoMember(9)] public int[] MatchSlots;
        /// <summary>
        /// Tag 11 is not used by any field here. Reusing it for a new field would break any data
        /// that still carries it.
        /// </summary>
        [ProtoMember(10)] public string[] MatchSlotsPacked;
        [ProtoMember(12)] public string[] MatchWinner;
        /// <summary>MatchState as int per match.</summary>
        [ProtoMember(13)] public int[] MatchStates;
        [ProtoMember(14)] public string[] MatchFeedsPacked;
        [ProtoMember(15)] public int[] MatchAdvanceCount;
        [ProtoMember(16)] public bool[] MatchIsThirdPlace;
        /// <summary>Event code per match.</summary>
        [ProtoMember(17)] public string[] MatchEventCode;
        /// <summary>Ready deadline per match (unix seconds).</summary>
        [ProtoMember(18)] public long[] MatchReadyDeadline;
        [ProtoMember(19)] public string[] MatchResultKind;
        /// <summary>
        /// Tags 31 and 32 sit between 19 and 20 in the declaration. Keep each new field on a tag
        /// not yet taken in this contract.
        /// </summary>
        [ProtoMember(31)] public string[] MatchAbsentPacked;
        [ProtoMember(32)] public string[] AllowedLoadouts;
        [ProtoMember(20)] public string PotPacked;
        /// <summary>Placement percent split of the pot.</summary>
        [ProtoMember(21)] public int[] PotSplitPercents;
        /// <summary>Prizes per placement.</summary>
        [ProtoMember(22)] public string[] PlacementPrizesPacked;
        /// <summary>Final placement order of entrant ids.</summary>
        [ProtoMember(23)] public string[] FinalPlacementEntrantIds;
        [ProtoMember(24)] public string EntryFeePacked;
        [ProtoMember(25)] public int RakePercent;
        [ProtoMember(26)] public bool ThirdPlaceMatch;
        [ProtoMember(27)] public int MaxEntrants;
        [ProtoMember(28)] public int PartiesPerMatch;
        [ProtoMember(29)] public int AdvancePerMatch;
        /// <summary>Unix time at which signups open.</summary>
        [ProtoMember(33)] public long OpenAtUnix;
        [ProtoMember(34)] public int SignupWindowMinutes;
        [ProtoMember(35)] public int RepeatEveryMinutes;
        [ProtoMember(36)] public string RepeatAtPacked;
        [ProtoMember(37)] public bool ShowBeforeSignup;
        /// <summary>Every saved setting, as the Setup form saves them (TournamentAdminActionMsg.ConfigJson).</summary>
        [ProtoMember(38)] public string ConfigJson;
    }

    /// <summary>Client -> server: sign up or withdraw.</summary>
    [ProtoContract] public class TournamentSignupMsg
    {
        [ProtoMember(1)] public long TournamentId;
        [ProtoMember(2)] public bool Join;
        [ProtoMember(3)] public string TeamName;
        /// <summary>
        /// Join, RenameOnly and LoadoutOnly are separate flags sent in one message. The server
        /// decides how they combine.
        /// </summary>
        [ProtoMember(4)] public bool RenameOnly;
        /// <summary>Update starting loadout without leaving/entering.</summary>
        [ProtoMember(5)] public bool LoadoutOnly;
        [ProtoMember(6)] public string LoadoutSet;
    }

    /// <summary>Admin -> server: tournament admin action.</summary>
    [ProtoContract] public class TournamentAdminActionMsg
    {
        /// <summary>
        /// The action name is free text; StringArg, BoolArg and ConfigJson carry its arguments.
        /// </summary>
        [ProtoMember(1)] public string Action;
        [ProtoMember(2)] public long TournamentId;
        [ProtoMember(3)] public int MatchId;
        [ProtoMember(4)] public string StringArg;
        [ProtoMember(5)] public bool BoolArg;
        [ProtoMember(6)] public string ConfigJson;
    }
}
