using System;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;

namespace lanlara.src.Network
{
    /// <summary>The last message of one kind the server sent; null until the first arrives.</summary>
    public class Latest<T> where T : class
    {
        public T Value { get; private set; }

        /// <summary>Raised after every new message of this kind.</summary>
        public event Action Changed;

        internal void Set(T value)
        {
            Value = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The client's side of the mod's channel: keeps the last message of each kind the server
    /// sends and sends the client's requests.
    /// </summary>
    public class ClientNetworkHandler
    {
        private readonly ICoreClientAPI capi;
        private readonly IClientNetworkChannel channel;
        private readonly Dictionary<Type, object> latest = new Dictionary<Type, object>();

        public ClientNetworkHandler(ICoreClientAPI capi, IClientNetworkChannel channel)
        {
            this.capi = capi;
            this.channel = channel;
            var listen = typeof(ClientNetworkHandler).GetMethod(nameof(Listen), BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var type in lanlara.MessageTypes) listen.MakeGenericMethod(type).Invoke(this, null);
        }

        private void Listen<T>() where T : class => channel.SetMessageHandler<T>(msg => Last<T>().Set(msg));

        /// <summary>The holder of the last message of a kind.</summary>
        public Latest<T> Last<T>() where T : class
        {
            if (!latest.TryGetValue(typeof(T), out var holder)) latest[typeof(T)] = holder = new Latest<T>();
            return (Latest<T>)holder;
        }

        /// <summary>Sends any message of the mod's channel to the server.</summary>
        public void Send<T>(T message) => channel.SendPacket(message);
    }
}
