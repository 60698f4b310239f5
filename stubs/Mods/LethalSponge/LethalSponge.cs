// Stand-in for LethalSponge (Scoops): simplifies the meshes of the items that appear in the world by vertex clustering (vertices within one grid cell merged into their average), each mesh once, and logs each mesh it simplified.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Scoops.service;
using UnityEngine;

namespace Scoops
{
    [BepInPlugin("LethalSponge", "LethalSponge", "1.2.0")]
    public sealed class LethalSpongePlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private readonly HashSet<GrabbableObject> seen = new HashSet<GrabbableObject>();

        private void Awake() => Log = Logger;

        private void Update()
        {
            foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
            {
                if (seen.Add(item)) MeshService.DecimateAllMeshes(item.gameObject);
            }
            seen.RemoveWhere(i => i == null);
        }
    }
}

namespace Scoops.service
{
    public static class MeshService
    {
        internal const float Cell = 0.1f;
        private static readonly HashSet<Mesh> done = new HashSet<Mesh>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void DecimateAllMeshes(GameObject gameObject)
        {
            foreach (MeshFilter filter in gameObject.GetComponentsInChildren<MeshFilter>(true)) Decimate(gameObject, filter.sharedMesh);
            foreach (SkinnedMeshRenderer skinned in gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Decimate(gameObject, skinned.sharedMesh);
        }

        private static void Decimate(GameObject gameObject, Mesh mesh)
        {
            if (mesh == null || !done.Add(mesh)) return;
            var cells = new Dictionary<(int, int, int), (Vector3 Sum, int Count)>();
            var order = new List<(int, int, int)>();
            foreach (Vector3 v in mesh.vertices)
            {
                var key = (Mathf.FloorToInt(v.x / Cell), Mathf.FloorToInt(v.y / Cell), Mathf.FloorToInt(v.z / Cell));
                if (!cells.TryGetValue(key, out var c)) order.Add(key);
                cells[key] = (c.Sum + v, c.Count + 1);
            }
            if (order.Count == mesh.vertexCount) return;
            var kept = new Vector3[order.Count];
            for (int i = 0; i < kept.Length; i++) kept[i] = cells[order[i]].Sum / cells[order[i]].Count;
            LethalSpongePlugin.Log?.LogInfo($"Decimated {mesh.name} of {gameObject.name}: {mesh.vertexCount} to {kept.Length} vertices");
            mesh.vertices = kept;
        }
    }
}
