using System.Collections.Generic;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.EventManagers.events;
using lanlara.src.QueueManagers;

namespace lanlara.src.Bots
{
    /// <summary>
    /// Tops an assembling event up with bot entries, adding one single-entry team per bot until
    /// the configured bot fill (capped at the maximum party count) is reached.
    /// </summary>
    public static class BotFiller
    {
        /// Returns how many bots were added.
        public static int Fill(CANEvent canEvent, TeamAssembly assembly)
        {
            var partyBeh = canEvent?.AssemblingEB;
            if (partyBeh == null || assembly == null) return 0;
            // The target is capped at the party limit, so a fill setting above MaxPartiesCount
            // cannot overfill; zero or negative means no bots.
            int target = System.Math.Min(partyBeh.BotFillToParties, partyBeh.MaxPartiesCount);
            if (target <= 0 || assembly.Shards.Count >= target) return 0;

            int added = 0;
            while (assembly.Shards.Count < target) {
                // The index counts from 0 on each call, and the GUID part is what keeps uids
                // distinct across calls.
                var bot = new Registration(canEvent, new List<string> { BotIdentity.NewUid(added) }) {
                    // Bot registrations are marked as used at once; they are never queued like a
                    // player's.
                    MarkedUsed = true
                };
                assembly.AddTeam(new List<Registration> { bot });
                added++;
            }
            return added;
        }
    }
}
