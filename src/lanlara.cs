using System;
using System.Linq;
using lanlara.src.BlockBehaviors;
using lanlara.src.BlockEntities;
using lanlara.src.Bots;
using lanlara.src.Gui;
using lanlara.src.Gui.Native;
using lanlara.src.HarmonyPatches;
using lanlara.src.Network;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace lanlara.src
{
    /// <summary>
    /// The mod's start. On both sides it registers the classes the game creates by name and the
    /// mod's network channel; on the server it loads the config and creates the services.
    /// </summary>
    public class lanlara : ModSystem
    {
        public const string ChannelName = "lanlara";

        /// <summary>Every message class, in the one order both sides register them.</summary>
        public static readonly Type[] MessageTypes = typeof(lanlara).Assembly.GetTypes()
            .Where(t => t.Namespace == "lanlara.src.Network" && t.IsDefined(typeof(ProtoContractAttribute), false))
            .OrderBy(t => t.FullName, StringComparer.Ordinal)
            .ToArray();

        public Config Config { get; private set; }
        public AdminStateStore AdminState { get; private set; }
        /// <summary>The client's side of the channel; null on the server.</summary>
        public ClientNetworkHandler ClientNetworkHandler { get; private set; }
        /// <summary>The admin panel; null on the server.</summary>
        public AdminPanelDialog AdminPanel { get; private set; }
        /// <summary>The duel challenge prompt; null on the server.</summary>
        public DuelPromptGui DuelPrompt { get; private set; }
        /// <summary>The server's hub; null on a client.</summary>
        public CANEventManager CANEventManager { get; private set; }
        private BotCleanup botCleanup;

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockEntityClass("lanlara.ParkourCheckpoint", typeof(BlockEntityParkourCheckpoint));
            api.RegisterBlockEntityClass("lanlara.SpleefMelt", typeof(BlockEntitySpleefMelt));
            api.RegisterBlockBehaviorClass("lanlara.CtfFlag", typeof(BlockBehaviorCtfFlag));
            api.RegisterEntity("lanlara.EntityArenaBot", typeof(EntityArenaBot));
            AiTaskRegistry.Register<AiTaskArenaBotSeek>("lanlara.arenabotseek");
            AiTaskRegistry.Register<AiTaskArenaBotFlee>("lanlara.arenabotflee");
            AiTaskRegistry.Register<AiTaskArenaBotMelee>("lanlara.arenabotmelee");
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            var channel = sapi.Network.RegisterChannel(ChannelName);
            RegisterMessages(channel);

            Config = sapi.LoadModConfig<Config>(AdminStateStore.ConfigFileName(sapi)) ?? new Config();
            // Writes the defaults of settings the file does not have yet.
            AdminStateStore.SaveConfig(sapi, Config);
            AdminState = new AdminStateStore(sapi, Config);
            CANEventManager = new CANEventManager(sapi, this, channel);
            botCleanup = new BotCleanup(sapi, CANEventManager);
            RespawnPointPatch.Acquire();
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            var channel = capi.Network.RegisterChannel(ChannelName);
            RegisterMessages(channel);
            ClientNetworkHandler = new ClientNetworkHandler(channel);
            AdminPanel = new AdminPanelDialog(capi, ClientNetworkHandler);
            DuelPrompt = new DuelPromptGui(capi, ClientNetworkHandler);
        }

        public override void Dispose()
        {
            botCleanup?.Dispose();
            CANEventManager?.Dispose();
            if (CANEventManager != null) RespawnPointPatch.Release();
            AdminPanel?.Dispose();
            DuelPrompt?.Dispose();
        }

        private static void RegisterMessages(INetworkChannel channel)
        {
            foreach (var type in MessageTypes) channel.RegisterMessageType(type);
        }
    }
}
