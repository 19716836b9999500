using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.MathTools;

namespace lanlara.src.EventPlacesManagers.Places
{
    /// <summary>
    /// A registered arena: its types, bounds, spawn points and the per-mode sections
    /// (CaptureTheFlag posts, HungerGames zone and loot, ...) that modes read and PlaceConfigService edits.
    /// </summary>
    public class EventPlace
    {
        public long Id;
        public string Name;
        public string Description;
        public List<string> Types = new List<string>();
        public bool Enabled = true;
        /// <summary>Inclusive corners; null when the place has no bounds.</summary>
        public BlockPos BoundsMin;
        public BlockPos BoundsMax;
        /// <summary>In order: spawn i belongs to team i.</summary>
        public List<BlockPos> Spawns = new List<BlockPos>();
        public string SchematicTemplateCode;
        public bool SchematicOnDemand;
        /// <summary>Per-mode sections, keyed by BehaviorKeys.</summary>
        public JObject Behaviors = new JObject();

        /// <summary>A running match holds the place; never saved.</summary>
        [JsonIgnore] public bool Occupied;

        [JsonIgnore] public bool HasBounds => BoundsMin != null && BoundsMax != null;

        public bool HasType(string type) => Types.Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));

        /// <summary>Inside the bounds on every axis; false without bounds.</summary>
        public bool Contains(BlockPos pos) => HasBounds
            && pos.X >= BoundsMin.X && pos.X <= BoundsMax.X
            && pos.Y >= BoundsMin.Y && pos.Y <= BoundsMax.Y
            && pos.Z >= BoundsMin.Z && pos.Z <= BoundsMax.Z;

        /// <summary>The section stored under key, created empty when missing; edits go to the place.</summary>
        public JObject GetOrCreateBehaviorData(string key)
        {
            if (Behaviors[key] is JObject data) return data;
            data = new JObject();
            Behaviors[key] = data;
            return data;
        }

        public bool TryGetBehaviorData(string key, out JObject data)
        {
            data = Behaviors[key] as JObject;
            return data != null;
        }
    }

    /// <summary>The outcome of a place edit, with a message the caller can show.</summary>
    public readonly struct PlaceEditResult
    {
        public bool Ok { get; }
        public string Message { get; }

        private PlaceEditResult(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }

        public static PlaceEditResult Success(string message) => new PlaceEditResult(true, message);
        public static PlaceEditResult Fail(string message) => new PlaceEditResult(false, message);
    }

    /// <summary>Block positions in section JSON, as {"X":..,"Y":..,"Z":..}.</summary>
    public static class JsonPos
    {
        public static JObject Write(BlockPos pos) => new JObject { ["X"] = pos.X, ["Y"] = pos.Y, ["Z"] = pos.Z };

        public static bool TryRead(JToken token, out BlockPos pos)
        {
            pos = null;
            if (!(token is JObject o) || o["X"] == null || o["Y"] == null || o["Z"] == null) return false;
            pos = new BlockPos(o.Value<int>("X"), o.Value<int>("Y"), o.Value<int>("Z"));
            return true;
        }

        public static bool Matches(JObject obj, BlockPos pos) => TryRead(obj, out var p) && p.Equals(pos);
    }
}
