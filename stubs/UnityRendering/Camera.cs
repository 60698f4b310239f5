// Stand-in for UnityEngine's Camera and UnityEngine.Rendering's RenderPipelineManager (Unity engine): a camera "renders" by filling its target with its background colour and raising the pipeline events; the view math is real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    /// <summary>
    /// RenderLoop attaches itself to the engine loop's render step once, when Camera is first used
    /// or a readback is queued. At that step it answers the queued readbacks and collects the
    /// active cameras sorted by depth. It then raises the context and camera events around each
    /// camera, and an HDAdditionalCameraData with a custom render draws in place of the background
    /// fill.
    /// </summary>
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        float? aspectOverride;

        static Camera() => RenderLoop.Hook();

        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;

        // With no target the camera draws to a 1920 x 1080 screen.
        public int pixelWidth => targetTexture != null ? targetTexture.width : 1920;
        public int pixelHeight => targetTexture != null ? targetTexture.height : 1080;
        public float aspect { get => aspectOverride ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => aspectOverride = value; }

        public static int allCamerasCount => RenderLoop.Active().Count;
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = RenderLoop.Active();
            int n = Math.Min(all.Count, cameras.Length);
            all.CopyTo(0, cameras, 0, n);
            return n;
        }

        public void Render() => RenderLoop.Render(new List<Camera> { this });

        // Viewport: (0,0) bottom left, (1,1) top right, z the distance along the view direction.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = p.z == 0f ? 1e-6f : p.z;
            return new Vector3(0.5f + p.x / (z * tan * aspect) * 0.5f, 0.5f + p.y / (z * tan) * 0.5f, p.z);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = transform.rotation * new Vector3((pos.x * 2f - 1f) * tan * aspect, (pos.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void BeginContext(ScriptableRenderContext c, List<Camera> cams) => beginContextRendering?.Invoke(c, cams);
        internal static void EndContext(ScriptableRenderContext c, List<Camera> cams) => endContextRendering?.Invoke(c, cams);
        internal static void BeginCamera(ScriptableRenderContext c, Camera cam) => beginCameraRendering?.Invoke(c, cam);
        internal static void EndCamera(ScriptableRenderContext c, Camera cam) => endCameraRendering?.Invoke(c, cam);
    }

    // The frame's render step: readbacks asked for last frame answer, then every enabled camera renders in depth order.
    internal static class RenderLoop
    {
        static bool hooked;
        static readonly List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.Render += OnRender;
        }

        static void OnRender()
        {
            CompleteReadbacks(true);
            var cams = Active();
            if (cams.Count > 0) Render(cams);
        }

        internal static List<Camera> Active()
        {
            var list = new List<Camera>();
            foreach (var c in Object.FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) list.Add(c);
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            return list;
        }

        internal static void Render(List<Camera> cameras)
        {
            var context = new ScriptableRenderContext();
            RenderPipelineManager.BeginContext(context, cameras);
            foreach (var cam in cameras.ToArray())
            {
                if (cam == null) continue;
                RenderPipelineManager.BeginCamera(context, cam);
                var hd = cam.GetComponent<HDAdditionalCameraData>();
                if (hd != null && hd.hasCustomRender) hd.RunCustomRender(context, HDCamera.GetOrCreate(cam));
                else if (cam.targetTexture != null) { cam.targetTexture.Use(); cam.targetTexture.Fill(cam.backgroundColor); }
                RenderPipelineManager.EndCamera(context, cam);
            }
            RenderPipelineManager.EndContext(context, cameras);
        }

        internal static void Queue(AsyncGPUReadbackRequest request)
        {
            Hook();
            lock (pending) pending.Add(request);
        }

        // Answers the readbacks queued so far (at the frame's render step, or at once for WaitAllRequests).
        internal static void CompleteReadbacks(bool callbacks)
        {
            AsyncGPUReadbackRequest[] due;
            lock (pending) { due = pending.ToArray(); if (callbacks) pending.Clear(); }
            foreach (var r in due)
            {
                if (!callbacks) { r.WaitForCompletion(); continue; }
                try { r.Finish(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
