/*
 * Optional integrations with other BepInEx plugins, all found by reflection and left inactive when
 * a plugin or member is missing. The body-cam bridge resolves the main body cam and its monitor
 * material. TryBind shows a given RenderTexture there with neutral colors and Restore puts the
 * saved colors and live texture back, while ClaimScreen and ReleaseScreen install a Harmony prefix
 * that blocks monitor-material changes on a claimed renderer and hide its overlay mesh. A storage
 * patch makes a held camcorder keep its active take before a cupboard stores it, and the sound
 * bridge reads the clip a sound-replacement plugin really plays. SoftDependency provides the
 * plugin check and type search they share.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Operator.Cassette;
using Operator.Recording;
using UnityEngine;

namespace Operator.Compat
{
    /// <summary>
    /// All state is static and shared: one bound material, component and texture at a time, and one
    /// hidden overlay; reflection lookups happen once in Init, reached directly or through
    /// Available.
    /// </summary>
    internal static class OpenBodyCamsCompat
    {
        private const string Guid = "Zaggy1024.OpenBodyCams";

        /// <summary>
        /// Set before the lookups run, so a failed Init is not retried later.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True only when both the MainBodyCam property and the MonitorOnMaterial field were found;
        /// the other cached members may still be null and are checked where used.
        /// </summary>
        private static bool _available;
        private static PropertyInfo _mainBodyCamProp;
        private static FieldInfo _monitorOnMaterialField;
        private static MethodInfo _getCamera;
        private static EventInfo _onRenderTextureCreated;
        private static FieldInfo _monitorRendererField;
        private static MethodInfo _setMonitorMaterial;
        private static MethodInfo _updateScreenMaterial;
        /// <summary>
        /// Together with _patchFailed, this makes TryPatchScreen one-shot: after one success or one
        /// exception it reports that outcome without patching again.
        /// </summary>
        private static bool _guardPatched;
        private static bool _patchFailed;

        /// <summary>
        /// Emissive colors captured by SaveOriginalColors, keyed by shader property name; only
        /// properties the material had are stored, and Restore clears the map.
        /// </summary>
        private static readonly Dictionary<string, Color> _boundEmissiveColors = new Dictionary<string, Color>();
        private static Color _boundBaseColor = Color.white;
        private static object _boundComponent;
        private static Material _boundMaterial;
        /// <summary>
        /// Texture the bound material should show; OnObcRtCreated reapplies it whenever the
        /// component raises its render-texture event.
        /// </summary>
        private static RenderTexture _ourRt;
        /// <summary>
        /// Kept so the exact delegate can be removed from the same component later.
        /// </summary>
        private static Delegate _rtCreatedHandler;
        /// <summary>
        /// Overlay currently forced off; _overlayWasHidden holds its forceRenderingOff value from
        /// before, which ShowOverlay writes back.
        /// </summary>
        private static Renderer _hiddenOverlay;
        private static bool _overlayWasHidden;

        /// <summary>
        /// While this renderer is the main body cam's MonitorRenderer, the Harmony prefix skips
        /// SetMonitorMaterial.
        /// </summary>
        internal static Renderer SuppressedRenderer { get; private set; }

        /// <summary>
        /// Runs Init lazily on first read.
        /// </summary>
        internal static bool Available
        {
            get
            {
                Init();
                return _available;
            }
        }


        /// <summary>
        /// Keeps at most one overlay hidden: the same overlay again is a no-op, while a different
        /// or missing one first restores the previously hidden overlay.
        /// </summary>
        private static void HideOverlay(Renderer owned)
        {
            Renderer overlay = FindOverlay(owned);
            if (overlay == _hiddenOverlay)
            {
                return;
            }
            ShowOverlay();
            if (overlay == null)
            {
                return;
            }
            // The earlier flag is saved so restoring does not switch on an overlay that was
            // already forced off.
            _overlayWasHidden = overlay.forceRenderingOff;
            overlay.forceRenderingOff = true;
            _hiddenOverlay = overlay;
        }

        /// <summary>
        /// The field is cleared before the restore, so an exception from the setter still leaves no
        /// stale reference behind.
        /// </summary>
        private static void ShowOverlay()
        {
            Renderer overlay = _hiddenOverlay;
            _hiddenOverlay = null;
            if (overlay == null)
            {
                return;
            }
            try { overlay.forceRenderingOff = _overlayWasHidden; }
            catch (Exception e) { Plugin.Log.LogDebug("Could not restore OpenBodyCams overlay: " + e.Message); }
        }

        /// <summary>
        /// Searches only siblings of the owned renderer and returns the first other renderer whose
        /// GameObject name or shared material name starts with the overlay prefix; a renderer
        /// without a parent has no overlay.
        /// </summary>
        private static Renderer FindOverlay(Renderer owned)
        {
            Transform parent = owned.transform.parent;
            if (parent == null)
            {
                return null;
            }
            for (int i = 0; i < parent.childCount; i++)
            {
                Renderer candidate = parent.GetChild(i).GetComponent<Renderer>();
                if (candidate == null || candidate == owned)
                {
                    continue;
                }
                Material material = candidate.sharedMaterial;
                bool isOverlay = candidate.gameObject.name.StartsWith("BodyCamOverlayMesh", StringComparison.Ordinal)
                                 || (material != null && material.name.StartsWith(
                                     "BodyCamOverlayMeshMaterial", StringComparison.Ordinal));
                if (isOverlay)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Nothing is claimed unless the guard patch is in place, so SuppressedRenderer is never
        /// set while SetMonitorMaterial could still override the screen.
        /// </summary>
        internal static void ClaimScreen(Renderer renderer)
        {
            Init();
            if (!_available || renderer == null)
            {
                return;
            }
            if (!TryPatchScreen())
            {
                return;
            }
            SuppressedRenderer = renderer;
            HideOverlay(renderer);
        }

        /// <summary>
        /// True only when the claimed renderer is the very MonitorRenderer of the current main body
        /// cam; any missing piece or reflection error gives false.
        /// </summary>
        internal static bool TookBodyCamScreen
        {
            get
            {
                Renderer renderer = SuppressedRenderer;
                if (renderer == null || _monitorRendererField == null)
                {
                    return false;
                }
                object cam = MainBodyCam();
                if (cam == null)
                {
                    return false;
                }
                try { return _monitorRendererField.GetValue(cam) as Renderer == renderer; }
                catch { return false; }
            }
        }

        /// <summary>
        /// The overlay is restored even when nothing was claimed; after the claim is cleared,
        /// UpdateScreenMaterial is invoked so the body cam redraws the monitor the prefix had been
        /// blocking.
        /// </summary>
        internal static void ReleaseScreen()
        {
            ShowOverlay();
            if (SuppressedRenderer == null)
            {
                return;
            }
            SuppressedRenderer = null;

            if (_updateScreenMaterial == null)
            {
                return;
            }
            try
            {
                object cam = _mainBodyCamProp?.GetValue(null);
                if (cam != null)
                {
                    _updateScreenMaterial.Invoke(cam, null);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Failed to update OpenBodyCams screen: " + e.Message); }
        }

        /// <summary>
        /// Without SetMonitorMaterial(Material) or MonitorRenderer it returns false on every call
        /// but does not record a failure.
        /// </summary>
        private static bool TryPatchScreen()
        {
            if (_guardPatched) return true;
            if (_patchFailed) return false;
            if (_setMonitorMaterial == null || _monitorRendererField == null)
            {
                return false;
            }
            try
            {
                var harmony = new HarmonyLib.Harmony("Zaggy1024.OpenBodyCams.operatorscreenguard");
                harmony.Patch(_setMonitorMaterial,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(OpenBodyCamsCompat), nameof(SkipWhileOperatorOwnsScreen)));
                _guardPatched = true;
                Plugin.Log.LogInfo("Patched OpenBodyCams.");
                return true;
            }
            catch (Exception e) { _patchFailed = true; Plugin.Log.LogWarning("Failed to patch OBC: " + e.Message); return false; }
        }

        /// <summary>
        /// Harmony prefix whose false return skips the original SetMonitorMaterial; it skips only
        /// when this component's MonitorRenderer is the claimed renderer, and otherwise, or on a
        /// reflection error, the original runs.
        /// </summary>
        private static bool SkipWhileOperatorOwnsScreen(object __instance)
        {
            Renderer ours = SuppressedRenderer;
            if (ours == null || _monitorRendererField == null)
            {
                return true;
            }
            try { return !(_monitorRendererField.GetValue(__instance) as Renderer == ours); }
            catch { return true; }
        }

        /// <summary>
        /// Resolves the API type that exposes the static MainBodyCam and the component type, then
        /// caches members by name; any exception leaves the bridge unavailable.
        /// </summary>
        private static void Init()
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            try
            {
                Type bodyCamPointType = SoftDependency.FindType(Guid, "OpenBodyCams.API.BodyCam");
                Type camType = SoftDependency.FindType(Guid, "OpenBodyCams.BodyCamComponent");
                if (bodyCamPointType == null || camType == null)
                {
                    return;
                }
                _mainBodyCamProp = bodyCamPointType.GetProperty("MainBodyCam", BindingFlags.Public | BindingFlags.Static);
                _monitorOnMaterialField = camType.GetField("MonitorOnMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
                _getCamera = camType.GetMethod("GetCamera", BindingFlags.Instance | BindingFlags.Public);
                _onRenderTextureCreated = camType.GetEvent("OnRenderTextureCreated", BindingFlags.Instance | BindingFlags.Public);
                _monitorRendererField = camType.GetField("MonitorRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Overloads are pinned: SetMonitorMaterial taking exactly one Material,
                // UpdateScreenMaterial taking no arguments.
                _setMonitorMaterial = camType.GetMethod("SetMonitorMaterial", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(Material) }, null);
                _updateScreenMaterial = camType.GetMethod("UpdateScreenMaterial", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null);
                _available = _mainBodyCamProp != null && _monitorOnMaterialField != null;
                if (_available) Plugin.Log.LogInfo("OpenBodyCams found.");
            }
            catch (Exception e)
            {
                _available = false;
                Plugin.Log.LogWarning("Failed to hook OBC monitor: " + e.Message);
            }
        }

        /// <summary>
        /// Null when the bridge is unavailable or the getter throws.
        /// </summary>
        private static object MainBodyCam()
        {
            if (!Available || _mainBodyCamProp == null)
            {
                return null;
            }
            try { return _mainBodyCamProp.GetValue(null); }
            catch { return null; }
        }

        /// <summary>
        /// Rebinding to a different material restores the old one first, while rebinding the same
        /// material keeps the colors saved on the first bind, so repeated calls never record the
        /// already whitened state as original.
        /// </summary>
        internal static bool TryBind(RenderTexture rt)
        {
            object cam = MainBodyCam();
            if (cam == null || _monitorOnMaterialField == null)
            {
                return false;
            }
            try
            {
                if (!(_monitorOnMaterialField.GetValue(cam) is Material mat))
                {
                    return false;
                }
                if (_boundMaterial != null && _boundMaterial != mat)
                {
                    Restore();
                }
                bool sameBinding = _boundMaterial == mat;
                // Drop the previous render texture hook before binding again
                if (_rtCreatedHandler != null)
                {
                    UnhookRtCreated();
                }
                if (!sameBinding)
                {
                    // Snapshot the material's base and emissive colors before we override them.
                    SaveOriginalColors(mat);
                }

                _boundComponent = cam;
                _boundMaterial = mat;
                _ourRt = rt;

                ScreenMaterial.ApplyTexture(mat, rt);
                // Clear any tint or emission so the recording shows neutral.
                mat.color = Color.white;
                foreach (string prop in ScreenMaterial.EmissiveColorProperties)
                {
                    if (mat.HasProperty(prop))
                    {
                        mat.SetColor(prop, Color.black);
                    }
                }

                // Hooked after the fields are set because the handler reads _boundMaterial and
                // _ourRt.
                HookRtCreated(cam);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Failed to show recording on OBC monitor: " + e.Message);
                // Any failure unwinds the binding, including a partly applied texture and colors.
                Restore();
                return false;
            }
        }

        /// <summary>
        /// With nothing bound it only clears state; the finally block resets the binding even if
        /// restoring throws, so the next TryBind starts fresh.
        /// </summary>
        internal static void Restore()
        {
            try
            {
                // Unhooking runs first, while _boundComponent still names the component the
                // handler was attached to.
                UnhookRtCreated();
                if (_boundMaterial != null)
                {
                    // Restore the material's saved color and emission state.
                    _boundMaterial.color = _boundBaseColor;
                    RestoreEmissiveColors(_boundMaterial);
                    // Restore texture using the cam's live RT if it can be read.
                    Texture liveTexture = null;
                    try
                    {
                        if (_boundComponent != null && _getCamera != null)
                        {
                            Camera camCam = _getCamera.Invoke(_boundComponent, null) as Camera;
                            liveTexture = camCam != null ? camCam.targetTexture : null;
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogDebug("Could not read live body cam texture: " + e.Message); }
                    // liveTexture stays null when the component, GetCamera or its camera cannot be
                    // read.
                    ScreenMaterial.RestoreTexture(_boundMaterial, liveTexture);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Failed to restore OpenBodyCams screen: " + e.Message);
            }
            finally
            {
                _boundComponent = null;
                _boundMaterial = null;
                _ourRt = null;
                _boundEmissiveColors.Clear();
            }
        }

        /// <summary>
        /// Only properties present on the material are recorded, so RestoreEmissiveColors writes
        /// back exactly those.
        /// </summary>
        private static void SaveOriginalColors(Material mat)
        {
            _boundBaseColor = mat.color;
            _boundEmissiveColors.Clear();
            foreach (string prop in ScreenMaterial.EmissiveColorProperties)
            {
                if (mat.HasProperty(prop))
                {
                    _boundEmissiveColors[prop] = mat.GetColor(prop);
                }
            }
        }

        private static void RestoreEmissiveColors(Material mat)
        {
            foreach (KeyValuePair<string, Color> kvp in _boundEmissiveColors)
            {
                if (mat.HasProperty(kvp.Key))
                {
                    mat.SetColor(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// On failure the stored delegate is reset, so UnhookRtCreated has nothing to remove.
        /// </summary>
        private static void HookRtCreated(object comp)
        {
            if (_onRenderTextureCreated == null) return;
            try
            {
                _rtCreatedHandler = new Action<RenderTexture>(OnObcRtCreated);
                _onRenderTextureCreated.AddEventHandler(comp, _rtCreatedHandler);
            }
            catch (Exception e) { _rtCreatedHandler = null; Plugin.Log.LogDebug("Failed to hook OpenBodyCams render texture event: " + e.Message); }
        }

        /// <summary>
        /// Needs _boundComponent to detach from; the handler field is cleared even when removal
        /// throws.
        /// </summary>
        private static void UnhookRtCreated()
        {
            if (_onRenderTextureCreated == null || _rtCreatedHandler == null || _boundComponent == null) return;
            try { _onRenderTextureCreated.RemoveEventHandler(_boundComponent, _rtCreatedHandler); }
            catch { /* best-effort cleanup */ }
            _rtCreatedHandler = null;
        }

        /// <summary>
        /// Ignores the texture passed by the event and reapplies ours with a white tint to the
        /// bound material.
        /// </summary>
        private static void OnObcRtCreated(RenderTexture _)
        {
            if (_boundMaterial != null && _ourRt != null)
            {
                ScreenMaterial.ApplyTexture(_boundMaterial, _ourRt);
                _boundMaterial.color = Color.white;
            }
        }
    }

    /// <summary>
    /// Prefixes the cupboard's StoreObject(PlayerControllerB) so a held camcorder keeps its active
    /// take before it is stored; nothing happens when that plugin is not loaded.
    /// </summary>
    internal static class SelfSortingStorageCompat
    {
        private const string Guid = "zigzag.SelfSortingStorage";

        /// <summary>
        /// A missing method or a patch exception is logged and leaves the cupboard unpatched.
        /// </summary>
        internal static void Init()
        {
            if (!SoftDependency.IsLoaded(Guid))
            {
                return;
            }
            try
            {
                Type cupboard = SoftDependency.FindType(Guid, "SelfSortingStorage.Cupboard.SmartCupboard");
                MethodInfo method = cupboard?.GetMethod(
                    "StoreObject", BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(PlayerControllerB) }, null);
                if (method == null)
                {
                    Plugin.Log.LogWarning("Could not find SSS store method.");
                    return;
                }
                var harmony = new HarmonyLib.Harmony("zigzag.SelfSortingStorage.operatorcamera");
                harmony.Patch(method, prefix: new HarmonyLib.HarmonyMethod(
                    typeof(SelfSortingStorageCompat), nameof(KeepTake)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Failed to patch SelfSortingStorage to keep camcorder takes: " + e.Message); }
        }

        /// <summary>
        /// Returns void, so the original StoreObject always runs afterwards; players mid-grab or
        /// holding nothing, and held items other than VideoCameraItem, are skipped.
        /// </summary>
        private static void KeepTake(PlayerControllerB player)
        {
            if (player == null || !player.isHoldingObject || player.isGrabbingObjectAnimation)
            {
                return;
            }
            var camera = player.currentlyHeldObjectServer as VideoCameraItem;
            if (camera == null)
            {
                return;
            }
            // Exceptions are caught and logged so the store still proceeds.
            try { camera.KeepActiveTake(); }
            catch (Exception e) { Plugin.Log.LogError($"Failed to keep camcorder take before storing it: {e}"); }
        }
    }

    internal static class SoftDependency
    {
        public static bool IsLoaded(string pluginGuid)
        {
            return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(pluginGuid);
        }

        /// <summary>
        /// Looks first in the assembly of the plugin's instance, then in every loaded assembly in
        /// order, returning the first match or null; a type outside the plugin's main assembly is
        /// found by the fallback.
        /// </summary>
        public static Type FindType(string pluginGuid, string typeName)
        {
            Type type = null;
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(pluginGuid, out BepInEx.PluginInfo info))
            {
                type = SafeGetType(info?.Instance?.GetType().Assembly, typeName);
            }
            if (type == null)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = SafeGetType(assembly, typeName);
                    if (type != null)
                    {
                        break;
                    }
                }
            }
            return type;
        }

        /// <summary>
        /// A null assembly or a throwing lookup gives null instead of an exception.
        /// </summary>
        private static Type SafeGetType(Assembly assembly, string typeName)
        {
            if (assembly == null)
            {
                return null;
            }
            try { return assembly.GetType(typeName); }
            catch { return null; }
        }
    }

    internal static class SoundApiCompat
    {
        private const string PluginGuid = "me.loaforc.soundapi";

        private static bool _initialized;
        private static MethodInfo _getOrCreate;
        private static MethodInfo _realClip;
        /// <summary>
        /// One argument array reused by every ClipOn call instead of allocating per call.
        /// </summary>
        private static readonly object[] _argument = new object[1];

        /// <summary>
        /// Falls back to source.clip when the plugin is absent, GetOrCreate returns null or
        /// RealClip is null; after any reflection exception both methods are cleared, so later
        /// calls go straight to source.clip.
        /// </summary>
        internal static AudioClip ClipOn(AudioSource source)
        {
            if (source == null)
            {
                return null;
            }
            if (!_initialized)
            {
                Init();
            }
            if (_getOrCreate == null || _realClip == null)
            {
                return source.clip;
            }
            try
            {
                _argument[0] = source;
                object data = _getOrCreate.Invoke(null, _argument);
                if (data == null)
                {
                    return source.clip;
                }
                return _realClip.Invoke(data, null) as AudioClip ?? source.clip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read sound replaced clip which is playing, falling back to games own. " + e.Message);
                _getOrCreate = null;
                _realClip = null;
                return source.clip;
            }
        }

        /// <summary>
        /// Runs once; if only one member resolves, both are cleared so ClipOn uses the plugin only
        /// when it has both.
        /// </summary>
        private static void Init()
        {
            _initialized = true;
            if (!SoftDependency.IsLoaded(PluginGuid))
            {
                return;
            }
            Type dataType = SoftDependency.FindType(PluginGuid, "loaforcsSoundAPI.Core.AudioSourceAdditionalData");
            if (dataType == null)
            {
                return;
            }
            _getOrCreate = dataType.GetMethod("GetOrCreate", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(AudioSource) }, null);
            _realClip = dataType.GetProperty("RealClip", BindingFlags.Instance | BindingFlags.Public)?.GetGetMethod();
            if (_getOrCreate == null || _realClip == null)
            {
                _getOrCreate = null;
                _realClip = null;
                Plugin.Log.LogWarning("Could not read clips replaced by loaforcsSoundAPI.");
                return;
            }
            Plugin.Log.LogInfo("Reading replaced sounds through loaforcSoundAPI.");
        }
    }
}
