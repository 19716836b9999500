using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;
using lanlara.src.EventManagers.eventBehavior;
using lanlara.src.EventManagers.events;

namespace lanlara.src.Bots
{
    /// <summary>
    /// Makes sure an event carries the ArenaBots behaviour so bots can spawn in it, adding one
    /// with default attributes when it is missing.
    /// </summary>
    public static class BotMatchSupport
    {
        /// Callers can rely on the returned event; the passed instance stays as it was.
        public static CANEvent EnsureBotsCanSpawn(CANEvent ev)
        {
            if (ev == null) return null;
            if (ev.GetBehavior<ArenaBotsEB>() != null) return ev;
            // The check above returns ev unchanged when the behaviour is present, so a clone is
            // made only when one must be added.
            var copy = ev.Clone();
            copy.Behaviors.Add(new ArenaBotsEB("ArenaBots", DefaultAttributes()));
            return copy;
        }

        public static JsonObject DefaultAttributes()
        {
            // These defaults give 15 health, 2 melee damage and three weapon codes for a bot.
            return new JsonObject(JObject.Parse(@"{
                ""health"": 15,
                ""meleeDamage"": 2,
                ""weapons"": [
                    ""game:knife-generic-copper"",
                    ""game:spear-generic-flint"",
                    ""game:club-generic-wood""
                ]
            }"));
        }
    }
}
