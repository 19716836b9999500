using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.events;
using Newtonsoft.Json;

namespace lanlara.src.Tournaments
{
    /// <summary>
    /// A tournament's settings as the Setup form saves them (TournamentAdminActionMsg.ConfigJson,
    /// camelCase keys). Lists start empty: Json.NET adds to a list it finds filled.
    /// </summary>
    public class TournamentSettings
    {
        public string name = "Tournament";
        public List<string> eventCodes = new List<string>();
        public List<long> places = new List<long>();
        public List<string> classes = new List<string>();
        public int teamSize = 1;
        public int maxEntrants = 16;
        public int readySeconds = 60;
        public int concurrent = 1;
        public bool manualStart;
        public int deadlineMinutes;
        public int openInMinutes;
        public int signupWindowMinutes;
        public int repeatMinutes;
        public string repeatAt = "";
        public bool showBeforeSignup = true;
        public int autoStart;
        public int autoStartDelaySeconds;
        /// <summary>0 takes the sides from the first event.</summary>
        public int sides;
        public int advance = 1;
        public bool thirdPlace = true;
        public bool ownGear;
        public bool lockClass;
        public bool pauseScheduler = true;
        /// <summary>0 random, 1 by rating.</summary>
        public int seedMode;
        /// <summary>0 event default, 1 rated, 2 unrated.</summary>
        public int ratedMode;
        public string fee = "";
        public int rakePercent;
        public List<int> split = new List<int>();
        public List<string> prizes = new List<string>();
    }

    /// <summary>One side of the bracket: a player, a team of players or bots.</summary>
    public class Entrant
    {
        public string Id;
        public string Name;
        public List<string> Uids = new List<string>();
        public int Seed;
    }

    /// <summary>One match of the bracket. Its slots fill from the matches feeding it.</summary>
    public class BracketMatch
    {
        public int Id;
        public int Round;
        public int Slot;
        /// <summary>How many of its entrants go through.</summary>
        public int Advance;
        public bool ThirdPlace;
        public string EventCode;
        /// <summary>Entrant id per slot; null while its feeder is open, "" for nobody.</summary>
        public List<string> Entrants = new List<string>();
        /// <summary>Per slot, the match it is fed from (0 = none) and the finishing position taken.</summary>
        public List<int> FeedMatch = new List<int>();
        public List<int> FeedRank = new List<int>();
        public BracketMatchState State;
        /// <summary>Entrant ids in finishing order, once decided.</summary>
        public List<string> Ranking = new List<string>();
        public List<string> Absent = new List<string>();
        public List<string> Forfeit = new List<string>();
        public string ResultKind = "";
        /// <summary>Unix ms when the ready window closes.</summary>
        public long ReadyDeadline;

        // The live part of a call; a restart calls the match again.
        [JsonIgnore] public long RunningId;
        [JsonIgnore] public HashSet<string> Ready = new HashSet<string>();
        [JsonIgnore] public List<string> Playing = new List<string>();
        [JsonIgnore] public List<string> Players = new List<string>();

        /// <summary>Who goes on, best first: the ranking without absent or forfeiting sides.</summary>
        public List<string> Through() => Ranking.Where(e => !Absent.Contains(e) && !Forfeit.Contains(e)).ToList();

        public bool Decided => State == BracketMatchState.Done || State == BracketMatchState.Bye || State == BracketMatchState.Void;
    }

    /// <summary>One tournament: settings, schedule (Unix ms, 0 = none), entrants, fees and bracket.</summary>
    public class Tournament
    {
        public long Id;
        public TournamentSettings Settings = new TournamentSettings();
        public TournamentState State;
        public long OpenAt;
        public long OpenedAt;
        public long CloseAt;
        public long DeadlineAt;
        public long AutoStartAt;
        public int NextEntrant = 1;
        public List<Entrant> Entrants = new List<Entrant>();
        /// <summary>Entry fee each player paid (packed), so a refund gives back what was taken.</summary>
        public Dictionary<string, string> FeesPaid = new Dictionary<string, string>();
        /// <summary>The loadout set (class) each player picked.</summary>
        public Dictionary<string, string> Loadouts = new Dictionary<string, string>();
        public List<BracketMatch> Matches = new List<BracketMatch>();
        /// <summary>Entrant ids, first place first, once finished.</summary>
        public List<string> Placing = new List<string>();

        public Entrant EntrantOf(string uid) => Entrants.FirstOrDefault(e => e.Uids.Contains(uid));
        public Entrant Entrant(string id) => Entrants.FirstOrDefault(e => e.Id == id);
        public BracketMatch Match(int id) => Matches.FirstOrDefault(m => m.Id == id);
        public bool IsFinal(BracketMatch m) => !m.ThirdPlace && m.Round == Matches.Max(x => x.Round);

        /// <summary>The fees taken, summed per item.</summary>
        public List<RewardItem> Pot() => FeesPaid.Values.SelectMany(ItemSetUtil.Parse).GroupBy(i => i.Code)
            .Select(g => new RewardItem { Code = g.Key, Quantity = g.Sum(i => i.Quantity) }).ToList();

        /// <summary>
        /// Draws the whole bracket from the seeded entrants: each round has as few matches of up to
        /// `sides` as hold its entrants, dealt out snake-wise so the best seeds meet last and short
        /// matches (byes) go to them; a match sends `advance` on (always fewer than it holds) until
        /// one match is left, the final. The events rotate by round.
        /// </summary>
        public void Build(List<Entrant> seeded, int sides, int advance, bool thirdPlace, List<string> events)
        {
            Matches.Clear();
            int id = 1;
            var sources = seeded.Select(e => (Entrant: e.Id, Feed: 0, Rank: 0)).ToList();
            for (int round = 1; ; round++)
            {
                int count = (sources.Count + sides - 1) / sides;
                string code = events[(round - 1) % events.Count];
                var matches = Enumerable.Range(0, count).Select(k => new BracketMatch { Id = id++, Round = round, Slot = k, EventCode = code }).ToList();
                for (int j = 0; j < sources.Count; j++)
                {
                    int pos = j % count;
                    var m = matches[j / count % 2 == 0 ? pos : count - 1 - pos];
                    m.Entrants.Add(sources[j].Entrant);
                    m.FeedMatch.Add(sources[j].Feed);
                    m.FeedRank.Add(sources[j].Rank);
                }
                foreach (var m in matches) m.Advance = count == 1 ? 1 : Math.Max(1, Math.Min(advance, m.Entrants.Count - 1));
                Matches.AddRange(matches);
                if (count == 1)
                {
                    var final = matches[0];
                    // The runners-up of the two semi-finals meet for third place.
                    if (thirdPlace && sides == 2 && round > 1)
                        Matches.Add(new BracketMatch
                        {
                            Id = id, Round = round, Slot = 1, ThirdPlace = true, EventCode = code, Advance = 1,
                            Entrants = { null, null }, FeedMatch = final.FeedMatch.ToList(), FeedRank = { 1, 1 }
                        });
                    return;
                }
                // Winners before runners-up, so the snake spreads each match's qualifiers apart.
                sources = Enumerable.Range(0, matches.Max(m => m.Advance))
                    .SelectMany(r => matches.Where(m => r < m.Advance).Select(m => ((string)null, m.Id, r))).ToList();
            }
        }

        /// <summary>
        /// Fills slots from decided matches and passes through any match left with no more
        /// entrants than go on (a bye), until nothing changes.
        /// </summary>
        public void Settle()
        {
            for (bool changed = true; changed;)
            {
                changed = false;
                foreach (var m in Matches)
                {
                    for (int i = 0; i < m.Entrants.Count; i++)
                    {
                        var feeder = m.Entrants[i] == null ? Match(m.FeedMatch[i]) : null;
                        if (feeder == null || !feeder.Decided) continue;
                        var through = feeder.Through();
                        m.Entrants[i] = m.FeedRank[i] < through.Count ? through[m.FeedRank[i]] : "";
                        changed = true;
                    }
                    if (m.State != BracketMatchState.Pending || m.Entrants.Contains(null)) continue;
                    var real = m.Entrants.Where(e => e != "").ToList();
                    if (real.Count > Math.Max(1, IsFinal(m) ? 1 : m.Advance)) continue;
                    m.Ranking = real;
                    m.State = BracketMatchState.Bye;
                    m.ResultKind = "bye";
                    changed = true;
                }
            }
        }

        /// <summary>The final's order, then the third-place match's, then the rest by how far they
        /// got, their place in their last match and their seed.</summary>
        public List<string> ComputePlacing()
        {
            var placing = new List<string>();
            foreach (var m in Matches.Where(IsFinal).Concat(Matches.Where(m => m.ThirdPlace)))
                placing.AddRange(m.Through().Where(e => e != "" && !placing.Contains(e)));
            BracketMatch Last(Entrant e) => Matches.Where(m => !m.ThirdPlace && m.Entrants.Contains(e.Id)).OrderBy(m => m.Round).Last();
            int Position(Entrant e) { int i = Last(e).Ranking.IndexOf(e.Id); return i < 0 ? int.MaxValue : i; }
            placing.AddRange(Entrants.Where(e => !placing.Contains(e.Id)).OrderByDescending(e => Last(e).Round)
                .ThenBy(Position).ThenBy(e => e.Seed).Select(e => e.Id));
            return placing;
        }
    }

    /// <summary>tournaments.json: every tournament, history included.</summary>
    public class TournamentFile
    {
        public long NextId = 1;
        public List<Tournament> Tournaments = new List<Tournament>();
    }
}
