// Stand-in for Unity's field serialization (Unity engine): the field copy behind Instantiate, and JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    // Fields declared by user scripts follow Unity's rule (public or [SerializeField], of a serializable type);
    // fields declared by stand-ins in this assembly are all kept (they play native state), delegates excepted.
    internal static class FieldCopy
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> stop = new HashSet<Type>
        {
            typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject)
        };
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool Native(FieldInfo f) => f.DeclaringType.Assembly == typeof(Object).Assembly;

        internal static FieldInfo[] Fields(Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue(type, out var known)) return known;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && !stop.Contains(t); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Native(f) ? !typeof(Delegate).IsAssignableFrom(f.FieldType) : Serialized(f)) list.Add(f);
                return cache[type] = list.ToArray();
            }
        }

        internal static bool Serialized(FieldInfo f)
            => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly && Supported(f.FieldType);

        internal static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // A jagged array such as int[][] or a List of Lists passes this check and is copied,
            // whereas Unity does not serialize nested container types.
            if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Supported(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.Assembly == typeof(object).Assembly || t.IsAbstract) return false;
            return Marked(t) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        static bool Marked(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map));
        }

        // Object references inside the cloned hierarchy point at their clones; collections and [Serializable] classes are copied.
        static object Copy(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case string _: return v;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsPrimitive)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Copy(a.GetValue(i), map), i);
                    return arr;
            }
            var t = v.GetType();
            // A struct is returned as one boxed copy, so reference fields inside it, such as a
            // List in a [Serializable] struct, stay shared between original and clone, whereas
            // Unity's Instantiate gives the clone its own copies.
            if (t.IsValueType || t.GetConstructor(Type.EmptyTypes) == null && !Marked(t)) return v;
            if (v is IList list && t.IsGenericType)
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var item in list) l.Add(Copy(item, map));
                return l;
            }
            if (v is IDictionary dict && t.IsGenericType)
            {
                var d = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dict) d[e.Key] = Copy(e.Value, map);
                return d;
            }
            if (!Marked(t) || t.Assembly == typeof(object).Assembly || v is Delegate) return v;
            var copy = memberwise.Invoke(v, null);
            CopyFields(v, copy, map);
            return copy;
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            var sb = new StringBuilder();
            if (obj != null) Write(sb, obj, obj.GetType());
            return sb.ToString();
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            int i = 0;
            // Malformed JSON fails with whatever index or number-parsing exception the reader
            // meets, rather than the ArgumentException for a JSON parse error that Unity's
            // JsonUtility throws.
            if (Parse(json, ref i) is Dictionary<string, object> node) Apply(objectToOverwrite, node);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (FieldCopy.Serialized(f)) yield return f;
        }

        static void Write(StringBuilder sb, object v, Type t)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) { Quote(sb, (string)v ?? ""); return; }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (var item in (IList)v) { if (!first) sb.Append(','); first = false; Write(sb, item, et); }
                sb.Append(']');
                return;
            }
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object o ? o.GetInstanceID() : 0).Append('}'); return; }
            if (v == null) v = Activator.CreateInstance(t);
            switch (v)
            {
                case bool b: sb.Append(b ? "true" : "false"); return;
                case float f: sb.Append(f.ToString("R", inv)); return;
                case double d: sb.Append(d.ToString("R", inv)); return;
                case Enum e: sb.Append(Convert.ToInt64(e, inv)); return;
                case IConvertible c when t.IsPrimitive: sb.Append(c.ToString(inv)); return;
            }
            sb.Append('{');
            bool any = false;
            foreach (var f in Fields(t))
            {
                if (any) sb.Append(',');
                any = true;
                Quote(sb, f.Name);
                sb.Append(':');
                Write(sb, f.GetValue(v), f.FieldType);
            }
            sb.Append('}');
        }

        internal static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // Objects come back as dictionaries, arrays as lists, numbers as decimal (double past its range).
        internal static object Parse(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                for (i++; ;)
                {
                    while (char.IsWhiteSpace(s[i]) || s[i] == ',') i++;
                    if (s[i] == '}') { i++; return d; }
                    var key = (string)Parse(s, ref i);
                    while (char.IsWhiteSpace(s[i]) || s[i] == ':') i++;
                    d[key] = Parse(s, ref i);
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                for (i++; ;)
                {
                    while (char.IsWhiteSpace(s[i]) || s[i] == ',') i++;
                    if (s[i] == ']') { i++; return l; }
                    l.Add(Parse(s, ref i));
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (i++; s[i] != '"'; i++)
                {
                    if (s[i] != '\\') { sb.Append(s[i]); continue; }
                    char e = s[++i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
                i++;
                return sb.ToString();
            }
            int start = i;
            while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
            string word = s.Substring(start, i - start);
            if (word == "true" || word == "false") return word == "true";
            if (word == "null") return null;
            var inv = CultureInfo.InvariantCulture;
            return decimal.TryParse(word, NumberStyles.Float, inv, out var m) ? m : (object)double.Parse(word, NumberStyles.Float, inv);
        }

        static void Apply(object target, Dictionary<string, object> node)
        {
            foreach (var f in Fields(target.GetType()))
                if (node.TryGetValue(f.Name, out var v)) f.SetValue(target, Read(v, f.FieldType, f.GetValue(target)));
        }

        static object Read(object v, Type t, object existing)
        {
            var inv = CultureInfo.InvariantCulture;
            if (typeof(Object).IsAssignableFrom(t)) return existing;
            if (t == typeof(string)) return v as string;
            if (t == typeof(bool)) return v is bool b && b;
            if (v is decimal || v is double) return t.IsEnum ? Enum.ToObject(t, Convert.ToInt64(v, inv)) : Convert.ChangeType(v, t, inv);
            if (v is List<object> items)
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                foreach (var item in items) list.Add(Read(item, et, null));
                if (!t.IsArray) return list;
                var arr = Array.CreateInstance(et, list.Count);
                list.CopyTo(arr, 0);
                return arr;
            }
            if (v is Dictionary<string, object> d)
            {
                var inst = existing ?? Activator.CreateInstance(t);
                Apply(inst, d);
                return inst;
            }
            return existing;
        }
    }
}
