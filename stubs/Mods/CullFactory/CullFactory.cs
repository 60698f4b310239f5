// Stand-in for CullFactory (fumiko): before a camera draws, the dungeon's renderers it cannot see are switched off. It culls for the local player's camera and for cameras whose CameraCullingOptions do not skip culling; any other camera sees what was culled last.
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace CullFactory
{
    [BepInPlugin("com.fumiko.CullFactory", "CullFactory", "1.5.0")]
    public sealed class CullFactoryPlugin : BaseUnityPlugin
    {
        private static BepInEx.Logging.ManualLogSource log;
        private static readonly System.Collections.Generic.HashSet<Camera> culling = new System.Collections.Generic.HashSet<Camera>();

        private void Awake()
        {
            log = Logger;
            RenderPipelineManager.beginCameraRendering += Cull;
        }

        private void OnDestroy() => RenderPipelineManager.beginCameraRendering -= Cull;

        private static void Cull(ScriptableRenderContext context, Camera camera)
        {
            PlayerControllerB player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            Camera playerCamera = player != null ? player.gameplayCamera : null;
            var options = camera.GetComponent<Behaviours.API.CameraCullingOptions>();
            if (camera != playerCamera && (options == null || options.SkipCulling)) return;
            if (culling.Add(camera)) log.LogInfo($"Culling for camera {camera.name}");
            bool all = options != null && options.DisableCulling;
            foreach (Dungeon dungeon in FindObjectsOfType<Dungeon>())
            {
                foreach (Renderer renderer in dungeon.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.forceRenderingOff = !all && !Sees(camera, renderer.bounds);
                }
            }
        }

        // In view when the camera stands inside the bounds, or the centre or a corner falls in its frustum.
        private static bool Sees(Camera camera, Bounds bounds)
        {
            // This only tests the camera's frustum. CullFactory itself also works out which
            // dungeon tiles walls hide, through their doorways.
            if (bounds.Contains(camera.transform.position)) return true;
            for (int i = 0; i < 9; i++)
            {
                Vector3 point = i == 8 ? bounds.center : bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 view = camera.WorldToViewportPoint(point);
                if (view.z >= camera.nearClipPlane && view.z <= camera.farClipPlane && view.x >= 0f && view.x <= 1f && view.y >= 0f && view.y <= 1f)
                    return true;
            }
            return false;
        }
    }
}

namespace CullFactory.Behaviours.API
{
    // A camera's culling choices: SkipCulling leaves the scene as it is for it, DisableCulling shows the whole dungeon.
    public class CameraCullingOptions : MonoBehaviour
    {
        public bool SkipCulling { get; set; }
        public bool DisableCulling { get; set; }
    }
}
