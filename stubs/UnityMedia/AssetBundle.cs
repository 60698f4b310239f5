// Stand-in for UnityEngine's AssetBundle (Unity engine): reads the placeholder bundle, a plain text file, and builds each asset when it is first loaded.
//
// The placeholder bundle format, one directive a line ('#' starts a comment line; blank lines are skipped):
//   asset NAME TYPE                     starts an asset; LoadAsset finds it by NAME (any case). TYPE is a type name, simple or full,
//                                       of any loaded assembly: GameObject, Material, Shader, Texture2D, Sprite, AudioClip,
//                                       AnimationClip, a ScriptableObject such as Item, any other UnityEngine.Object.
//   set MEMBER VALUE                    sets a field or property of the asset. Special members, read when the asset is made:
//                                       AudioClip length (seconds, 1) frequency (48000) channels (1): a silent clip;
//                                       AnimationClip length (seconds, 1); Texture2D and Sprite width height (4): blank;
//                                       Material shader (HDRP/Lit); Shader shader (the asset name), passes (1). A Shader or Material member that
//                                       starts with '_' is a shader property: SetColor for 3-4 numbers, else SetFloat.
// Lines for a GameObject (a prefab: outside the scene, Instantiate makes live copies):
//   component TYPE[,TYPE...]            components on the root.
//   child PATH [TYPE[,TYPE...]]         child objects along "a/b/c", made where missing, the components on the last one.
//   set [PATH:][TYPE.]MEMBER VALUE      a field or property of the TYPE component (or of the GameObject itself when TYPE is
//                                       GameObject or left out) on the root, or on the child at PATH.
//   anim [PATH:]CLIP LENGTH [WRAPMODE]  an Animation on the root (or PATH) holding a legacy clip CLIP of LENGTH seconds.
// VALUE: the rest of the line. Numbers are invariant ("0.5"), bools true/false, enums by name, Vector2/3/4, Quaternion and
// Color as "x,y,z[,w]", arrays and lists as items joined by ',' (by ';' when the items are such vectors: a Mesh's
// vertices "x,y,z;x,y,z;..."), null as null. A reference to another asset is @NAME; when
// that asset is a GameObject, @NAME/a/b is its child at that path, and a component-typed member takes that object's component.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        sealed class Def
        {
            internal string name, type;
            internal readonly List<string[]> lines = new List<string[]>();
        }

        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly Dictionary<string, Def> defs = new Dictionary<string, Def>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> built = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            Def current = null;
            int n = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                n++;
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] w = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (w[0] == "asset" && w.Length == 3) bundle.defs[w[1]] = current = new Def { name = w[1], type = w[2].Trim() };
                else if (current != null && w.Length >= 2 && (w[0] == "set" || w[0] == "component" || w[0] == "child" || w[0] == "anim")) current.lines.Add(w);
                else throw new FormatException($"{path}:{n}: cannot read '{line}'");
            }
            return bundle;
        }

        // A bundle line that cannot be built is logged and the asset is null.
        public T LoadAsset<T>(string name) where T : Object
        {
            string key = Path.GetFileNameWithoutExtension(name ?? "");
            Object o;
            try { o = Load(key); }
            catch (Exception e)
            {
                built.Remove(key);
                Debug.LogError($"AssetBundle {this.name}: cannot build '{key}': {e.Message}");
                return null;
            }
            if (o is T asset) return asset;
            return o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent(typeof(T)) as T : null;
        }

        Object Load(string name)
        {
            if (built.TryGetValue(name, out var known) && known != null) return known;
            if (!defs.TryGetValue(name, out var def)) return null;
            var o = Create(def);
            built[name] = o;
            foreach (var w in def.lines) Apply(def, o, w);
            return o;
        }

        static Object Create(Def def)
        {
            var type = FindType(def.type, typeof(Object));
            int width = (int)Number(def, "width", 4), height = (int)Number(def, "height", 4);
            Object o;
            if (type == typeof(GameObject))
            {
                var go = new GameObject(def.name);
                EngineLoop.MarkPrefab(go);
                return go;
            }
            if (type == typeof(Shader))
                return Shader.Find(Text(def, "shader", def.name)) ?? new Shader(def.name) { passes = (int)Number(def, "passes", 1) };
            if (type == typeof(AudioClip))
            {
                int rate = (int)Number(def, "frequency", 48000);
                o = AudioClip.Create(def.name, (int)(Number(def, "length", 1) * rate), (int)Number(def, "channels", 1), rate, false);
            }
            else if (type == typeof(AnimationClip)) o = new AnimationClip { length = Number(def, "length", 1), legacy = true };
            else if (type == typeof(Texture2D)) o = new Texture2D(width, height);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(width, height), new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
            else if (type == typeof(Material)) o = new Material(Shader.Find(Text(def, "shader", "HDRP/Lit")));
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) o = ScriptableObject.CreateInstance(type);
            else o = (Object)Activator.CreateInstance(type, true);
            o.name = def.name;
            return o;
        }

        static bool Special(Object o, string member)
        {
            switch (member)
            {
                case "length": return o is AudioClip || o is AnimationClip;
                case "frequency": case "channels": return o is AudioClip;
                case "width": case "height": return o is Texture2D || o is Sprite;
                case "shader": return o is Material || o is Shader;
                case "passes": return o is Shader;
                default: return false;
            }
        }

        static string Text(Def def, string member, string fallback)
        {
            foreach (var w in def.lines) if (w[0] == "set" && w[1] == member && w.Length > 2) return w[2].Trim();
            return fallback;
        }

        static float Number(Def def, string member, float fallback) => float.Parse(Text(def, member, fallback.ToString(Inv)), Inv);

        void Apply(Def def, Object o, string[] w)
        {
            string rest = w.Length > 2 ? w[2].Trim() : "";
            var go = o as GameObject;
            if (w[0] == "set" && go == null)
            {
                if (!Special(o, w[1])) SetMember(o, w[1], rest);
                return;
            }
            if (go == null) throw new FormatException($"asset {def.name}: '{w[0]}' is for a GameObject");
            switch (w[0])
            {
                case "component":
                    AddComponents(go, w[1]);
                    break;
                case "child":
                    var child = Child(go, w[1]);
                    if (rest.Length > 0) AddComponents(child, rest);
                    break;
                case "set":
                    string target = Split(w[1], out var at);
                    int dot = target.LastIndexOf('.');
                    string typeName = target.Substring(0, Math.Max(0, dot));
                    var node = at == null ? go : Child(go, at);
                    object owner = typeName.Length == 0 || typeName == "GameObject" ? node : node.GetComponent(FindType(typeName, typeof(Component)));
                    if (owner == null) throw new InvalidOperationException($"asset {def.name}: no {typeName} on '{at ?? def.name}'");
                    SetMember(owner, target.Substring(dot + 1), rest);
                    break;
                case "anim":
                    string clipName = Split(w[1], out var animAt);
                    var holder = animAt == null ? go : Child(go, animAt);
                    string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var clip = new AnimationClip { name = clipName, length = float.Parse(a[0], Inv), legacy = true };
                    if (a.Length > 1) clip.wrapMode = (WrapMode)Enum.Parse(typeof(WrapMode), a[1], true);
                    var animation = holder.GetComponent<Animation>() ?? (Animation)holder.AddComponent(typeof(Animation));
                    animation.AddClip(clip, clipName);
                    break;
            }
        }

        // "path:rest" gives rest and the path; without ':' the path is null.
        static string Split(string s, out string path)
        {
            int colon = s.IndexOf(':');
            path = colon < 0 ? null : s.Substring(0, colon);
            return colon < 0 ? s : s.Substring(colon + 1);
        }

        static void AddComponents(GameObject go, string list)
        {
            foreach (string t in list.Split(','))
            {
                var type = FindType(t.Trim(), typeof(Component));
                if (go.GetComponent(type) == null || type == typeof(Transform)) go.AddComponent(type);
            }
        }

        static GameObject Child(GameObject root, string path)
        {
            var t = root.transform;
            foreach (string part in path.Split('/'))
            {
                var next = t.Find(part);
                if (next == null)
                {
                    next = new GameObject(part).transform;
                    next.SetParent(t, false);
                }
                t = next;
            }
            return t.gameObject;
        }

        void SetMember(object owner, string member, string text)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = owner.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(member, all);
                if (f != null) { f.SetValue(owner, Parse(f.FieldType, text)); return; }
                var p = t.GetProperty(member, all);
                if (p != null && p.CanWrite) { p.SetValue(owner, Parse(p.PropertyType, text)); return; }
            }
            if (owner is Shader shader && member.StartsWith("_"))
            {
                shader.properties[Shader.PropertyToID(member)] = float.Parse(text, Inv);
                return;
            }
            if (owner is Material m && member.StartsWith("_"))
            {
                var v = Floats(text);
                if (v.Length >= 3) m.SetColor(member, new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f));
                else m.SetFloat(member, v[0]);
                return;
            }
            throw new MissingMemberException(owner.GetType().Name, member);
        }

        object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (typeof(Object).IsAssignableFrom(type)) return Reference(type, text);
            bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            if (type.IsArray || list)
            {
                var element = list ? type.GetGenericArguments()[0] : type.GetElementType();
                bool vectors = element == typeof(Vector2) || element == typeof(Vector3) || element == typeof(Vector4) || element == typeof(Quaternion) || element == typeof(Color);
                string[] items = text.Length == 0 ? new string[0] : text.Split(vectors ? ';' : ',');
                var array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Parse(element, items[i].Trim()), i);
                if (!list) return array;
                var l = (IList)Activator.CreateInstance(type);
                foreach (var item in array) l.Add(item);
                return l;
            }
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Quaternion) || type == typeof(Color))
            {
                var v = Floats(text);
                float F(int i) => i < v.Length ? v[i] : (type == typeof(Color) && i == 3 ? 1f : 0f);
                if (type == typeof(Vector2)) return new Vector2(F(0), F(1));
                if (type == typeof(Vector3)) return new Vector3(F(0), F(1), F(2));
                if (type == typeof(Vector4)) return new Vector4(F(0), F(1), F(2), F(3));
                if (type == typeof(Quaternion)) return new Quaternion(F(0), F(1), F(2), F(3));
                return new Color(F(0), F(1), F(2), F(3));
            }
            return Convert.ChangeType(text, type, Inv);
        }

        static float[] Floats(string text) => Array.ConvertAll(text.Split(','), s => float.Parse(s.Trim(), Inv));

        object Reference(Type type, string text)
        {
            if (text == "null" || text.Length == 0) return null;
            if (text[0] != '@') throw new FormatException($"'{text}' is not a reference (@NAME)");
            string name = text.Substring(1), path = null;
            int slash = name.IndexOf('/');
            if (slash >= 0) { path = name.Substring(slash + 1); name = name.Substring(0, slash); }
            var o = Load(name) ?? throw new KeyNotFoundException($"the bundle has no asset '{name}'");
            if (o is GameObject go)
            {
                var node = path == null ? go : go.transform.Find(path)?.gameObject ?? throw new KeyNotFoundException($"'{name}' has no child '{path}'");
                o = typeof(Component).IsAssignableFrom(type) ? node.GetComponent(type) : node;
            }
            if (o == null || !type.IsInstanceOfType(o)) throw new InvalidCastException($"'{text}' is not a {type.Name}");
            return o;
        }

        // A type by full or simple name over every loaded assembly, deriving from baseType; a simple name must be unique.
        static Type FindType(string name, Type baseType)
        {
            lock (types)
            {
                if (types.TryGetValue(name, out var known) && baseType.IsAssignableFrom(known)) return known;
                Type found = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm != typeof(Object).Assembly && !Array.Exists(asm.GetReferencedAssemblies(), r => r.Name == typeof(Object).Assembly.GetName().Name)) continue;
                    Type[] all;
                    try { all = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { all = e.Types; }
                    foreach (var t in all)
                    {
                        if (t == null || !baseType.IsAssignableFrom(t) || (t.FullName != name && t.Name != name)) continue;
                        if (t.FullName == name) { found = t; break; }
                        if (found != null && found != t) throw new AmbiguousMatchException($"type name '{name}' means {found.FullName} and {t.FullName}");
                        found = t;
                    }
                    if (found != null && found.FullName == name) break;
                }
                return types[name] = found ?? throw new TypeLoadException($"no type named '{name}'");
            }
        }
    }
}
