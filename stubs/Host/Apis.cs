// Stand-in for the game: the host's server and client APIs, events, logger, chat commands and
// mod config files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ImGuiNET;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace Vintagestory.Host
{
    public class HostLogger : ILogger
    {
        private readonly string side;
        private readonly GameHost host;
        public HostLogger(GameHost host, string side) { this.host = host; this.side = side; }

        private void Log(string level, string format, object[] args)
        {
            string text = format;
            if (args != null && args.Length > 0)
                try { text = string.Format(format, args); } catch (FormatException) { }
            host.WriteLog($"[{side} {level}] {text}");
        }

        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
        public void Debug(string format, params object[] args) => Log("Debug", format, args);
        public void VerboseDebug(string format, params object[] args) => Log("VerboseDebug", format, args);
    }

    /// <summary>Tick listeners and one-shot callbacks driven by the host's clock.</summary>
    public class TickListeners
    {
        private class Listener { public long Id; public Action<float> Callback; public int Interval; public float Accumulated; public bool OneShot; }
        private readonly List<Listener> listeners = new List<Listener>();
        private long nextId = 1;

        public long Add(Action<float> callback, int intervalMs, bool oneShot, int initialOffsetMs = 0)
        {
            listeners.Add(new Listener { Id = nextId, Callback = callback, Interval = intervalMs, OneShot = oneShot, Accumulated = -initialOffsetMs });
            return nextId++;
        }

        public void Remove(long id) => listeners.RemoveAll(l => l.Id == id);

        public void Tick(float dt)
        {
            foreach (var l in listeners.ToArray())
            {
                if (!listeners.Contains(l)) continue;
                l.Accumulated += dt * 1000;
                if (l.Accumulated < l.Interval) continue;
                float elapsed = Math.Max(l.Accumulated, dt * 1000) / 1000f;
                l.Accumulated = 0;
                if (l.OneShot) listeners.Remove(l);
                l.Callback(elapsed);
            }
        }
    }

    public class ServerEvents : IServerEventAPI
    {
        internal readonly TickListeners Listeners = new TickListeners();
        public event EntityDelegate OnEntityLoaded;
        public event EntityDelegate OnEntitySpawn;
        public event EntityDeathDelegate OnEntityDeath;
        public event EntityDespawnDelegate OnEntityDespawn;
        public event PlayerDelegate PlayerNowPlaying;
        public event PlayerDelegate PlayerDisconnect;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => Listeners.Add(onGameTick, millisecondInterval, false, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => Listeners.Remove(listenerId);
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => Listeners.Add(onDelayedCallback, millisecondDelay, true);

        internal void RaiseEntityLoaded(Entity e) => OnEntityLoaded?.Invoke(e);
        internal void RaiseEntitySpawn(Entity e) => OnEntitySpawn?.Invoke(e);
        internal void RaiseEntityDeath(Entity e, DamageSource s) => OnEntityDeath?.Invoke(e, s);
        internal void RaiseEntityDespawn(Entity e, EntityDespawnData d) => OnEntityDespawn?.Invoke(e, d);
        internal void RaisePlayerNowPlaying(IServerPlayer p) => PlayerNowPlaying?.Invoke(p);
        internal void RaisePlayerDisconnect(IServerPlayer p) => PlayerDisconnect?.Invoke(p);
    }

    public class ChatCommands : IChatCommandApi
    {
        internal class Command : IChatCommand
        {
            public string Name, Description, Privilege;
            public OnCommandDelegate Handler;
            public IChatCommand WithDescription(string description) { Description = description; return this; }
            public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
            public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        }

        internal readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        public IChatCommand Create(string commandName) => Commands[commandName] = new Command { Name = commandName };
    }

    /// <summary>What both sides share: registration, config files, logging.</summary>
    public abstract class ApiBase : ICoreAPI
    {
        protected readonly GameHost host;
        protected ApiBase(GameHost host, string side)
        {
            this.host = host;
            Logger = new HostLogger(host, side);
        }

        public abstract EnumAppSide Side { get; }
        public ILogger Logger { get; }
        public abstract IWorldAccessor WorldBase { get; }
        IWorldAccessor ICoreAPI.World => WorldBase;
        public ModLoader Mods { get; internal set; }
        public IModLoader ModLoader => Mods;
        public IClassRegistryAPI ClassRegistry => (IClassRegistryAPI)WorldBase;
        public ChatCommands Commands { get; } = new ChatCommands();
        public IChatCommandApi ChatCommands => Commands;
        public IAssetManager Assets => host.Assets;

        public string GetOrCreateDataPath(string foldername)
        {
            var path = Path.Combine(host.DataPath, foldername);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Reads ModConfig/filename, or default when the file is not there.</summary>
        public T LoadModConfig<T>(string filename)
        {
            var path = Path.Combine(GetOrCreateDataPath("ModConfig"), filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename) =>
            File.WriteAllText(Path.Combine(GetOrCreateDataPath("ModConfig"), filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));

        public void RegisterBlockEntityClass(string className, Type blockentity) => Classes.Register(Classes.BlockEntities, className, blockentity);
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => Classes.Register(Classes.BlockBehaviors, className, blockBehaviorType);
        public void RegisterEntity(string className, Type entity) => Classes.Register(Classes.Entities, className, entity);
    }

    public class ServerApi : ApiBase, ICoreServerAPI, IWorldManagerAPI
    {
        private class Chunk : IWorldChunk { }
        private readonly List<Action> pendingChunkLoads = new List<Action>();

        public ServerApi(GameHost host) : base(host, "Server")
        {
            World = new WorldAccessor(host, this);
            Network = new ServerNetwork(host);
            PlayerData = new PlayerDataManager(host);
        }

        public override EnumAppSide Side => EnumAppSide.Server;
        public override IWorldAccessor WorldBase => World;
        public IServerWorldAccessor World { get; }
        public ServerEvents Events { get; } = new ServerEvents();
        public IServerEventAPI Event => Events;
        public IWorldManagerAPI WorldManager => this;
        public ServerNetwork Net => (ServerNetwork)Network;
        public IServerNetworkAPI Network { get; }
        public IPlayerDataManager PlayerData { get; }

        /// <summary>Every chunk is loaded here; a priority load reports on the next tick.</summary>
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => new Chunk();
        /// <summary>
        /// Unlike the game, this queues OnLoaded to run at the start of the next Tick without
        /// loading anything. It ignores the other options and does nothing when no OnLoaded is
        /// given.
        /// </summary>
        public void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null)
        {
            if (options?.OnLoaded != null) pendingChunkLoads.Add(options.OnLoaded);
        }

        internal void Tick(float dt)
        {
            var loads = pendingChunkLoads.ToArray();
            pendingChunkLoads.Clear();
            foreach (var onLoaded in loads) onLoaded();
            Events.Listeners.Tick(dt);
        }
    }

    public class ClientApi : ApiBase, ICoreClientAPI, IClientEventAPI, IInputAPI, IGuiAPI, IRenderAPI
    {
        private readonly Dictionary<string, ActionConsumable<KeyCombination>> hotkeyHandlers = new Dictionary<string, ActionConsumable<KeyCombination>>();
        private readonly TickListeners listeners = new TickListeners();
        private readonly List<(IRenderer Renderer, EnumRenderStage Stage)> renderers = new List<(IRenderer, EnumRenderStage)>();

        public ClientApi(GameHost host, ServerPlayer player) : base(host, "Client " + player.PlayerName)
        {
            Player = player;
            World = new WorldAccessor(host, this, player);
            Network = new ClientNetwork(host, player);
        }

        public ServerPlayer Player { get; }
        public override EnumAppSide Side => EnumAppSide.Client;
        public override IWorldAccessor WorldBase => World;
        public IClientWorldAccessor World { get; }
        public IClientEventAPI Event => this;
        public ClientNetwork Net => (ClientNetwork)Network;
        public IClientNetworkAPI Network { get; }
        public IGuiAPI Gui => this;
        public IInputAPI Input => this;
        public IRenderAPI Render => this;
        /// <summary>
        /// Unlike the game's wall clock, this counts only the milliseconds the host's Tick has
        /// added.
        /// </summary>
        public long ElapsedMilliseconds => host.Data.ElapsedMilliseconds;
        /// <summary>
        /// This is a fixed 1280x720 frame, where the game reports the real window size.
        /// </summary>
        public int FrameWidth => 1280;
        public int FrameHeight => 720;
        public ITextureAtlasAPI ItemTextureAtlas { get; } = new TextureAtlas(1);
        public ITextureAtlasAPI BlockTextureAtlas { get; } = new TextureAtlas(2);
        public event KeyEventDelegate KeyDown;
        public event KeyEventDelegate KeyUp;
        public int MouseX { get; set; }
        public int MouseY { get; set; }
        public MouseButtonState MouseButton { get; } = new MouseButtonState();

        /// <summary>Textures uploaded by the mod, as RGBA bytes; ids start after the two atlases'.</summary>
        public readonly List<byte[]> Textures = new List<byte[]>();
        /// <summary>ImGui frames drawn, and the draw lists and vertices of the last one: the
        /// renderer counts what it would draw.</summary>
        public int ImGuiFrames, ImGuiDrawLists, ImGuiVertices;

        public int LoadRgbaTexture(IntPtr pixels, int width, int height)
        {
            var bytes = new byte[width * height * 4];
            Marshal.Copy(pixels, bytes, 0, bytes.Length);
            Textures.Add(bytes);
            return 2 + Textures.Count;
        }

        public void RenderImGuiDrawData(ImDrawDataPtr drawData)
        {
            ImGuiFrames++;
            ImGuiDrawLists = drawData.CmdListsCount;
            ImGuiVertices = drawData.TotalVtxCount;
        }

        /// <summary>The player presses and releases a key.</summary>
        public void PressKey(GlKeys key, char keyChar = '\0')
        {
            KeyDown?.Invoke(new KeyEvent { KeyCode = (int)key, KeyChar = keyChar });
            KeyUp?.Invoke(new KeyEvent { KeyCode = (int)key, KeyChar = keyChar });
        }

        /// <summary>Registered hotkeys by code.</summary>
        public readonly Dictionary<string, GlKeys> HotKeys = new Dictionary<string, GlKeys>();
        public List<GuiDialog> OpenedGuis { get; } = new List<GuiDialog>();
        /// <summary>Every sound played, in order.</summary>
        public readonly List<string> SoundsPlayed = new List<string>();

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => listeners.Add(onGameTick, millisecondInterval, false, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => renderers.Remove((renderer, renderStage));

        /// <summary>
        /// Only the key is kept. The name, type and Alt, Ctrl and Shift flags are ignored, so a
        /// hotkey with modifiers fires on PressHotKey just like one without.
        /// </summary>
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.GUIOrOtherControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) => HotKeys[hotkeyCode] = key;
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => hotkeyHandlers[hotkeyCode] = handler;

        /// <summary>The player presses a hotkey; false when nothing handled it.</summary>
        public bool PressHotKey(string hotkeyCode) =>
            HotKeys.TryGetValue(hotkeyCode, out var key) && hotkeyHandlers.TryGetValue(hotkeyCode, out var handler)
            && handler(new KeyCombination { KeyCode = (int)key });

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName, bounds);
        /// <summary>
        /// Nothing is played, unlike in the game. The name is only recorded, and pitch and volume
        /// are ignored.
        /// </summary>
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f) => SoundsPlayed.Add(soundname);

        /// <summary>One frame: every renderer by stage, then every open dialog.</summary>
        public void RenderFrame(float dt)
        {
            foreach (var (renderer, stage) in renderers.OrderBy(r => r.Stage).ThenBy(r => r.Renderer.RenderOrder).ToArray()) renderer.OnRenderFrame(dt, stage);
            foreach (var dialog in OpenedGuis.ToArray()) dialog.OnRenderGUI(dt);
        }

        internal void Tick(float dt) => listeners.Tick(dt);
    }

    /// <summary>An atlas with one 32x32 grid cell per collectible id; the pixels are not kept.</summary>
    public class TextureAtlas : ITextureAtlasAPI
    {
        private const int Cells = 32;
        private readonly int textureId;
        public TextureAtlas(int textureId) { this.textureId = textureId; }

        /// <summary>
        /// Unlike the game's atlas, textureName and returnNullWhenMissing are ignored and a
        /// position is never null. The cell comes from the id alone, so id 33 gives x1 = y1 = 1/32
        /// and x2 = y2 = 2/32.
        /// </summary>
        public TextureAtlasPosition GetPosition(Item item, string textureName = null, bool returnNullWhenMissing = false) => Cell(item.Id);
        public TextureAtlasPosition GetPosition(Block block, string textureName, bool returnNullWhenMissing = false) => Cell(block.Id);

        private TextureAtlasPosition Cell(int id)
        {
            float x = id % Cells / (float)Cells, y = id / Cells % Cells / (float)Cells;
            return new TextureAtlasPosition { atlasTextureId = textureId, x1 = x, y1 = y, x2 = x + 1f / Cells, y2 = y + 1f / Cells };
        }
    }
}
