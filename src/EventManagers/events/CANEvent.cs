using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanlara.src.EventManagers.eventBehavior;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.Scoring;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace lanlara.src.EventManagers.events
{
    /// <summary>
    /// One event as its JSON file defines it: code, category, the place types it needs, player
    /// counts, rating and its behaviours. The behaviours here are templates; a running match
    /// makes its own instances of them.
    /// </summary>
    public class CANEvent
    {
        /// <summary>The whole file, so sections the engine does not read (rewards, inline sets)
        /// stay as they are when the file is saved again.</summary>
        public JObject Json { get; private set; }
        /// <summary>The file this event was read from; null for a copy that is not saved.</summary>
        public string FilePath { get; private set; }

        public string Code => (string)Json["code"];
        public string Category => (string)Json["category"] ?? "";
        /// <summary>Types a place must carry, every one of them, to host this event.</summary>
        public string[] PlaceTypes => Json["placeTypes"]?.ToObject<string[]>() ?? new string[0];
        public int MinPlayers => (int?)Json["minPlayers"] ?? 2;
        public int MaxPlayers => (int?)Json["maxPlayers"] ?? MinPlayers;
        public bool Rated => (bool?)Json["rated"] ?? false;
        /// <summary>Seconds of frozen movement between arriving at the place and the start.</summary>
        public float CountdownSeconds => (float?)Json["countdownSeconds"] ?? 5;
        /// <summary>The match ends after this long; 0 means no time limit.</summary>
        public float MaxDurationSeconds => (float?)Json["maxDurationSeconds"] ?? 0;
        /// <summary>Players fight in their own gear: nothing is cleared or handed out, and what
        /// they carry drops when they die.</summary>
        public bool OwnGear => (bool?)Json["ownGear"] ?? false;

        /// <summary>The event file's own kit sets ("loadouts"), handed out while none are managed for it.</summary>
        public List<LoadoutManager.LoadoutSet> InlineLoadouts => Json["loadouts"]?.ToObject<List<LoadoutManager.LoadoutSet>>() ?? new List<LoadoutManager.LoadoutSet>();
        /// <summary>What becomes of handed-out gear when its holder dies.</summary>
        public IssuedGearDrop IssuedGearDrop => Enum.TryParse((string)Json["issuedGearDrop"], true, out IssuedGearDrop drop) ? drop : IssuedGearDrop.Return;

        /// <summary>The event's reward settings; assigning writes them into the JSON (Save keeps them).</summary>
        public EventRewards Rewards
        {
            get => Json["rewards"]?.ToObject<EventRewards>() ?? new EventRewards();
            set => Json["rewards"] = JObject.FromObject(value);
        }

        public List<EventBehavior> Behaviors { get; private set; } = new List<EventBehavior>();

        public AssemblingEB AssemblingEB => GetBehavior<AssemblingEB>();

        /// <summary>Spawns a place needs: one per team, or one per player in a free-for-all.</summary>
        public int RequiredSpawns => AssemblingEB?.Teams > 0 ? AssemblingEB.Teams : Math.Max(1, MinPlayers);

        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

        /// <summary>Reads an event file; its behaviours come from their names (the class name
        /// without "EB").</summary>
        public static CANEvent FromJson(JObject json, string filePath)
        {
            var ev = new CANEvent { Json = json, FilePath = filePath };
            foreach (var b in json["behaviors"] as JArray ?? new JArray())
            {
                string name = (string)b["name"];
                var type = EventBehavior.TypeOf(name) ?? throw new InvalidDataException($"Event {ev.Code}: unknown behavior '{name}'");
                ev.Behaviors.Add(EventBehavior.Create(type, name, new JsonObject(b["attributes"] ?? new JObject()), null));
            }
            return ev;
        }

        /// <summary>A copy with its own behaviours and JSON, not tied to the file.</summary>
        public CANEvent Clone() => new CANEvent { Json = (JObject)Json.DeepClone(), Behaviors = Behaviors.Select(b => b.CreateFor(null)).ToList() };

        /// <summary>Writes the JSON back to the event's file.</summary>
        public void Save(ILogger logger)
        {
            if (FilePath != null) JsonStore.WriteAtomic(FilePath, Json, logger, "events/" + Path.GetFileName(FilePath));
        }
    }
}
