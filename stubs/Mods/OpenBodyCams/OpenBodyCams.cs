// Stand-in for OpenBodyCams (Zaggy1024): the main body cam, a camera on the local player's head drawn into a render texture that shows on a ship monitor (GeneralImprovements' second monitor when there is one, else its own), with its overlay.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using GeneralImprovements.API;
using OpenBodyCams.API;
using UnityEngine;

namespace OpenBodyCams
{
    [BepInPlugin("Zaggy1024.OpenBodyCams", "OpenBodyCams", "2.6.2")]
    [BepInDependency("ShaosilGaming.GeneralImprovements", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class OpenBodyCamsPlugin : BaseUnityPlugin
    {
        internal static OpenBodyCamsPlugin Instance;
        internal ConfigEntry<int> Width, Height;
        private StartOfRound builtFor;

        private void Awake()
        {
            Instance = this;
            Width = Config.Bind("Camera", "HorizontalResolution", 160, "The body cam's picture width.");
            Height = Config.Bind("Camera", "VerticalResolution", 120, "The body cam's picture height.");
        }

        private void LateUpdate()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round == builtFor || round.elevatorTransform == null) return;
            builtFor = round;
            var go = new GameObject("MainBodyCam");
            go.transform.SetParent(round.elevatorTransform, false);
            BodyCam.main = go.AddComponent<BodyCamComponent>();
        }
    }

    public class BodyCamComponent : MonoBehaviour
    {
        public Renderer MonitorRenderer;
        internal Material MonitorOnMaterial;
        internal Material MonitorOffMaterial;
        private int monitorSlot;
        // GeneralImprovements' monitor (a MonitorsAPI.MonitorInfo), typed loosely: that mod may not be installed.
        private object giMonitor;
        private Camera camera;
        private bool? shownOn;

        public event Action<RenderTexture> OnRenderTextureCreated;

        public Camera GetCamera() => camera;

        // On while it has a living player to follow.
        internal PlayerControllerB Target => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        private bool IsOn => Target != null && !Target.isPlayerDead;

        private void Start()
        {
            camera = new GameObject("BodyCamCamera").AddComponent<Camera>();
            camera.transform.SetParent(transform, false);
            camera.fieldOfView = 65f;
            MonitorOnMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "BodyCamMonitorOn" };
            MonitorOffMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "BodyCamMonitorOff", color = Color.black };
            CreateRenderTexture();
            OpenBodyCamsPlugin plugin = OpenBodyCamsPlugin.Instance;
            if (plugin != null)
            {
                plugin.Width.SettingChanged += OnResolutionChanged;
                plugin.Height.SettingChanged += OnResolutionChanged;
            }
            FindMonitor();
        }

        private void OnDestroy()
        {
            OpenBodyCamsPlugin plugin = OpenBodyCamsPlugin.Instance;
            if (plugin == null) return;
            plugin.Width.SettingChanged -= OnResolutionChanged;
            plugin.Height.SettingChanged -= OnResolutionChanged;
        }

        private void OnResolutionChanged(object sender, EventArgs e) => CreateRenderTexture();

        // A new picture at the set resolution; listeners hear of it after the on material shows it.
        private void CreateRenderTexture()
        {
            OpenBodyCamsPlugin plugin = OpenBodyCamsPlugin.Instance;
            var rt = new RenderTexture(plugin != null ? plugin.Width.Value : 160, plugin != null ? plugin.Height.Value : 120, 16) { name = "BodyCamTexture" };
            rt.Create();
            RenderTexture old = camera.targetTexture;
            camera.targetTexture = rt;
            MonitorOnMaterial.mainTexture = rt;
            MonitorOnMaterial.SetTexture("_UnlitColorMap", rt);
            if (old != null)
            {
                old.Release();
                Destroy(old);
            }
            OnRenderTextureCreated?.Invoke(rt);
        }

        // GeneralImprovements' second monitor when it has one, else a screen of its own beside the monitor wall; an overlay
        // with the target's name sits next to it.
        private void FindMonitor()
        {
            if (Chainloader.PluginInfos.ContainsKey("ShaosilGaming.GeneralImprovements")) TakeGiMonitor();
            if (giMonitor == null)
            {
                var holder = new GameObject("BodyCamMonitor").transform;
                holder.SetParent(transform.parent, false);
                holder.localPosition = new Vector3(-1.8f, 3f, 6f);
                var screen = new GameObject("BodyCamScreen", typeof(MeshRenderer));
                screen.transform.SetParent(holder, false);
                screen.GetComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, new Vector3(0.8f, 0.5f, 0f));
                MonitorRenderer = screen.GetComponent<MeshRenderer>();
                MonitorRenderer.sharedMaterial = MonitorOffMaterial;
                monitorSlot = 0;
            }
            var overlay = new GameObject("BodyCamOverlayMesh", typeof(MeshRenderer));
            overlay.transform.SetParent(MonitorRenderer.transform.parent, false);
            overlay.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "BodyCamOverlayMeshMaterial" };
        }

        // These two touch GeneralImprovements, so they run only when it is installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeGiMonitor()
        {
            MonitorsAPI.MonitorInfo monitor = MonitorsAPI.NumMonitorsActive >= 2 ? MonitorsAPI.GetMonitorAtIndex(1) : null;
            if (monitor == null) return;
            giMonitor = monitor;
            MonitorRenderer = monitor.MeshRenderer;
            monitorSlot = monitor.ScreenMaterialIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverwriteGiMonitor(Material material) => ((MonitorsAPI.MonitorInfo)giMonitor).OverwrittenMaterial = material;

        // The camera rides on the target's head; the screen changes when the target lives or dies.
        private void LateUpdate()
        {
            // The camera follows the local player in this stub, unlike OpenBodyCams, which films
            // the player that the ship's radar map is targeting.
            PlayerControllerB target = Target;
            camera.enabled = IsOn;
            if (target != null && target.gameplayCamera != null)
            {
                camera.transform.SetPositionAndRotation(target.gameplayCamera.transform.position, target.gameplayCamera.transform.rotation);
            }
            if (MonitorRenderer != null && shownOn != IsOn)
            {
                shownOn = IsOn;
                UpdateScreenMaterial();
            }
        }

        public void UpdateScreenMaterial() => SetMonitorMaterial(IsOn ? MonitorOnMaterial : MonitorOffMaterial);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMonitorMaterial(Material material)
        {
            if (MonitorRenderer == null) return;
            if (giMonitor != null) OverwriteGiMonitor(material);
            Material[] materials = MonitorRenderer.sharedMaterials;
            if (monitorSlot >= materials.Length) return;
            materials[monitorSlot] = material;
            MonitorRenderer.sharedMaterials = materials;
        }
    }
}

namespace OpenBodyCams.API
{
    public static class BodyCam
    {
        internal static BodyCamComponent main;

        public static BodyCamComponent MainBodyCam => main != null ? main : null;
    }
}
