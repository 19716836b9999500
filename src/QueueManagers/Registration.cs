using System;
using System.Collections.Generic;
using lanlara.src.EventManagers.events;

namespace lanlara.src.QueueManagers
{
    /// <summary>One party's sign-up for an event: its players, in queue until a lineup uses it.</summary>
    public class Registration
    {
        public Registration(CANEvent ev, List<string> uids)
        {
            Event = ev;
            Uids = uids;
        }

        public CANEvent Event { get; }
        public List<string> Uids { get; }
        /// <summary>Names this registration in a loadout pick.</summary>
        public string Guid { get; } = System.Guid.NewGuid().ToString("N");
        /// <summary>The loadout set chosen at joining; null takes the player's default.</summary>
        public string LoadoutSet { get; set; }
        /// <summary>Game time of the sign-up, in milliseconds.</summary>
        public long QueuedAtMs { get; set; }
        /// <summary>Game time until which the player is still picking a loadout; a lineup waits for it.</summary>
        public long PickPendingUntilMs { get; set; }
        /// <summary>Consumed by a lineup; no longer waiting.</summary>
        public bool MarkedUsed { get; set; }
        /// <summary>The entry fee taken at joining, given back if it leaves the queue.</summary>
        public List<RewardItem> FeePaid { get; set; }
    }

    /// <summary>A lineup being put together: one shard per side.</summary>
    public class TeamAssembly
    {
        private readonly List<List<Registration>> shards = new List<List<Registration>>();

        public IReadOnlyList<List<Registration>> Shards => shards;

        /// <summary>Adds the registrations as one new side.</summary>
        public void AddTeam(List<Registration> team) => shards.Add(team);

        /// <summary>Adds a registration to the side with the fewest players.</summary>
        public void JoinSmallestTeam(Registration registration)
        {
            List<Registration> smallest = shards[0];
            foreach (var shard in shards)
                if (Count(shard) < Count(smallest)) smallest = shard;
            smallest.Add(registration);
        }

        public int PlayerCount
        {
            get { int n = 0; foreach (var s in shards) n += Count(s); return n; }
        }

        /// <summary>The sides as sets of uids, in shard order.</summary>
        public List<HashSet<string>> Groups()
        {
            var groups = new List<HashSet<string>>();
            foreach (var shard in shards)
            {
                var group = new HashSet<string>();
                foreach (var r in shard) group.UnionWith(r.Uids);
                groups.Add(group);
            }
            return groups;
        }

        private static int Count(List<Registration> shard)
        {
            int n = 0;
            foreach (var r in shard) n += r.Uids.Count;
            return n;
        }
    }
}
