using System.Collections.Generic;
using lanlara.src.Bots;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.QueueManagers;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.Network
{
    public partial class ServerNetworkHandler
    {
        /// <summary>
        /// The Debug tab's "try an event against bots": a throwaway copy of the event with bodies
        /// for IntValue bot sides, nothing rated, paid or charged. Play puts the admin in the
        /// lineup, Watch seats them as an observer, Unattended leaves them be.
        /// </summary>
        partial void HandleBotMatch(IServerPlayer admin, AdminActionMsg msg)
        {
            var ev = manager.FindEvent(msg.EventCode);
            if (ev == null)
            {
                Tell(admin, $"There is no event '{msg.EventCode}'.");
                return;
            }
            if (msg.BotMode != BotMatchMode.Unattended && manager.InMatch(admin.PlayerUID))
            {
                Tell(admin, "You are already in a match.");
                return;
            }
            // Copied first: EnsureBotsCanSpawn hands back the event itself when it has ArenaBots.
            var copy = BotMatchSupport.EnsureBotsCanSpawn(ev.Clone());
            if (copy.AssemblingEB == null) copy.Behaviors.Add(new AssemblingEB("Assembling", new JsonObject(new JObject())));

            var lineup = new TeamAssembly();
            if (msg.BotMode == BotMatchMode.Play)
                lineup.AddTeam(new List<Registration> { new Registration(copy, new List<string> { admin.PlayerUID }) { MarkedUsed = true } });
            copy.AssemblingEB.BotFillToParties = lineup.Shards.Count + msg.IntValue;
            BotFiller.Fill(copy, lineup);

            var match = manager.StartMatch(copy, lineup, MatchStartSource.External);
            if (match == null)
            {
                Tell(admin, $"No free place can host {ev.Code} now; the bot match did not start.");
                return;
            }
            match.SuppressRating = true;
            if (msg.BotMode == BotMatchMode.Watch) match.Seat(admin, SpectatorRole.Observer, WatchPoint(match));
        }

        /// <summary>The middle of the place's bounds at its first spawn's height, else that spawn.</summary>
        private static BlockPos WatchPoint(RunningEvent match)
        {
            var place = match.Place;
            var spawn = place.Spawns[0];
            return place.HasBounds
                ? new BlockPos((place.BoundsMin.X + place.BoundsMax.X) / 2, spawn.Y, (place.BoundsMin.Z + place.BoundsMax.Z) / 2)
                : spawn;
        }
    }
}
