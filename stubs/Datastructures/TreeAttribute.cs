// Stand-in for the game: tree attributes (typed key/value trees with a byte form) and JSON objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute
    {
    }

    /// <summary>One typed value of a tree.</summary>
    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute(T value) { this.value = value; }
    }

    public class IntAttribute : ScalarAttribute<int> { public IntAttribute(int v) : base(v) { } }
    public class LongAttribute : ScalarAttribute<long> { public LongAttribute(long v) : base(v) { } }
    public class FloatAttribute : ScalarAttribute<float> { public FloatAttribute(float v) : base(v) { } }
    public class DoubleAttribute : ScalarAttribute<double> { public DoubleAttribute(double v) : base(v) { } }
    public class BoolAttribute : ScalarAttribute<bool> { public BoolAttribute(bool v) : base(v) { } }
    public class StringAttribute : ScalarAttribute<string> { public StringAttribute(string v) : base(v) { } }
    public class ItemstackAttribute : ScalarAttribute<ItemStack> { public ItemstackAttribute(ItemStack v) : base(v) { } }

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        void SetInt(string key, int value);
        int GetInt(string key, int defaultValue = 0);
        void SetLong(string key, long value);
        long GetLong(string key, long defaultValue = 0);
        void SetFloat(string key, float value);
        float GetFloat(string key, float defaultValue = 0);
        void SetBool(string key, bool value);
        bool GetBool(string key, bool defaultValue = false);
        void SetString(string key, string value);
        string GetString(string key, string defaultValue = null);
        void SetItemstack(string key, ItemStack itemstack);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();

        public IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var a) ? a : null;
            set => attributes[key] = value;
        }

        public int Count => attributes.Count;
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public void RemoveAttribute(string key) => attributes.Remove(key);

        private T Get<T>(string key, T defaultValue) => this[key] is ScalarAttribute<T> a ? a.value : defaultValue;

        public void SetInt(string key, int value) => attributes[key] = new IntAttribute(value);
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public void SetLong(string key, long value) => attributes[key] = new LongAttribute(value);
        public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
        public void SetFloat(string key, float value) => attributes[key] = new FloatAttribute(value);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => attributes[key] = new BoolAttribute(value);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetString(string key, string value) => attributes[key] = new StringAttribute(value);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetItemstack(string key, ItemStack itemstack) => attributes[key] = new ItemstackAttribute(itemstack);
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => Get(key, defaultValue);
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (this[key] is ITreeAttribute tree) return tree;
            var added = new TreeAttribute();
            attributes[key] = added;
            return added;
        }

        public TreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            copy.FromBytes(ToBytes());
            return copy;
        }

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- byte form: per entry a type id, the key, then the value ----

        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms)) Write(writer);
            return ms.ToArray();
        }

        /// <summary>Replaces the content with the tree the bytes hold; throws on bytes that are
        /// not a tree.</summary>
        public void FromBytes(byte[] data)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            attributes.Clear();
            Read(reader);
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("trailing bytes after the tree");
        }

        /// <summary>
        /// The byte layout written and read here (a count, then a type id, key and value per entry,
        /// ids 1 to 8) is this stub's own; its bytes need not match what the game's tree attribute
        /// writes, so they round-trip only through this class.
        /// </summary>
        private void Write(BinaryWriter w)
        {
            w.Write(attributes.Count);
            foreach (var kv in attributes)
            {
                switch (kv.Value)
                {
                    case IntAttribute a: w.Write((byte)1); w.Write(kv.Key); w.Write(a.value); break;
                    case LongAttribute a: w.Write((byte)2); w.Write(kv.Key); w.Write(a.value); break;
                    case FloatAttribute a: w.Write((byte)3); w.Write(kv.Key); w.Write(a.value); break;
                    case DoubleAttribute a: w.Write((byte)4); w.Write(kv.Key); w.Write(a.value); break;
                    case BoolAttribute a: w.Write((byte)5); w.Write(kv.Key); w.Write(a.value); break;
                    case StringAttribute a: w.Write((byte)6); w.Write(kv.Key); w.Write(a.value != null); if (a.value != null) w.Write(a.value); break;
                    case ItemstackAttribute a: w.Write((byte)7); w.Write(kv.Key); WriteStack(w, a.value); break;
                    case TreeAttribute t: w.Write((byte)8); w.Write(kv.Key); t.Write(w); break;
                    default: throw new InvalidOperationException("cannot serialize attribute " + kv.Key);
                }
            }
        }

        private void Read(BinaryReader r)
        {
            int count = r.ReadInt32();
            if (count < 0) throw new InvalidDataException("negative attribute count");
            for (int i = 0; i < count; i++)
            {
                byte type = r.ReadByte();
                string key = r.ReadString();
                attributes[key] = type switch
                {
                    1 => new IntAttribute(r.ReadInt32()),
                    2 => new LongAttribute(r.ReadInt64()),
                    3 => new FloatAttribute(r.ReadSingle()),
                    4 => new DoubleAttribute(r.ReadDouble()),
                    5 => new BoolAttribute(r.ReadBoolean()),
                    6 => new StringAttribute(r.ReadBoolean() ? r.ReadString() : null),
                    7 => new ItemstackAttribute(ReadStack(r)),
                    8 => ReadTree(r),
                    _ => throw new InvalidDataException("unknown attribute type " + type)
                };
            }
        }

        private static TreeAttribute ReadTree(BinaryReader r)
        {
            var tree = new TreeAttribute();
            tree.Read(r);
            return tree;
        }

        // A stack keeps its class, id, size and attributes; the collectible is resolved later.
        private static void WriteStack(BinaryWriter w, ItemStack stack)
        {
            w.Write(stack != null);
            if (stack == null) return;
            w.Write((byte)stack.Class);
            w.Write(stack.Id);
            w.Write(stack.StackSize);
            ((TreeAttribute)stack.Attributes).Write(w);
        }

        private static ItemStack ReadStack(BinaryReader r)
        {
            if (!r.ReadBoolean()) return null;
            var stack = new ItemStack { Class = (EnumItemClass)r.ReadByte(), Id = r.ReadInt32(), StackSize = r.ReadInt32() };
            stack.Attributes = ReadTree(r);
            return stack;
        }
    }

    /// <summary>A tree the game keeps in sync with clients.</summary>
    public class SyncedTreeAttribute : TreeAttribute { }

    /// <summary>Read-only access to a JSON value, null-safe on missing keys.</summary>
    public class JsonObject
    {
        public JToken Token { get; }

        public JsonObject(JToken token) { Token = token; }

        public JsonObject this[string key] => new JsonObject(Token is JObject o ? o[key] : null);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;

        public float AsFloat(float defaultValue = 0) => Exists ? Token.Value<float>() : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists ? Token.Value<int>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists ? Token.Value<bool>() : defaultValue;
        public string AsString(string defaultValue = null) => Exists ? Token.Value<string>() : defaultValue;
        public JsonObject[] AsArray() => Token is JArray a ? a.Select(t => new JsonObject(t)).ToArray() : null;
        public T AsObject<T>(T defaultValue = default) => Exists ? Token.ToObject<T>() : defaultValue;
        public override string ToString() => Token?.ToString();
    }
}
