using System.Collections.Generic;
using System.IO;
using lanlara.src.Scoring;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.EventPlacesManagers.Places
{
    /// <summary>A block code at a position: a schematic entry (an offset), a platform block, or what a paste replaced.</summary>
    public class PlacedBlock
    {
        public int X, Y, Z;
        public string Block;

        public PlacedBlock() { }
        public PlacedBlock(BlockPos pos, string block) { X = pos.X; Y = pos.Y; Z = pos.Z; Block = block; }

        [JsonIgnore] public BlockPos Pos => new BlockPos(X, Y, Z);
    }

    /// <summary>
    /// Sets blocks in the world and remembers what they replaced, one file per place and part in
    /// the mod config's restore folder, so a removal after a restart can still put the world back.
    /// </summary>
    public class BlockRestore
    {
        /// <summary>Parts a place can have remembered blocks for, undone in this order.</summary>
        public const string Cage = "cage", Platform = "platform", Paste = "paste";

        private readonly ICoreServerAPI sapi;
        private readonly string folder;

        public BlockRestore(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            folder = Path.Combine(JsonStore.ModConfigFolder(sapi), "restore");
        }

        /// <summary>The block now at the position.</summary>
        public PlacedBlock At(BlockPos pos) => new PlacedBlock(pos, sapi.World.BlockAccessor.GetBlock(pos).Code.ToString());

        /// <summary>Sets every block and returns what each replaced; null (and nothing set) when a
        /// code names no block, which is given in unknown.</summary>
        public List<PlacedBlock> Set(IEnumerable<PlacedBlock> blocks, out string unknown)
        {
            unknown = null;
            var resolved = new List<(BlockPos Pos, Block Block)>();
            foreach (var b in blocks)
            {
                var block = sapi.World.GetBlock(new AssetLocation(b.Block));
                if (block == null) { unknown = b.Block; return null; }
                resolved.Add((b.Pos, block));
            }
            var replaced = new List<PlacedBlock>();
            foreach (var (pos, block) in resolved)
            {
                replaced.Add(At(pos));
                sapi.World.BlockAccessor.SetBlock(block.BlockId, pos);
            }
            return replaced;
        }

        /// <summary>Puts replaced blocks back, last first, so a position set twice ends as it first was.</summary>
        public void PutBack(List<PlacedBlock> replaced)
        {
            for (int i = replaced.Count - 1; i >= 0; i--)
            {
                var block = sapi.World.GetBlock(new AssetLocation(replaced[i].Block));
                if (block != null) sapi.World.BlockAccessor.SetBlock(block.BlockId, replaced[i].Pos);
            }
        }

        public void Remember(long placeId, string part, List<PlacedBlock> replaced) =>
            JsonStore.WriteAtomic(FileOf(placeId, part), replaced, sapi.World.Logger, "restore/" + Path.GetFileName(FileOf(placeId, part)));

        /// <summary>What was remembered for the part (empty when nothing), forgotten from now on.</summary>
        public List<PlacedBlock> Take(long placeId, string part)
        {
            string file = FileOf(placeId, part);
            if (!File.Exists(file)) return new List<PlacedBlock>();
            var replaced = JsonConvert.DeserializeObject<List<PlacedBlock>>(File.ReadAllText(file));
            File.Delete(file);
            return replaced;
        }

        /// <summary>Forgets every part of a place, putting the blocks back first when asked; ids are
        /// reused, so a deleted place must leave nothing behind.</summary>
        public void Release(long placeId, bool putBack)
        {
            foreach (var part in new[] { Cage, Platform, Paste })
            {
                var replaced = Take(placeId, part);
                if (putBack) PutBack(replaced);
            }
        }

        private string FileOf(long placeId, string part) => Path.Combine(folder, placeId + "-" + part + ".json");
    }
}
