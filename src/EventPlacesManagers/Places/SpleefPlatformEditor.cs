using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.EventPlacesManagers.Places
{
    /// <summary>
    /// Spleef setup: an admin paints the platform (set in the world at once, kept on save, put back
    /// on cancel) and builds the cage where eliminated players wait; both go in the place's Spleef
    /// section. Callers check that the place exists and is free, and save it.
    /// </summary>
    public class SpleefPlatformEditor
    {
        public const string DefaultPlatformBlock = "lanlara:spleefmelt";
        public const string DefaultCageBlock = "game:glass-plain";

        private readonly ICoreServerAPI sapi;
        private readonly BlockRestore blocks;
        /// <summary>Open edits by place id: each staged position with the block it replaced.</summary>
        private readonly Dictionary<long, Dictionary<BlockPos, PlacedBlock>> staged = new Dictionary<long, Dictionary<BlockPos, PlacedBlock>>();

        public SpleefPlatformEditor(ICoreServerAPI sapi, BlockRestore blocks)
        {
            this.sapi = sapi;
            this.blocks = blocks;
        }

        public bool IsEditing(long placeId) => staged.ContainsKey(placeId);

        public int StagedCount(long placeId) => staged.TryGetValue(placeId, out var session) ? session.Count : 0;

        public PlaceEditResult Start(EventPlace place)
        {
            // Blocks are only ever staged inside the bounds, so without them nothing could be painted.
            if (!place.HasBounds) return PlaceEditResult.Fail($"'{place.Name}' has no bounds; the platform goes inside them.");
            if (!staged.ContainsKey(place.Id)) staged[place.Id] = new Dictionary<BlockPos, PlacedBlock>();
            return PlaceEditResult.Success($"Editing the platform of '{place.Name}'.");
        }

        /// <summary>A square or circle of the radius around the sender, on the floor level under them.</summary>
        public PlaceEditResult FillShape(EventPlace place, BlockPos feet, bool circle, int radius, string code)
        {
            var cells = new List<BlockPos>();
            for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                    if (!circle || dx * dx + dz * dz <= radius * radius) cells.Add(feet.AddCopy(dx, -1, dz));
            return Stage(place, cells, code);
        }

        /// <summary>The air at the floor level under the sender reachable from there, until terrain or the radius.</summary>
        public PlaceEditResult FloodFill(EventPlace place, BlockPos feet, int maxRadius, string code)
        {
            var start = feet.AddCopy(0, -1, 0);
            var cells = new List<BlockPos>();
            var seen = new HashSet<BlockPos> { start };
            var todo = new Queue<BlockPos>();
            todo.Enqueue(start);
            while (todo.Count > 0)
            {
                var pos = todo.Dequeue();
                int dx = pos.X - start.X, dz = pos.Z - start.Z;
                if (dx * dx + dz * dz > maxRadius * maxRadius || !place.Contains(pos) || sapi.World.BlockAccessor.GetBlock(pos).BlockId != 0) continue;
                cells.Add(pos);
                foreach (var next in new[] { pos.AddCopy(1, 0, 0), pos.AddCopy(-1, 0, 0), pos.AddCopy(0, 0, 1), pos.AddCopy(0, 0, -1) })
                    if (seen.Add(next)) todo.Enqueue(next);
            }
            return Stage(place, cells, code);
        }

        private PlaceEditResult Stage(EventPlace place, List<BlockPos> cells, string code)
        {
            if (!staged.TryGetValue(place.Id, out var session)) return PlaceEditResult.Fail($"Start editing the platform of '{place.Name}' first.");
            code = string.IsNullOrWhiteSpace(code) ? DefaultPlatformBlock : code.Trim();
            cells = cells.Where(place.Contains).ToList();
            var replaced = blocks.Set(cells.Select(pos => new PlacedBlock(pos, code)), out string unknown);
            if (replaced == null) return PlaceEditResult.Fail($"There is no block '{unknown}'.");
            // Only the first fill of a position remembers what it replaced, so a cancel puts back the original.
            foreach (var before in replaced) session.TryAdd(before.Pos, before);
            return PlaceEditResult.Success($"{cells.Count} block(s) of {code} staged, {session.Count} in all.");
        }

        /// <summary>Ends the edit: save adds the staged blocks to the section's Platform, cancel puts back what was there.</summary>
        public PlaceEditResult Stop(EventPlace place, bool save)
        {
            if (!staged.Remove(place.Id, out var session)) return PlaceEditResult.Fail($"The platform of '{place.Name}' is not being edited.");
            if (!save)
            {
                blocks.PutBack(session.Values.ToList());
                return PlaceEditResult.Success($"Platform edit of '{place.Name}' cancelled; {session.Count} block(s) put back.");
            }
            // What the first edit of each position replaced is kept for a removal with restore.
            var replaced = blocks.Take(place.Id, BlockRestore.Platform);
            replaced.AddRange(session.Values.Where(b => !replaced.Any(r => r.Pos.Equals(b.Pos))));
            blocks.Remember(place.Id, BlockRestore.Platform, replaced);
            // Earlier sessions' blocks stay in the world, so they stay in the platform too.
            var spleef = place.GetOrCreateBehaviorData(BehaviorKeys.Spleef);
            var platform = (spleef["Platform"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(o => !(JsonPos.TryRead(o, out var pos) && session.ContainsKey(pos))).ToList();
            platform.AddRange(session.Keys.Select(pos => JObject.FromObject(blocks.At(pos))));
            spleef["Platform"] = new JArray(platform);
            return PlaceEditResult.Success($"Platform of '{place.Name}' saved: {platform.Count} block(s).");
        }

        /// <summary>A hollow width x depth x height box of the block, its floor centred on the block under the sender.</summary>
        public PlaceEditResult SetCage(EventPlace place, BlockPos feet, int width, int depth, int height, string code)
        {
            code = string.IsNullOrWhiteSpace(code) ? DefaultCageBlock : code.Trim();
            if (sapi.World.GetBlock(new AssetLocation(code)) == null) return PlaceEditResult.Fail($"There is no block '{code}'.");
            var floor = feet.AddCopy(0, -1, 0);
            int x0 = floor.X - width / 2, z0 = floor.Z - depth / 2, x1 = x0 + width - 1, y1 = floor.Y + height - 1, z1 = z0 + depth - 1;
            var shell = new List<PlacedBlock>();
            for (int x = x0; x <= x1; x++)
                for (int y = floor.Y; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                        if (x == x0 || x == x1 || y == floor.Y || y == y1 || z == z0 || z == z1) shell.Add(new PlacedBlock(new BlockPos(x, y, z), code));

            // A place has one cage: the old one goes first.
            blocks.PutBack(blocks.Take(place.Id, BlockRestore.Cage));
            blocks.Remember(place.Id, BlockRestore.Cage, blocks.Set(shell, out _));
            place.GetOrCreateBehaviorData(BehaviorKeys.Spleef)["Cage"] = new JObject
            {
                ["X"] = floor.X, ["Y"] = floor.Y, ["Z"] = floor.Z, ["Width"] = width, ["Depth"] = depth, ["Height"] = height, ["Block"] = code
            };
            return PlaceEditResult.Success($"Cage {width}x{depth}x{height} of {code} built on '{place.Name}' at ({floor.X}, {floor.Y}, {floor.Z}).");
        }

        public PlaceEditResult ClearCage(EventPlace place)
        {
            blocks.PutBack(blocks.Take(place.Id, BlockRestore.Cage));
            if (place.TryGetBehaviorData(BehaviorKeys.Spleef, out var spleef)) spleef.Remove("Cage");
            return PlaceEditResult.Success($"Cage of '{place.Name}' removed.");
        }
    }
}
