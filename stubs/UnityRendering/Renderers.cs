// Stand-in for UnityEngine's Light, Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, Mesh and ParticleSystem (Unity engine): holders of their settings; bounds are real.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] owned = new bool[0];
        Bounds? local;
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        // Seen by a camera: nothing culls here, so a renderer that draws at all counts.
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // A copy of the array, as in Unity.
        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                var was = shared;
                shared = (Material[])(value ?? new Material[0]).Clone();
                var keep = new bool[shared.Length];
                for (int i = 0; i < keep.Length && i < was.Length; i++) keep[i] = owned[i] && ReferenceEquals(was[i], shared[i]);
                owned = keep;
            }
        }

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get
            {
                if (shared.Length == 0 || shared[0] == null) return null;
                if (!owned[0]) Own(0);
                return shared[0];
            }
            set { sharedMaterial = value; owned[0] = true; }
        }

        public Material[] materials
        {
            get { for (int i = 0; i < shared.Length; i++) if (!owned[i] && shared[i] != null) Own(i); return sharedMaterials; }
            set { sharedMaterials = value; for (int i = 0; i < owned.Length; i++) owned[i] = true; }
        }

        // Fresh arrays, so a copy made by Instantiate keeps its own.
        void Own(int i)
        {
            var s = (Material[])shared.Clone();
            var o = (bool[])owned.Clone();
            s[i] = new Material(s[i]) { name = s[i].name + " (Instance)" };
            o[i] = true;
            shared = s;
            owned = o;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) foreach (var p in block.values) properties.values[p.Key] = p.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            foreach (var p in properties.values) block.values[p.Key] = p.Value;
        }

        internal virtual Bounds MeshBounds => default;

        public Bounds localBounds { get => local ?? MeshBounds; set => local = value; }

        // The local bounds' corners carried into world space.
        public Bounds bounds
        {
            get
            {
                var lb = localBounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3(
                        (i & 1) == 0 ? -lb.extents.x : lb.extents.x, (i & 2) == 0 ? -lb.extents.y : lb.extents.y, (i & 4) == 0 ? -lb.extents.z : lb.extents.z)));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// mesh returns the shared mesh itself. Unity's MeshFilter.mesh makes the filter its own
        /// copy on first access, so here edits through mesh change every user of the shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];

        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    // Only looked up as a component; particles are not simulated.
    public sealed class ParticleSystem : Component { }
}
