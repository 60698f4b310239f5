// Stand-in for UnityEngine's Shader, Material, MaterialPropertyBlock and GraphicsBuffer (Unity engine): property values held by id, no GPU.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        // What the shader declares: its pass count and its properties with their defaults (the asset bundle stand-in fills these).
        internal int passes = 1;
        internal readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        internal Shader(string name, params string[] declared)
        {
            this.name = name;
            foreach (var p in declared) properties[PropertyToID(p)] = null;
            lock (loaded) loaded[name] = this;
        }

        // Stable for the process: the same name always gives the same id.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                // Ids count up from 1 in the order names are first asked for, so a name's id
                // depends on call order. Unity gives its ids no such numbering, so code should not
                // rely on their values.
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        // Finds a loaded shader, or one of the render pipeline's built-in ones; null when there is none.
        public static Shader Find(string name)
        {
            lock (loaded)
                if (loaded.TryGetValue(name, out var s) && s != null) return s;
            // Only these four built-in names resolve without a loaded asset, while Unity's Find
            // resolves any shader included in the build. A new built-in registers itself through
            // the constructor, so later calls return the same instance.
            switch (name)
            {
                case "HDRP/Unlit": return new Shader(name, "_UnlitColor", "_UnlitColorMap", "_EmissiveColor", "_EmissiveColorMap");
                case "HDRP/Lit": return new Shader(name, "_BaseColor", "_BaseColorMap", "_EmissiveColor", "_EmissiveColorMap");
                case "Sprites/Default":
                case "UI/Default": return new Shader(name, "_MainTex", "_Color");
                default: return null;
            }
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        static readonly int MainTex = Shader.PropertyToID("_MainTex"), MainTexSt = Shader.PropertyToID("_MainTex_ST"), ColorId = Shader.PropertyToID("_Color");

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public int passCount => shader != null ? shader.passes : 1;

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader != null) foreach (var p in shader.properties) values[p.Key] = p.Value;
        }

        public Material(Material source) : this(source.shader)
        {
            CopyPropertiesFromMaterial(source);
            name = source.name;
            renderQueue = source.renderQueue;
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var p in mat.values) values[p.Key] = p.Value is Array a ? a.Clone() : p.Value;
        }

        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Vector4 q ? (Color)q : Get(nameID, default(Color));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? (Vector4)c : Get(nameID, default(Vector4));
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, List<Vector4> values) => this.values[nameID] = values.ToArray();
        public void SetBuffer(int nameID, GraphicsBuffer value) => values[nameID] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => SetBuffer(Shader.PropertyToID(name), value);

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureOffset
        {
            get { var st = values.TryGetValue(MainTexSt, out var v) && v is Vector4 q ? q : new Vector4(1f, 1f, 0f, 0f); return new Vector2(st.z, st.w); }
            set { var st = values.TryGetValue(MainTexSt, out var v) && v is Vector4 q ? q : new Vector4(1f, 1f, 0f, 0f); values[MainTexSt] = new Vector4(st.x, st.y, value.x, value.y); }
        }

        // There is no GPU: a pass exists when the shader has it, and drawing with it draws nothing.
        public bool SetPass(int pass) => pass >= 0 && pass < passCount;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => values.TryGetValue(nameID, out var v) && v is Vector4 q ? q : default;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        Array data;
        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        public GraphicsBuffer(Target target, int count, int stride) { this.target = target; this.count = count; this.stride = stride; }

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count)
        {
            var type = data.GetType().GetElementType();
            if (this.data == null || this.data.GetType() != data.GetType())
                this.data = Array.CreateInstance(type, this.count * stride / Math.Max(1, System.Runtime.InteropServices.Marshal.SizeOf(type)));
            // A count running past the end of the buffer is cut short here, where Unity rejects
            // out-of-range counts with an exception. Storage is also recreated, dropping earlier
            // data, whenever the element array type changes.
            Array.Copy(data, managedBufferStartIndex, this.data, graphicsBufferStartIndex, Math.Min(count, this.data.Length - graphicsBufferStartIndex));
        }

        public void GetData(Array data) { if (this.data != null) Array.Copy(this.data, data, Math.Min(data.Length, this.data.Length)); }
        public void Release() => data = null;
        public void Dispose() => Release();
    }
}
