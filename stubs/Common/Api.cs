// Stand-in for the game: the mod system and core API types, shaped as the mod calls them.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Debug(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
    }

    public class ModInfo
    {
        public string ModID;
        public string Name;
        public string Version;
        public string Description;
    }

    public class Mod
    {
        public ModInfo Info;
        public ILogger Logger;
        /// <summary>The folder the mod was loaded from.</summary>
        public string SourcePath;
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        IEnumerable<Mod> Mods { get; }
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IWorldAccessor World { get; }
        IModLoader ModLoader { get; }
        IClassRegistryAPI ClassRegistry { get; }
        IChatCommandApi ChatCommands { get; }
        IAssetManager Assets { get; }
        string GetOrCreateDataPath(string foldername);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
        void RegisterBlockEntityClass(string className, Type blockentity);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterEntity(string className, Type entity);
    }

    public interface IClassRegistryAPI
    {
        Entities.Entity CreateEntity(Entities.EntityProperties entityType);
    }

    /// <summary>One asset file of a loaded mod or of the game.</summary>
    public interface IAsset
    {
        AssetLocation Location { get; }
        string Name { get; }
        string ToText();
    }

    public interface IAssetManager
    {
        /// <summary>Every asset whose path starts with pathBegins, in the domain or in all of them.</summary>
        List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
    }

    public delegate bool ActionConsumable();
    public delegate bool ActionConsumable<T>(T t1);
    public delegate bool ActionBoolReturn<T>(T t);
    public delegate void EntityDelegate(Entities.Entity entity);

    public enum EnumChatType { CommandSuccess, CommandError, Notification }

    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }

    public enum EnumBlastType { OreBlast, RockBlast, EntityBlast }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType(Type type);
    }

    // ---- chat commands ----

    public interface IChatCommandApi
    {
        IChatCommand Create(string commandName);
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand HandleWith(OnCommandDelegate handler);
    }

    public class Caller
    {
        public IPlayer Player;
    }

    /// <summary>The words after the command name, taken one at a time.</summary>
    public class CmdArgs
    {
        private readonly List<string> words;
        public CmdArgs(IEnumerable<string> words) { this.words = new List<string>(words); }
        public int Length => words.Count;
        public string PopWord(string defaultValue = null)
        {
            if (words.Count == 0) return defaultValue;
            var word = words[0];
            words.RemoveAt(0);
            return word;
        }
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public CmdArgs RawArgs;
    }

    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public static TextCommandResult Success(string message = "") => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message };
    }
}
