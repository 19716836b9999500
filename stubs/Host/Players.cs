// Stand-in for the game: the host's players, their inventories and their saved mod data.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Host;

namespace Vintagestory.Server
{
    public class PlayerInventory : InventoryBasePlayer
    {
        public PlayerInventory(string className, string playerUid, int quantitySlots) : base(className, playerUid, quantitySlots) { }
    }

    public class PlayerInventoryManager : IPlayerInventoryManager
    {
        public Dictionary<string, IInventory> Inventories { get; } = new Dictionary<string, IInventory>();
        public int ActiveSlotIndex;

        public PlayerInventoryManager(string playerUid)
        {
            foreach (var (className, slots) in new[] { ("hotbar", 10), ("backpack", 4), ("character", 15), ("creative", 8) })
            {
                var inv = new PlayerInventory(className, playerUid, slots);
                Inventories[inv.InventoryID] = inv;
            }
        }

        public IInventory GetOwnInventory(string inventoryClassName) => Inventories.Values.FirstOrDefault(i => i.ClassName == inventoryClassName);
        public ItemSlot ActiveHotbarSlot => GetOwnInventory("hotbar")[ActiveSlotIndex];

        /// <summary>Tops up stacks of the same collectible first, then fills empty slots, hotbar
        /// before backpack.</summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            if (itemstack == null || itemstack.StackSize <= 0) return false;
            int before = itemstack.StackSize;
            var slots = new[] { "hotbar", "backpack" }.SelectMany(name => GetOwnInventory(name)).ToList();
            int max = Math.Max(1, itemstack.Collectible?.MaxStackSize ?? 64);
            foreach (var slot in slots.Where(s => s.Itemstack != null && s.Itemstack.Class == itemstack.Class && s.Itemstack.Id == itemstack.Id))
            {
                int moved = Math.Min(itemstack.StackSize, max - slot.Itemstack.StackSize);
                if (moved <= 0) continue;
                slot.Itemstack.StackSize += moved;
                itemstack.StackSize -= moved;
                slot.MarkDirty();
                if (itemstack.StackSize == 0) return true;
            }
            foreach (var slot in slots.Where(s => s.Itemstack == null))
            {
                int moved = Math.Min(itemstack.StackSize, max);
                var part = itemstack.Clone();
                part.StackSize = moved;
                slot.Itemstack = part;
                itemstack.StackSize -= moved;
                slot.MarkDirty();
                if (itemstack.StackSize == 0) return true;
            }
            return itemstack.StackSize < before;
        }
    }

    /// <summary>A player, seen by the server and, as the same object, by its own client.</summary>
    public class ServerPlayer : IServerPlayer, IClientPlayer, IServerPlayerData
    {
        private readonly Dictionary<string, byte[]> moddata = new Dictionary<string, byte[]>();
        private readonly GameHost host;

        public ServerPlayer(GameHost host, string uid, string name, bool admin)
        {
            this.host = host;
            PlayerUID = uid;
            PlayerName = name;
            // Admins here hold only controlserver and chat, and everyone else only chat, while the
            // game's roles grant many more privileges.
            Privileges = admin ? new[] { Privilege.controlserver, Privilege.chat } : new[] { Privilege.chat };
            RoleCode = admin ? "admin" : "suplayer";
            InventoryManager = new PlayerInventoryManager(uid);
        }

        public string PlayerUID { get; }
        public string PlayerName { get; }
        public string LastKnownPlayername => PlayerName;
        /// <summary>The server role: admins join as "admin", everyone else as "suplayer".</summary>
        public string RoleCode { get; set; }
        public EntityPlayer Entity { get; internal set; }
        public IPlayerInventoryManager InventoryManager { get; }
        public string[] Privileges { get; set; }
        public EnumClientState ConnectionState { get; internal set; }
        public PlayerSpawnPos SpawnPosition;
        /// <summary>Every chat line the player received.</summary>
        public readonly List<string> Messages = new List<string>();

        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);
        public byte[] GetModdata(string key) => moddata.TryGetValue(key, out var data) ? data : null;
        public void SetModdata(string key, byte[] data) => moddata[key] = data;
        public void RemoveModdata(string key) => moddata.Remove(key);
        /// <summary>
        /// Unlike the game, which sends the line to the player's client, this stub only appends the
        /// text to Messages and ignores the group, chat type and data.
        /// </summary>
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => Messages.Add(message);

        /// <summary>Where the player comes back after death: their own spawn point, else the world's.</summary>
        public virtual EntityPos GetSpawnPosition(bool consumeSpawnUse)
        {
            // The consumeSpawnUse argument is ignored here, so a spawn point is never used up; in
            // the game a call with it set counts down the spawn point's remaining uses.
            var spawn = SpawnPosition;
            return spawn == null ? host.Data.DefaultSpawn.Copy() : new EntityPos(spawn.x + 0.5, spawn.y ?? host.Data.DefaultSpawn.Y, spawn.z + 0.5);
        }
    }

    public class PlayerDataManager : IPlayerDataManager
    {
        private readonly GameHost host;
        public PlayerDataManager(GameHost host) { this.host = host; }

        public Dictionary<string, IServerPlayerData> PlayerDataByUid => host.KnownPlayers.ToDictionary(p => p.PlayerUID, p => (IServerPlayerData)p);
        public IServerPlayerData GetPlayerDataByUid(string playerUid) => host.KnownPlayers.FirstOrDefault(p => p.PlayerUID == playerUid);
        public IServerPlayerData GetPlayerDataByLastKnownName(string playerName) =>
            host.KnownPlayers.FirstOrDefault(p => string.Equals(p.PlayerName, playerName, StringComparison.OrdinalIgnoreCase));
    }
}
