// Stand-in for the game: network channels. Every packet is serialized with protobuf-net by its
// index in the sender's registration order and read back by the receiver's, as the game does.
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf.Meta;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Server;

namespace Vintagestory.Host
{
    /// <summary>
    /// The game's packets carry only the index, so a registration that differs between sides would
    /// have its bytes read as the wrong type there; this stub also carries the sender's type name
    /// and throws instead.
    /// </summary>
    public abstract class Channel : INetworkChannel
    {
        protected readonly GameHost host;
        protected readonly List<Type> types = new List<Type>();
        protected readonly Dictionary<Type, Action<ServerPlayer, object>> handlers = new Dictionary<Type, Action<ServerPlayer, object>>();

        protected Channel(GameHost host, string name)
        {
            this.host = host;
            ChannelName = name;
        }

        public string ChannelName { get; }

        public INetworkChannel RegisterMessageType(Type type)
        {
            types.Add(type);
            return this;
        }

        protected byte[] Serialize(object message, out int typeIndex)
        {
            typeIndex = types.IndexOf(message.GetType());
            if (typeIndex < 0) throw new InvalidOperationException($"{message.GetType().Name} is not registered on channel {ChannelName}");
            using var ms = new MemoryStream();
            RuntimeTypeModel.Default.Serialize(ms, message);
            return ms.ToArray();
        }

        /// <summary>Reads a packet with this side's registrations and hands it to the handler.</summary>
        internal void Receive(ServerPlayer from, int typeIndex, string senderTypeName, byte[] bytes)
        {
            if (typeIndex >= types.Count || types[typeIndex].FullName != senderTypeName)
                throw new InvalidOperationException($"Channel {ChannelName}: packet {senderTypeName} arrived as index {typeIndex}, which this side registered differently");
            var type = types[typeIndex];
            var message = RuntimeTypeModel.Default.Deserialize(new MemoryStream(bytes), null, type);
            if (handlers.TryGetValue(type, out var handler)) handler(from, message);
        }
    }

    public class ServerChannel : Channel, IServerNetworkChannel
    {
        public ServerChannel(GameHost host, string name) : base(host, name) { }

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (from, msg) => handler(from, (T)msg);
            return this;
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            byte[] bytes = Serialize(message, out int index);
            foreach (var player in players) host.Post(ChannelName, (ServerPlayer)player, toServer: false, index, message.GetType().FullName, bytes);
        }
    }

    public class ClientChannel : Channel, IClientNetworkChannel
    {
        private readonly ServerPlayer player;

        public ClientChannel(GameHost host, string name, ServerPlayer player) : base(host, name) { this.player = player; }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (from, msg) => handler((T)msg);
            return this;
        }

        public void SendPacket<T>(T message)
        {
            byte[] bytes = Serialize(message, out int index);
            host.Post(ChannelName, player, toServer: true, index, message.GetType().FullName, bytes);
        }
    }

    public class ServerNetwork : IServerNetworkAPI
    {
        private readonly GameHost host;
        internal readonly Dictionary<string, ServerChannel> Channels = new Dictionary<string, ServerChannel>();
        public ServerNetwork(GameHost host) { this.host = host; }

        public IServerNetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new ServerChannel(host, channelName);
        public IServerNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;
    }

    public class ClientNetwork : IClientNetworkAPI
    {
        private readonly GameHost host;
        private readonly ServerPlayer player;
        internal readonly Dictionary<string, ClientChannel> Channels = new Dictionary<string, ClientChannel>();
        public ClientNetwork(GameHost host, ServerPlayer player) { this.host = host; this.player = player; }

        public IClientNetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new ClientChannel(host, channelName, player);
        public IClientNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;
    }
}
