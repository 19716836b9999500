using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lanlara.src.EventManagers.events;
using lanlara.src.Scoring;
using Newtonsoft.Json;
using Vintagestory.API.Server;

namespace lanlara.src.EventPlacesManagers.Places
{
    /// <summary>The place registry: one JSON file per place in the mod config's places folder.</summary>
    public class DefaultEventPlacesManager
    {
        private readonly ICoreServerAPI sapi;
        private readonly string folder;

        public List<EventPlace> EventPlaces { get; } = new List<EventPlace>();

        public DefaultEventPlacesManager(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            folder = Path.Combine(JsonStore.ModConfigFolder(sapi), "places");
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try { EventPlaces.Add(JsonConvert.DeserializeObject<EventPlace>(File.ReadAllText(file))); }
                catch (Exception e) { sapi.World.Logger.Error("[lanlara] Skipping unreadable place file {0}: {1}", Path.GetFileName(file), e.Message); }
            }
            EventPlaces.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        public EventPlace Find(long id) => EventPlaces.FirstOrDefault(p => p.Id == id);

        /// <summary>Registers a new place under the next free id and saves it.</summary>
        public EventPlace Add(EventPlace place)
        {
            place.Id = EventPlaces.Count == 0 ? 1 : EventPlaces.Max(p => p.Id) + 1;
            EventPlaces.Add(place);
            SavePlace(place);
            return place;
        }

        public void SavePlace(EventPlace place) =>
            JsonStore.WriteAtomic(Path.Combine(folder, place.Id + ".json"), place, sapi.World.Logger, "places/" + place.Id + ".json");

        public bool Remove(EventPlace place)
        {
            if (!EventPlaces.Remove(place)) return false;
            File.Delete(Path.Combine(folder, place.Id + ".json"));
            return true;
        }

        /// <summary>Places carrying every type the event needs.</summary>
        public IEnumerable<EventPlace> Matching(CANEvent ev) => EventPlaces.Where(p => ev.PlaceTypes.All(p.HasType));

        /// <summary>An enabled, free place for the event with at least spawnsNeeded spawns, or null.</summary>
        public EventPlace FindFree(CANEvent ev, int spawnsNeeded) =>
            Matching(ev).FirstOrDefault(p => p.Enabled && !p.Occupied && p.Spawns.Count >= spawnsNeeded);
    }
}
