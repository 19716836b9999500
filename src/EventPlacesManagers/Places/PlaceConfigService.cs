/*
 * Edits the per-place behavior sections, which are JSON objects attached to an EventPlace: the
 * HungerGames zone and loot spots, the CaptureTheFlag posts, the MurderMystery pickup spots and
 * the KingOfTheHill hill. Each editing method first calls TryEdit, which rejects a null or
 * occupied place. It then changes the section's JObject in place and finally calls Persist, which
 * saves only when a manager is present and lists the place. The Describe methods only read a
 * section and build multi-line text. Index-based edits go through TryGetLootArray or
 * TryGetPickupArray, which check both that the array exists and that the index is in range.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace lanlara.src.EventPlacesManagers.Places
{
    /// <summary>
    /// Central edit path for the per-place behavior sections (HungerGames,
    /// CaptureTheFlag, MurderMystery, KingOfTheHill). Every mutation re-checks
    /// the place's <c>Occupied</c> flag up front and persists through
    /// <see cref="DefaultEventPlacesManager.SavePlace"/>, so a section can't be
    /// rewritten out from under an active event.
    /// All messages are <see cref="PlaceEditResult"/> strings the caller can
    /// echo back to chat.
    /// </summary>
    public class PlaceConfigService
    {
        /// <summary>
        /// May be null; in that case Persist skips saving, and edits live only on the in-memory
        /// place.
        /// </summary>
        readonly DefaultEventPlacesManager placeManager;

        public PlaceConfigService(DefaultEventPlacesManager placeManager)
        {
            this.placeManager = placeManager;
        }

        // ---- Hunger Games ---------------------------------------------------

        /// <summary>
        /// Set or update the place's HungerGames zone to centre on the
        /// supplied floor position with the supplied radius. Only the position
        /// and radius are written; anything else in the HungerGames section
        /// is preserved.
        /// </summary>
        public PlaceEditResult SetHungerGamesZone(EventPlace place, BlockPos floorPos, float radius)
        {
            if (!TryEdit(place, out var error)) return error;
            // The radius check runs after TryEdit, so a null place reports the missing-place
            // message rather than a radius error. Zero and negative radii are rejected before any
            // section is fetched or written.
            if (radius <= 0) return PlaceEditResult.Fail(Lang.Get("lanlara:hg-radius-min"));

            // Only X, Y, Z and InitialRadius are overwritten, so other keys already in the
            // HungerGames section survive.
            JObject d = place.GetOrCreateBehaviorData(BehaviorKeys.HungerGames);
            d["X"] = floorPos.X;
            d["Y"] = floorPos.Y;
            d["Z"] = floorPos.Z;
            d["InitialRadius"] = radius;
            Persist(place);
            return PlaceEditResult.Success($"HG zone set on '{place.Name}' at ({floorPos.X}, {floorPos.Y}, {floorPos.Z}) r={radius}.");
        }

        /// <summary>
        /// Append a loot spot to the place's HungerGames loot roster, replacing
        /// any spot already at the same position. Passing null or an empty
        /// string for tier leaves the field out.
        /// </summary>
        public PlaceEditResult AddHungerGamesLoot(EventPlace place, BlockPos floorPos, string tier)
        {
            if (!TryEdit(place, out var error)) return error;

            JArray arr = GetOrCreateArray(place, BehaviorKeys.HungerGames, "LootSpots");

            // De-dupe: if a spot already exists at this position, drop it
            for (int i = arr.Count - 1; i >= 0; i--)
            {
                // Walking from the end means RemoveAt only shifts entries that were already
                // checked, so every matching spot is removed, not just the first. Entries that are
                // not objects are left alone. Because the new spot is appended at the end,
                // re-adding a position moves it to the last index, which shifts the indices used
                // by RemoveHungerGamesLoot and SetHungerGamesLootTier.
                if (arr[i] is JObject existing && JsonPos.Matches(existing, floorPos)) arr.RemoveAt(i);
            }

            // A whitespace-only tier counts as no tier, and surrounding spaces are stripped: "
            // gold " is stored as "gold".
            tier = string.IsNullOrWhiteSpace(tier) ? null : tier.Trim();
            JObject spot = JsonPos.Write(floorPos);
            if (tier != null) spot["Tier"] = tier;
            arr.Add(spot);
            Persist(place);
            // Total is the count after duplicates were removed and the new spot was added, so
            // re-adding an existing position leaves it unchanged.
            return PlaceEditResult.Success($"HG loot spot added on '{place.Name}' at ({floorPos.X}, {floorPos.Y}, {floorPos.Z}) tier={tier ?? "(default)"}. Total: {arr.Count}.");
        }

        public PlaceEditResult ClearHungerGamesLoot(EventPlace place)
        {
            if (!TryEdit(place, out var error)) return error;
            // When there is no HungerGames section, nothing is created or saved, yet success is
            // still reported.
            if (place.TryGetBehaviorData(BehaviorKeys.HungerGames, out JObject d))
            {
                d["LootSpots"] = new JArray();
                Persist(place);
            }
            return PlaceEditResult.Success($"HG loot spots cleared on '{place.Name}'.");
        }

        public PlaceEditResult RemoveHungerGamesLoot(EventPlace place, int index)
        {
            if (!TryEdit(place, out var error)) return error;
            // The index is zero-based into LootSpots as stored, including entries that
            // DescribeHungerGamesLoot skips when printing.
            if (!TryGetLootArray(place, index, out JArray arr))
                return PlaceEditResult.Fail(Lang.Get("lanlara:hg-loot-invalid-index"));
            arr.RemoveAt(index);
            Persist(place);
            return PlaceEditResult.Success($"Removed HG loot spot #{index} on '{place.Name}'. Left: {arr.Count}.");
        }

        public PlaceEditResult SetHungerGamesLootTier(EventPlace place, int index, string tier)
        {
            if (!TryEdit(place, out var error)) return error;
            // An in-range entry that is not a JObject fails with the same invalid-index message.
            if (!TryGetLootArray(place, index, out JArray arr) || !(arr[index] is JObject spot))
                return PlaceEditResult.Fail(Lang.Get("lanlara:hg-loot-invalid-index"));
            // A null or blank tier removes the Tier key, so the spot falls back to the default
            // tier.
            if (string.IsNullOrWhiteSpace(tier)) spot.Remove("Tier");
            else spot["Tier"] = tier.Trim();
            Persist(place);
            return PlaceEditResult.Success($"HG loot spot #{index} on '{place.Name}' set to tier '{(string.IsNullOrWhiteSpace(tier) ? "(default)" : tier.Trim())}'.");
        }

        public string DescribeHungerGamesLoot(EventPlace place)
        {
            // Reports no spots when the section is missing, when LootSpots is not an array, or
            // when the array is empty.
            if (!place.TryGetBehaviorData(BehaviorKeys.HungerGames, out JObject d) || !(d["LootSpots"] is JArray arr) || arr.Count == 0)
                return $"No loot spots on '{place.Name}'.";
            var sb = new StringBuilder();
            // The header counts every array entry, including entries skipped below, so it can
            // exceed the number of printed lines.
            sb.AppendLine($"'{place.Name}' has {arr.Count} loot spot(s):");
            foreach (JToken t in arr.Children())
            {
                if (!(t is JObject o) || o["X"] == null) continue;
                string tier = o["Tier"]?.Value<string>() ?? "(default)";
                sb.AppendLine($"  ({o.Value<int>("X")}, {o.Value<int>("Y")}, {o.Value<int>("Z")})  tier={tier}");
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        // ---- CaptureTheFlag -------------------------------------------------

        public const int MaxCtfTeams = 8;

        /// <summary>
        /// Add or replace the team's flag post. Team indexing starts at 1 and
        /// goes up to <see cref="MaxCtfTeams"/>.
        /// </summary>
        public PlaceEditResult SetCtfPost(EventPlace place, BlockPos floorPos, int team)
        {
            if (!TryEdit(place, out var error)) return error;
            // Teams outside 1..8 are rejected, for example 0 or 9, and both bounds share one
            // message key.
            if (team < 1 || team > MaxCtfTeams) return PlaceEditResult.Fail(Lang.Get("lanlara:ctf-team-min"));

            // Grow the array so indexes 1..team exist; replacing a post is
            // just overwriting the same index.
            JArray arr = GetOrCreateArray(place, BehaviorKeys.CaptureTheFlag, "Posts");
            while (arr.Count < team) arr.Add(new JObject());
            // Example: setting team 3 on an empty array first adds three empty objects and then
            // overwrites index 2, so teams 1 and 2 stay as empty placeholders. This method never
            // shrinks the array; only ClearCtfPosts empties it.
            arr[team - 1] = JsonPos.Write(floorPos);
            Persist(place);
            return PlaceEditResult.Success($"CTF post for team {team} set on '{place.Name}' at ({floorPos.X}, {floorPos.Y}, {floorPos.Z}). Posts: {arr.Count}.");
        }

        /// <summary>
        /// Like the other Clear methods, this writes and saves only when the section already
        /// exists.
        /// </summary>
        public PlaceEditResult ClearCtfPosts(EventPlace place)
        {
            if (!TryEdit(place, out var error)) return error;
            if (place.TryGetBehaviorData(BehaviorKeys.CaptureTheFlag, out JObject d))
            {
                d["Posts"] = new JArray();
                Persist(place);
            }
            return PlaceEditResult.Success($"CTF posts cleared on '{place.Name}'.");
        }

        public string DescribeCtfPosts(EventPlace place)
        {
            if (!place.TryGetBehaviorData(BehaviorKeys.CaptureTheFlag, out JObject d) || !(d["Posts"] is JArray arr) || arr.Count == 0)
                return $"No CTF posts on '{place.Name}'.";
            var sb = new StringBuilder();
            sb.AppendLine($"'{place.Name}' has {arr.Count} CTF post(s):");
            for (int i = 0; i < arr.Count; i++)
            {
                // Placeholder objects have no X, so they print as not set while keeping their team
                // number.
                if (!(arr[i] is JObject o) || o["X"] == null) { sb.AppendLine($"  team {i + 1}: (not set)"); continue; }
                sb.AppendLine($"  team {i + 1}: ({o.Value<int>("X")}, {o.Value<int>("Y")}, {o.Value<int>("Z")})");
            }
            return sb.ToString().TrimEnd();
        }

        // ---- MurderMystery --------------------------------------------------

        /// <summary>
        /// Add another pickup spot to the place's MurderMystery roster.
        /// A spot already at the same position is rejected.
        /// </summary>
        public PlaceEditResult AddMurderMysteryPickup(EventPlace place, BlockPos floorPos)
        {
            if (!TryEdit(place, out var error)) return error;
            JArray arr = GetOrCreateArray(place, BehaviorKeys.MurderMystery, "PickupSpots");

            // An exact position match is rejected here, whereas AddHungerGamesLoot replaces the
            // existing spot instead.
            for (int i = 0; i < arr.Count; i++)
            {
                if (arr[i] is JObject o && JsonPos.Matches(o, floorPos))
                {
                    return PlaceEditResult.Fail(Lang.Get("lanlara:mm-pickup-duplicate"));
                }
            }

            arr.Add(JsonPos.Write(floorPos));
            Persist(place);
            return PlaceEditResult.Success($"MM pickup spot added on '{place.Name}' at ({floorPos.X}, {floorPos.Y}, {floorPos.Z}). Total: {arr.Count}.");
        }

        public PlaceEditResult RemoveMurderMysteryPickup(EventPlace place, int index)
        {
            if (!TryEdit(place, out var error)) return error;
            // The index is zero-based and matches the #i numbers printed by
            // DescribeMurderMysteryPickups.
            if (!TryGetPickupArray(place, index, out JArray arr))
            {
                return PlaceEditResult.Fail(Lang.Get("lanlara:mm-pickup-invalid-index"));
            }
            arr.RemoveAt(index);
            Persist(place);
            return PlaceEditResult.Success($"Removed MM pickup spot #{index} on '{place.Name}'. Left: {arr.Count}.");
        }

        public PlaceEditResult ClearMurderMysteryPickups(EventPlace place)
        {
            if (!TryEdit(place, out var error)) return error;
            if (place.TryGetBehaviorData(BehaviorKeys.MurderMystery, out JObject d))
            {
                d["PickupSpots"] = new JArray();
                Persist(place);
            }
            return PlaceEditResult.Success($"MM pickup spots cleared on '{place.Name}'.");
        }

        public string DescribeMurderMysteryPickups(EventPlace place)
        {
            if (!place.TryGetBehaviorData(BehaviorKeys.MurderMystery, out JObject d) || !(d["PickupSpots"] is JArray arr) || arr.Count == 0)
                return $"No pickup spots on '{place.Name}'.";
            var sb = new StringBuilder();
            sb.AppendLine($"'{place.Name}' has {arr.Count} pickup spot(s):");
            for (int i = 0; i < arr.Count; i++)
            {
                // Entries that JsonPos.TryRead rejects are skipped but still use up their index,
                // so the printed numbering can have gaps.
                if (!JsonPos.TryRead(arr[i], out BlockPos floorPos)) continue;
                sb.AppendLine($"  #{i}  ({floorPos.X}, {floorPos.Y}, {floorPos.Z})");
            }
            return sb.ToString().TrimEnd();
        }

        // ---- KOTH -----------------------------------------------------------

        /// <summary>
        /// Set or update the place's KingOfTheHill hill centred on floorPos
        /// with the supplied radius and height (height &lt;= 0 falls back to 5).
        /// </summary>
        public PlaceEditResult SetKothHill(EventPlace place, BlockPos floorPos, float radius, float height)
        {
            if (!TryEdit(place, out var error)) return error;
            if (radius <= 0) return PlaceEditResult.Fail(Lang.Get("lanlara:koth-radius-min"));
            // A zero or negative height does not fail; it silently becomes 5.
            if (height <= 0) height = 5;

            // The KingOfTheHill data is stored directly on the section object, with no nested
            // array.
            JObject d = place.GetOrCreateBehaviorData(BehaviorKeys.KingOfTheHill);
            d["X"] = floorPos.X;
            d["Y"] = floorPos.Y;
            d["Z"] = floorPos.Z;
            d["Radius"] = radius;
            d["Height"] = height;
            Persist(place);
            return PlaceEditResult.Success($"KOTH hill set on '{place.Name}' at ({floorPos.X}, {floorPos.Y}, {floorPos.Z}) r={radius} h={height}.");
        }

        // ---- Shared --------------------------------------------------------

        static bool TryEdit(EventPlace place, out PlaceEditResult error)
        {
            // The null check comes first, so Occupied is never read on a null place.
            if (place == null) { error = PlaceEditResult.Fail(Lang.Get("lanlara:no-place-at-position")); return false; }
            if (place.Occupied) { error = PlaceEditResult.Fail(Lang.Get("lanlara:place-in-use")); return false; }
            // The caller only reads error when this returns false, so the default value is never
            // used.
            error = default;
            return true;
        }

        void Persist(EventPlace place)
        {
            // A place not held in the manager's EventPlaces list is still edited in memory but is
            // not saved.
            if (placeManager != null && placeManager.EventPlaces.Contains(place)) placeManager.SavePlace(place);
        }

        static JArray GetOrCreateArray(EventPlace place, string behaviorKey, string field)
        {
            JObject d = place.GetOrCreateBehaviorData(behaviorKey);
            // A field that exists but is not an array, such as a number, is replaced with an empty
            // array, and its old value is lost.
            if (!(d[field] is JArray arr)) { arr = new JArray(); d[field] = arr; }
            return arr;
        }

        static bool TryGetPickupArray(EventPlace place, int index, out JArray arr)
        {
            arr = null;
            if (!place.TryGetBehaviorData(BehaviorKeys.MurderMystery, out JObject d)) return false;
            if (!(d["PickupSpots"] is JArray arrLocal)) return false;
            arr = arrLocal;
            // arr is set even when the index is out of range, but callers only use it when this
            // returns true.
            return index >= 0 && index < arrLocal.Count;
        }

        static bool TryGetLootArray(EventPlace place, int index, out JArray arr)
        {
            arr = null;
            if (!place.TryGetBehaviorData(BehaviorKeys.HungerGames, out JObject d)) return false;
            if (!(d["LootSpots"] is JArray arrLocal)) return false;
            arr = arrLocal;
            // Same contract as TryGetPickupArray, applied to the HungerGames LootSpots array.
            return index >= 0 && index < arrLocal.Count;
        }
    }
}
