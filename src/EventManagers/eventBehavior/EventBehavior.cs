using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers.eventBehavior.Shared;
using Vintagestory.API.Datastructures;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>
    /// One rule of an event. An event holds templates (no match); each running match makes its
    /// own instance, bound to it, and calls the hooks below as the match goes.
    /// </summary>
    public abstract class EventBehavior
    {
        private static readonly Dictionary<string, Type> types = typeof(EventBehavior).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(EventBehavior)) && !t.IsAbstract)
            .ToDictionary(t => t.Name.EndsWith("EB") ? t.Name.Substring(0, t.Name.Length - 2) : t.Name, StringComparer.OrdinalIgnoreCase);

        public string Name { get; }
        public JsonObject Attributes { get; }
        protected RunningEvent runningEvent;

        protected EventBehavior(string name, JsonObject attributes, RunningEvent runningEvent = null)
        {
            Name = name;
            Attributes = attributes;
            this.runningEvent = runningEvent;
        }

        /// <summary>The behaviour class an event file names, e.g. "Parkour" for ParkourEB.</summary>
        public static Type TypeOf(string name) => name != null && types.TryGetValue(name, out var type) ? type : null;

        public static EventBehavior Create(Type type, string name, JsonObject attributes, RunningEvent runningEvent) =>
            (EventBehavior)Activator.CreateInstance(type, name, attributes, runningEvent);

        /// <summary>This template's instance for a running match.</summary>
        public EventBehavior CreateFor(RunningEvent match) => Create(GetType(), Name, Attributes, match);

        /// <summary>Players are at their spawns, before the countdown.</summary>
        public virtual void OnMatchPrepared() { }
        /// <summary>The countdown is over and the match runs.</summary>
        public virtual void OnMatchStart() { }
        public virtual void OnTick(float dt) { }
        /// <summary>A participant in play died; info names the killer when there is one.</summary>
        public virtual void OnParticipantDeath(string uid, KillInfo info) { }
        /// <summary>A participant was taken out of play: eliminated, gone or finished.</summary>
        public virtual void OnParticipantLeft(string uid) { }
        /// <summary>Called once just before the match finishes; the place to settle the winners.</summary>
        public virtual void OnBeforeFinish() { }
        /// <summary>The match is over and its players are back; clean up.</summary>
        public virtual void OnMatchEnd() { }
        /// <summary>Placement brackets, best first; null when this behaviour does not rank.</summary>
        public virtual List<HashSet<string>> GetFinalRanking() => null;
    }
}
