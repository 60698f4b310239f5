// Stand-in for DawnLib's persistent data containers (DawnLib, TeamXiaolan): values kept per key and written as JSON files per save file, per contract and per plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;

namespace Dawn
{
    public static partial class DawnLib
    {
        private static readonly Dictionary<string, PersistentDataContainer> Containers = new Dictionary<string, PersistentDataContainer>();

        // Where the files go: <PersistentDataPath>/<plug-in guid>.json, saves/<save>.json, saves/<save>.contract.json.
        public static string PersistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "DawnData");

        // The container of the loaded save file, null outside a save.
        public static PersistentDataContainer GetCurrentSave()
        {
            string save = GameNetworkManager.Instance?.currentSaveFileName;
            return string.IsNullOrEmpty(save) ? null : Open(Path.Combine("saves", save + ".json"));
        }

        // Like the save, but emptied by ResetContract when the crew is fired.
        public static PersistentDataContainer GetCurrentContract()
        {
            string save = GameNetworkManager.Instance?.currentSaveFileName;
            return string.IsNullOrEmpty(save) ? null : Open(Path.Combine("saves", save + ".contract.json"));
        }

        public static void ResetContract() => GetCurrentContract()?.Clear();

        internal static PersistentDataContainer Open(string relative)
        {
            string path = Path.Combine(PersistentDataPath, relative);
            lock (Containers)
            {
                if (!Containers.TryGetValue(path, out PersistentDataContainer container))
                {
                    Containers[path] = container = new PersistentDataContainer(path);
                }
                return container;
            }
        }
    }

    public sealed class PersistentDataContainer
    {
        private readonly Dictionary<NamespacedKey, object> _values = new Dictionary<NamespacedKey, object>();

        internal PersistentDataContainer(string path)
        {
            FilePath = path;
            if (File.Exists(path) && DawnJson.Parse(File.ReadAllText(path)) is Dictionary<string, object> all)
            {
                foreach (KeyValuePair<string, object> pair in all)
                {
                    _values[NamespacedKey.Parse(pair.Key)] = pair.Value;
                }
            }
        }

        public string FilePath { get; }

        public IEnumerable<NamespacedKey> Keys
        {
            get
            {
                lock (_values)
                {
                    return new List<NamespacedKey>(_values.Keys);
                }
            }
        }

        public void Set<T>(NamespacedKey key, T value)
        {
            lock (_values)
            {
                _values[key] = DawnJson.ToNode(value);
                Save();
            }
        }

        public bool TryGet<T>(NamespacedKey key, out T value)
        {
            lock (_values)
            {
                value = default;
                if (!_values.TryGetValue(key, out object node))
                {
                    return false;
                }
                value = (T)DawnJson.FromNode(node, typeof(T));
                return true;
            }
        }

        public bool Remove(NamespacedKey key)
        {
            lock (_values)
            {
                bool removed = _values.Remove(key);
                Save();
                return removed;
            }
        }

        public void Clear()
        {
            lock (_values)
            {
                _values.Clear();
                Save();
            }
        }

        private void Save()
        {
            var all = new Dictionary<string, object>();
            foreach (KeyValuePair<NamespacedKey, object> pair in _values)
            {
                all[pair.Key.ToString()] = pair.Value;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, DawnJson.Write(all));
        }
    }

    // Tiny JSON: nodes are null, bool, long, double, string, List<object> and Dictionary<string, object>.
    internal static class DawnJson
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object ToNode(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b;
                case DateTime d: return d.ToString("o", Inv);
                case Enum e: return Convert.ToInt64(e, Inv);
                case float f: return float.IsFinite(f) ? double.Parse(f.ToString("R", Inv), Inv) : (object)f.ToString("R", Inv);
                case double d: return double.IsFinite(d) ? d : (object)d.ToString("R", Inv);
                case decimal m: return m;
                case ulong u: return (decimal)u;
                case IConvertible c when value.GetType().IsPrimitive: return c.ToInt64(Inv);
                case IDictionary map:
                    var obj = new Dictionary<string, object>();
                    foreach (DictionaryEntry pair in map)
                    {
                        obj[Convert.ToString(pair.Key, Inv)] = ToNode(pair.Value);
                    }
                    return obj;
                case IEnumerable list:
                    var arr = new List<object>();
                    foreach (object item in list)
                    {
                        arr.Add(ToNode(item));
                    }
                    return arr;
            }
            var fields = new Dictionary<string, object>();
            foreach (MemberInfo m in Members(value.GetType()))
            {
                fields[m.Name] = ToNode(m is FieldInfo f ? f.GetValue(value) : ((PropertyInfo)m).GetValue(value));
            }
            return fields;
        }

        public static object FromNode(object node, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (node == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type == typeof(object))
            {
                return node;
            }
            if (type.IsEnum)
            {
                return node is string name ? Enum.Parse(type, name) : Enum.ToObject(type, Convert.ToInt64(node, Inv));
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse((string)node, Inv, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(string) || type.IsPrimitive || type == typeof(decimal))
            {
                return Convert.ChangeType(node, type, Inv);
            }
            if (type.IsArray)
            {
                var items = (List<object>)node;
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    array.SetValue(FromNode(items[i], type.GetElementType()), i);
                }
                return array;
            }
            Type dict = Generic(type, typeof(IDictionary<,>)) ?? Generic(type, typeof(IReadOnlyDictionary<,>));
            if (dict != null)
            {
                Type[] kv = dict.GetGenericArguments();
                var map = (IDictionary)Activator.CreateInstance(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(kv) : type);
                foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)node)
                {
                    map[FromNode(pair.Key, kv[0])] = FromNode(pair.Value, kv[1]);
                }
                return map;
            }
            Type seq = Generic(type, typeof(IEnumerable<>));
            if (seq != null)
            {
                Type element = seq.GetGenericArguments()[0];
                object list = Activator.CreateInstance(type.IsInterface ? typeof(List<>).MakeGenericType(element) : type);
                MethodInfo add = list.GetType().GetMethod("Add", new[] { element });
                foreach (object item in (List<object>)node)
                {
                    add.Invoke(list, new[] { FromNode(item, element) });
                }
                return list;
            }
            object result = Activator.CreateInstance(type, true);
            var fields = (Dictionary<string, object>)node;
            foreach (MemberInfo m in Members(type))
            {
                if (!fields.TryGetValue(m.Name, out object value))
                {
                    continue;
                }
                if (m is FieldInfo f)
                {
                    f.SetValue(result, FromNode(value, f.FieldType));
                }
                else
                {
                    var p = (PropertyInfo)m;
                    p.SetValue(result, FromNode(value, p.PropertyType));
                }
            }
            return result;
        }

        private static Type Generic(Type type, Type definition)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == definition)
            {
                return type;
            }
            return Array.Find(type.GetInterfaces(), i => i.IsGenericType && i.GetGenericTypeDefinition() == definition);
        }

        private static IEnumerable<MemberInfo> Members(Type type)
        {
            foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!f.IsInitOnly)
                {
                    yield return f;
                }
            }
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                {
                    yield return p;
                }
            }
        }

        public static string Write(object node)
        {
            var sb = new StringBuilder();
            Write(node, sb, 0);
            return sb.Append('\n').ToString();
        }

        private static void Write(object node, StringBuilder sb, int depth)
        {
            switch (node)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case string s: UnityEngine.JsonUtility.Quote(sb, s); break;
                case double d: sb.Append(d.ToString("R", Inv)); break;
                case Dictionary<string, object> obj:
                    sb.Append('{');
                    int n = 0;
                    foreach (KeyValuePair<string, object> pair in obj)
                    {
                        sb.Append(n++ > 0 ? "," : "").Append('\n').Append(' ', 2 * depth + 2);
                        UnityEngine.JsonUtility.Quote(sb, pair.Key);
                        sb.Append(": ");
                        Write(pair.Value, sb, depth + 1);
                    }
                    sb.Append(n > 0 ? "\n" + new string(' ', 2 * depth) : "").Append('}');
                    break;
                case List<object> arr:
                    sb.Append('[');
                    for (int i = 0; i < arr.Count; i++)
                    {
                        sb.Append(i > 0 ? ", " : "");
                        Write(arr[i], sb, depth + 1);
                    }
                    sb.Append(']');
                    break;
                default: sb.Append(Convert.ToString(node, Inv)); break;
            }
        }

        /// <summary>
        /// Unity's JsonUtility has only ToJson, FromJson and FromJsonOverwrite, so the Parse called
        /// here and the Quote used by Write come from this program's own imitation of UnityEngine,
        /// not from Unity.
        /// </summary>
        public static object Parse(string text)
        {
            int i = 0;
            return UnityEngine.JsonUtility.Parse(text, ref i);
        }
    }
}

namespace Dawn.Utils
{
    public static class PluginExtensions
    {
        // The plug-in's own container, kept across saves in <PersistentDataPath>/<guid>.json.
        public static PersistentDataContainer GetPersistentDataContainer(this BaseUnityPlugin plugin)
        {
            return DawnLib.Open((plugin.Info?.Metadata?.GUID ?? plugin.GetType().FullName) + ".json");
        }
    }
}
