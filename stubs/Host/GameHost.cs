// Stand-in for the game: an in-process host. It loads mods from their folders (modinfo.json, the
// mod's dll and assets), starts their server side and one client side per joined player, and runs
// the world, the network and the tick listeners on each Tick(dt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace Vintagestory.Host
{
    public class ModLoader : IModLoader
    {
        private readonly List<ModSystem> systems = new List<ModSystem>();
        private readonly List<Mod> mods = new List<Mod>();

        /// <summary>Creates every mod system of the loaded mods that wants this side.</summary>
        public ModLoader(IEnumerable<(Mod Mod, Assembly Assembly)> loaded, EnumAppSide side)
        {
            foreach (var (mod, assembly) in loaded)
            {
                mods.Add(mod);
                foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                {
                    var system = (ModSystem)Activator.CreateInstance(type);
                    system.Mod = mod;
                    if (system.ShouldLoad(side)) systems.Add(system);
                }
            }
            systems.Sort((a, b) => a.ExecuteOrder().CompareTo(b.ExecuteOrder()));
        }

        public IEnumerable<Mod> Mods => mods;
        public IReadOnlyList<ModSystem> Systems => systems;

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            (T)systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    }

    public class Asset : IAsset
    {
        private readonly string file;
        public Asset(AssetLocation location, string file) { Location = location; this.file = file; }
        public AssetLocation Location { get; }
        public string Name => Path.GetFileName(file);
        public string ToText() => File.ReadAllText(file);
    }

    /// <summary>The asset files of the game and of every loaded mod, by domain and path.</summary>
    public class AssetManager : IAssetManager
    {
        internal readonly List<Asset> All = new List<Asset>();

        internal void AddFolder(string domain, string domainDir)
        {
            foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                All.Add(new Asset(new AssetLocation(domain, Path.GetRelativePath(domainDir, file).Replace('\\', '/')), file));
        }

        public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true) =>
            All.Where(a => a.Location.Path.StartsWith(pathBegins, StringComparison.OrdinalIgnoreCase) && (domain == null || a.Location.Domain == domain)).Cast<IAsset>().ToList();
    }

    public class GameHost : IDisposable
    {
        private readonly List<(Mod Mod, Assembly Assembly)> mods = new List<(Mod, Assembly)>();
        private readonly Dictionary<ServerPlayer, ClientApi> clients = new Dictionary<ServerPlayer, ClientApi>();
        private readonly List<(string Channel, ServerPlayer Player, bool ToServer, int Index, string Type, byte[] Bytes)> packets = new List<(string, ServerPlayer, bool, int, string, byte[])>();
        private readonly List<ServerPlayer> known = new List<ServerPlayer>();
        private readonly bool ownsDataPath;
        private bool started;

        /// <param name="dataPath">The game's data folder; a fresh temporary one when null.</param>
        public GameHost(string dataPath = null)
        {
            ownsDataPath = dataPath == null;
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "vshost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Classes.Register(Classes.Entities, "EntityPlayer", typeof(EntityPlayer));
            Data.Blocks.Add(new Block { Id = 0, Code = new AssetLocation("game", "air") });
            Server = new ServerApi(this);
            LoadAssets("game", Path.Combine(AppContext.BaseDirectory, "gameassets", "game"));
        }

        public string DataPath { get; }
        public WorldData Data { get; } = new WorldData();
        public ServerApi Server { get; }
        public AssetManager Assets { get; } = new AssetManager();
        public readonly List<string> Log = new List<string>();
        /// <summary>Also writes every log line to the console.</summary>
        public bool EchoLog;
        public IReadOnlyList<ServerPlayer> KnownPlayers => known;
        public IEnumerable<ServerPlayer> OnlinePlayers => known.Where(p => p.ConnectionState == EnumClientState.Playing);

        internal void WriteLog(string line)
        {
            lock (Log) Log.Add(line);
            if (EchoLog) Console.WriteLine(line);
        }

        /// <summary>Loads a mod folder: modinfo.json, the dll named after the mod id, and its assets.</summary>
        public void LoadMod(string modFolder)
        {
            var info = JObject.Parse(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")));
            var mod = new Mod
            {
                Info = new ModInfo { ModID = (string)info["modid"], Name = (string)info["name"], Version = (string)info["version"], Description = (string)info["description"] },
                Logger = Server.Logger,
                SourcePath = modFolder
            };
            // Only the dll named after the mod id is loaded from the folder.
            mods.Add((mod, Assembly.LoadFrom(Path.Combine(modFolder, mod.Info.ModID + ".dll"))));
        }

        /// <summary>Starts the server side: Start, then assets, then StartServerSide, as the game orders them.</summary>
        public void Start()
        {
            Server.Mods = new ModLoader(mods, EnumAppSide.Server);
            foreach (var system in Server.Mods.Systems) system.Start(Server);
            foreach (var (mod, _) in mods)
                foreach (var domainDir in Directory.Exists(Path.Combine(mod.SourcePath, "assets")) ? Directory.GetDirectories(Path.Combine(mod.SourcePath, "assets")) : new string[0])
                    LoadAssets(Path.GetFileName(domainDir), domainDir);
            foreach (var system in Server.Mods.Systems) system.AssetsLoaded(Server);
            foreach (var system in Server.Mods.Systems) system.StartServerSide(Server);
            started = true;
        }

        private static IEnumerable<JObject> ReadAssetFiles(string dir)
        {
            if (!Directory.Exists(dir)) yield break;
            foreach (var file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var token = JToken.Parse(File.ReadAllText(file));
                foreach (var obj in token is JArray array ? array.OfType<JObject>() : new[] { (JObject)token }) yield return obj;
            }
        }

        private void LoadAssets(string domain, string dir)
        {
            if (Directory.Exists(dir)) Assets.AddFolder(domain, dir);
            var lang = Path.Combine(dir, "lang", "en.json");
            if (File.Exists(lang)) Lang.Load(domain, JObject.Parse(File.ReadAllText(lang)).Properties().ToDictionary(p => p.Name, p => (string)p.Value));

            foreach (var json in ReadAssetFiles(Path.Combine(dir, "itemtypes")))
            {
                var item = (string)json["class"] == "ItemWearable" ? new ItemWearable() : new Item();
                item.Id = Data.Items.Count + 1;
                item.Code = new AssetLocation(domain, (string)json["code"]);
                item.AttackPower = (float?)json["attackpower"] ?? 0.5f;
                item.MaxStackSize = (int?)json["maxstacksize"] ?? 64;
                item.Attributes = new JsonObject(json["attributes"]);
                Data.Items.Add(item);
            }

            foreach (var json in ReadAssetFiles(Path.Combine(dir, "blocktypes")))
            {
                var block = new Block
                {
                    Id = Data.Blocks.Count, Code = new AssetLocation(domain, (string)json["code"]),
                    EntityClass = (string)json["entityClass"],
                    MaxStackSize = (int?)json["maxstacksize"] ?? 64, Attributes = new JsonObject(json["attributes"])
                };
                var behaviors = new List<BlockBehavior>();
                foreach (var b in json["behaviors"] as JArray ?? new JArray())
                {
                    var type = Classes.BlockBehaviorClass((string)b["name"]) ?? throw new InvalidOperationException($"Block {block.Code}: no block behavior class {b["name"]}");
                    var behavior = (BlockBehavior)Activator.CreateInstance(type, block);
                    behavior.Initialize(new JsonObject(b["properties"]));
                    behaviors.Add(behavior);
                }
                block.BlockBehaviors = behaviors.ToArray();
                Data.Blocks.Add(block);
            }

            foreach (var json in ReadAssetFiles(Path.Combine(dir, "entities")))
            {
                var behaviors = (json["server"]?["behaviors"] ?? json["behaviors"]) as JArray ?? new JArray();
                var code = new AssetLocation(domain, (string)json["code"]);
                Data.EntityTypes[code] = new EntityProperties
                {
                    Code = code, Class = (string)json["class"], Attributes = new JsonObject(json["attributes"]),
                    Behaviors = behaviors.Select(b => new JsonObject(b)).ToArray()
                };
            }
        }

        /// <summary>A player connects (again): the server sees them join, their client starts the mods.</summary>
        public ClientApi Join(string playerName, bool admin = false)
        {
            if (!started) throw new InvalidOperationException("Start the host before players join");
            var player = known.FirstOrDefault(p => p.PlayerName == playerName);
            if (player == null) known.Add(player = new ServerPlayer(this, "uid-" + playerName.ToLowerInvariant(), playerName, admin));
            if (player.ConnectionState == EnumClientState.Playing) return clients[player];

            var entity = (EntityPlayer)((WorldAccessor)Server.World).CreateEntity(Data.EntityTypes[new AssetLocation("game", "player")]);
            entity.PlayerUID = player.PlayerUID;
            entity.Player = player;
            entity.ServerPos.SetFrom(player.GetSpawnPosition(false));
            player.Entity = entity;
            Server.World.SpawnEntity(entity);
            player.ConnectionState = EnumClientState.Playing;
            Server.Events.RaisePlayerNowPlaying(player);

            var client = new ClientApi(this, player);
            clients[player] = client;
            client.Mods = new ModLoader(mods, EnumAppSide.Client);
            foreach (var system in client.Mods.Systems) system.Start(client);
            foreach (var system in client.Mods.Systems) system.AssetsLoaded(client);
            foreach (var system in client.Mods.Systems) system.StartClientSide(client);
            return client;
        }

        /// <summary>A player disconnects; their record stays for the next join.</summary>
        public void Leave(string playerName)
        {
            var player = Player(playerName);
            if (player == null || player.ConnectionState != EnumClientState.Playing) return;
            foreach (var system in clients[player].Mods.Systems) system.Dispose();
            clients.Remove(player);
            Server.Events.RaisePlayerDisconnect(player);
            player.ConnectionState = EnumClientState.Offline;
            Data.Entities.Remove(player.Entity.EntityId);
            packets.RemoveAll(p => p.Player == player);
        }

        public ServerPlayer Player(string playerName) => known.FirstOrDefault(p => p.PlayerName == playerName);
        public ClientApi Client(string playerName) => clients.TryGetValue(Player(playerName), out var c) ? c : null;

        internal void Post(string channel, ServerPlayer player, bool toServer, int index, string type, byte[] bytes) =>
            packets.Add((channel, player, toServer, index, type, bytes));

        private void DeliverPackets(bool toServer)
        {
            var batch = packets.Where(p => p.ToServer == toServer).ToList();
            packets.RemoveAll(p => p.ToServer == toServer);
            foreach (var p in batch)
            {
                if (toServer) Server.Net.Channels[p.Channel].Receive(p.Player, p.Index, p.Type, p.Bytes);
                else if (clients.TryGetValue(p.Player, out var client) && client.Net.Channels.TryGetValue(p.Channel, out var channel)) channel.Receive(p.Player, p.Index, p.Type, p.Bytes);
            }
        }

        /// <summary>One game tick: client packets reach the server, the server and the entities
        /// tick, server packets reach the clients, then each client ticks and renders a frame.</summary>
        public void Tick(float dt = 0.05f)
        {
            Data.ElapsedMilliseconds += (long)Math.Round(dt * 1000);
            DeliverPackets(toServer: true);
            Server.Tick(dt);
            foreach (var entity in Data.Entities.Values.ToArray())
                if (entity.State != EnumEntityState.Despawned) entity.OnGameTick(dt);
            DeliverPackets(toServer: false);
            foreach (var client in clients.Values.ToArray())
            {
                client.Tick(dt);
                client.RenderFrame(dt);
            }
        }

        public void RunFor(float seconds, float dt = 0.05f)
        {
            for (float t = 0; t < seconds; t += dt) Tick(dt);
        }

        /// <summary>A dead player respawns where GetSpawnPosition says.</summary>
        public void Respawn(ServerPlayer player)
        {
            if (player.Entity.Alive) return;
            var pos = player.GetSpawnPosition(false);
            player.Entity.Revive();
            player.Entity.TeleportToDouble(pos.X, pos.Y, pos.Z);
        }

        /// <summary>A chat line from a player: a "/command" runs if they hold its privilege; the
        /// reply goes to their chat.</summary>
        public void Chat(ServerPlayer player, string line)
        {
            var words = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Server.Commands.Commands.TryGetValue(words[0], out var command)) { player.SendMessage(GlobalConstants.GeneralChatGroup, "Unknown command", EnumChatType.CommandError); return; }
            if (command.Privilege != null && !player.HasPrivilege(command.Privilege)) { player.SendMessage(GlobalConstants.GeneralChatGroup, "No privilege to use this command", EnumChatType.CommandError); return; }
            var result = command.Handler(new TextCommandCallingArgs { Caller = new Caller { Player = player }, RawArgs = new CmdArgs(words.Skip(1)) });
            if (!string.IsNullOrEmpty(result?.StatusMessage)) player.SendMessage(GlobalConstants.GeneralChatGroup, result.StatusMessage, result.Status == EnumCommandStatus.Success ? EnumChatType.CommandSuccess : EnumChatType.CommandError);
        }

        /// <summary>The player breaks the block at pos.</summary>
        public void BreakBlock(ServerPlayer player, BlockPos pos) =>
            Server.World.BlockAccessor.GetBlock(pos).OnBlockBroken(Server.World, pos, player);

        /// <summary>The player right-clicks the block at pos.</summary>
        public bool InteractBlock(ServerPlayer player, BlockPos pos) =>
            Server.World.BlockAccessor.GetBlock(pos).OnBlockInteractStart(Server.World, player, new BlockSelection { Position = pos });

        /// <summary>Block entities go through a save and load, as on a chunk reload.</summary>
        public void ReloadBlockEntities() => ((BlockAccessor)Server.World.BlockAccessor).ReloadBlockEntities();

        /// <summary>Every entity other than a player is loaded anew, as on a chunk reload.</summary>
        public void ReloadEntities()
        {
            foreach (var entity in Data.Entities.Values.Where(e => !(e is EntityPlayer)).ToArray()) Server.Events.RaiseEntityLoaded(entity);
        }

        public void Dispose()
        {
            foreach (var client in clients.Values.ToArray()) foreach (var system in client.Mods.Systems) system.Dispose();
            clients.Clear();
            if (Server.Mods != null) foreach (var system in Server.Mods.Systems) system.Dispose();
            if (ownsDataPath) try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
