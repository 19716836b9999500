// Stand-in for the game: the server API as the mod calls it.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Server
{
    /// <summary>
    /// Only two of the game's privilege codes are defined in this stub; the game's Privilege class
    /// has many more.
    /// </summary>
    public static class Privilege
    {
        public const string controlserver = "controlserver";
        public const string chat = "chat";
    }

    public enum EnumClientState { Offline, Connecting, Connected, Playing }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        IServerEventAPI Event { get; }
        IWorldManagerAPI WorldManager { get; }
        IServerNetworkAPI Network { get; }
        IPlayerDataManager PlayerData { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor
    {
        void DespawnEntity(Entity entity, EntityDespawnData reason);
        /// <summary>Every player that joined since the server started, online or not.</summary>
        IPlayer[] AllPlayers { get; }
    }

    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
        void RemoveModdata(string key);
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface IServerPlayerData
    {
        string PlayerUID { get; }
        string LastKnownPlayername { get; }
        string RoleCode { get; }
    }

    public interface IPlayerDataManager
    {
        Dictionary<string, IServerPlayerData> PlayerDataByUid { get; }
        IServerPlayerData GetPlayerDataByUid(string playerUid);
        IServerPlayerData GetPlayerDataByLastKnownName(string playerName);
    }

    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void EntityDeathDelegate(Entity entity, DamageSource damageSource);
    public delegate void EntityDespawnDelegate(Entity entity, EntityDespawnData despawnData);

    public interface IServerEventAPI
    {
        event EntityDelegate OnEntityLoaded;
        event EntityDelegate OnEntitySpawn;
        event EntityDeathDelegate OnEntityDeath;
        event EntityDespawnDelegate OnEntityDespawn;
        event PlayerDelegate PlayerNowPlaying;
        event PlayerDelegate PlayerDisconnect;
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    }

    public interface IWorldChunk { }

    public class ChunkLoadOptions
    {
        public Action OnLoaded;
    }

    public interface IWorldManagerAPI
    {
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null);
    }

    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkChannel : INetworkChannel
    {
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI
    {
        IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
    }
}
