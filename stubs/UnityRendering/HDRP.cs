// Stand-in for Unity's High Definition Render Pipeline and SRP volumes (UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition): camera and light data, frame settings and volume profiles that hold their values.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    [Flags] public enum MaterialQuality { Low = 1, Medium = 2, High = 4 }

    public struct BitArray128
    {
        ulong low, high;

        public bool this[uint index]
        {
            get => ((index < 64 ? low >> (int)index : high >> (int)(index - 64)) & 1UL) != 0;
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64) low = value ? low | bit : low & ~bit;
                else high = value ? high | bit : high & ~bit;
            }
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public virtual T value { get; set; }
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => base.value; set => base.value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal void SetAllOverrides(bool state)
        {
            foreach (var f in GetType().GetFields())
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T _)) throw new InvalidOperationException("Component already exists in the volume");
            var c = ScriptableObject.CreateInstance<T>();
            c.SetAllOverrides(overrides);
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public float blendDistance;
        public VolumeProfile sharedProfile;
    }

    // What a camera's volumes add up to: the component of the highest-priority global volume it sees, else the defaults.
    public sealed class VolumeStack
    {
        readonly Camera camera;
        readonly Dictionary<Type, VolumeComponent> defaults = new Dictionary<Type, VolumeComponent>();

        internal VolumeStack(Camera camera) { this.camera = camera; }

        public T GetComponent<T>() where T : VolumeComponent
        {
            var hd = camera != null ? camera.GetComponent<HDAdditionalCameraData>() : null;
            int mask = hd != null ? hd.volumeLayerMask.value : 1;
            Volume best = null;
            T found = null;
            foreach (var v in Object.FindObjectsOfType<Volume>())
            {
                // Only global volumes count, and weight only has to be above zero. Unity's HDRP
                // also blends in local volumes by their blend distance and interpolates overridden
                // parameters by each volume's weight. This stub instead hands back one whole
                // component from a single volume.
                if (!v.isActiveAndEnabled || !v.isGlobal || v.weight <= 0f || (mask & (1 << v.gameObject.layer)) == 0) continue;
                // The found component is returned whole, including parameters whose overrideState
                // is false. In HDRP those parameters keep the default value instead.
                if (v.sharedProfile == null || !v.sharedProfile.TryGet(out T c) || !c.active) continue;
                if (best == null || v.priority >= best.priority) { best = v; found = c; }
            }
            if (found != null) return found;
            if (!defaults.TryGetValue(typeof(T), out var d) || d == null) defaults[typeof(T)] = d = ScriptableObject.CreateInstance<T>();
            return (T)d;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField
    {
        ShadowMaps, ContactShadows, SSR, SSAO, Volumetrics, ReprojectionForVolumetrics, SubsurfaceScattering,
        Distortion, Bloom, PaniniProjection, MSAAMode, MaximumLODLevel, MaximumLODLevelMode, MaterialQualityLevel
    }

    public enum MaximumLODLevelMode { FromQualitySettings, OffsetQualitySettings, OverrideQualitySettings }
    public enum MSAAMode { None, MSAA2X, MSAA4X, MSAA8X, FromHDRPAsset }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;
        public MaximumLODLevelMode maximumLODLevelMode;
        public int maximumLODLevel;
        public MaterialQuality materialQuality;
        public MSAAMode msaaMode;

        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;

        // A camera's defaults: every feature on.
        public static FrameSettings NewDefaultCamera()
        {
            var fs = new FrameSettings { materialQuality = MaterialQuality.High, msaaMode = MSAAMode.FromHDRPAsset };
            foreach (FrameSettingsField f in Enum.GetValues(typeof(FrameSettingsField))) fs.SetEnabled(f, true);
            return fs;
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public event Action<ScriptableRenderContext, HDCamera> customRender;
        public bool hasCustomRender => customRender != null;
        internal void RunCustomRender(ScriptableRenderContext context, HDCamera camera) => customRender?.Invoke(context, camera);

        public bool fullscreenPassthrough;
        public bool customRenderingSettings;
        public LayerMask volumeLayerMask = 1;
        public FrameSettings renderingPathCustomFrameSettings = FrameSettings.NewDefaultCamera();
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public sealed class HDCamera
    {
        static readonly Dictionary<Camera, HDCamera> cameras = new Dictionary<Camera, HDCamera>();

        public readonly Camera camera;
        public bool volumetricHistoryIsValid = true;
        public VolumeStack volumeStack { get; }

        HDCamera(Camera camera) { this.camera = camera; volumeStack = new VolumeStack(camera); }

        public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
        {
            // xrMultipassId is ignored, so every XR pass of a camera shares one HDCamera here.
            // HDRP keys its cameras by both camera and pass id.
            if (!cameras.TryGetValue(camera, out var hd)) cameras[camera] = hd = new HDCamera(camera);
            return hd;
        }

        // The defaults with the camera's custom settings laid over them where its override mask says so.
        public FrameSettings frameSettings
        {
            get
            {
                // HDRP starts from the default camera frame settings in its global settings and
                // trims them to what the pipeline asset supports. This stub starts with every
                // feature on and trims nothing.
                var fs = FrameSettings.NewDefaultCamera();
                var data = camera != null ? camera.GetComponent<HDAdditionalCameraData>() : null;
                if (data == null || !data.customRenderingSettings) return fs;
                var custom = data.renderingPathCustomFrameSettings;
                var mask = data.renderingPathCustomFrameSettingsOverrideMask.mask;
                foreach (FrameSettingsField f in Enum.GetValues(typeof(FrameSettingsField)))
                    if (mask[(uint)f]) fs.SetEnabled(f, custom.IsEnabled(f));
                if (mask[(uint)FrameSettingsField.MaximumLODLevelMode]) fs.maximumLODLevelMode = custom.maximumLODLevelMode;
                if (mask[(uint)FrameSettingsField.MaximumLODLevel]) fs.maximumLODLevel = custom.maximumLODLevel;
                if (mask[(uint)FrameSettingsField.MaterialQualityLevel]) fs.materialQuality = custom.materialQuality;
                if (mask[(uint)FrameSettingsField.MSAAMode]) fs.msaaMode = custom.msaaMode;
                return fs;
            }
        }
    }

    public enum HDLightType { Spot, Directional, Point, Area }
    public enum SpotLightShape { Cone, Pyramid, Box }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, RectangleArea, TubeArea, DiscArea }

    // Light settings HDRP keeps beside the Light; type, intensity, colour and range are the Light's own.
    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        float ownIntensity = 1f;
        Color ownColor = Color.white;
        float ownRange = 10f;
        Light Light => GetComponent<Light>();

        public float lightDimmer { get; set; } = 1f;
        public float volumetricDimmer { get; set; } = 1f;
        public bool affectsVolumetric { get; set; } = true;
        public bool affectDiffuse { get; set; } = true;
        public bool affectSpecular { get; set; } = true;
        public bool applyRangeAttenuation { get; set; } = true;
        public float fadeDistance { get; set; } = 10000f;
        public float shapeWidth { get; set; } = 0.5f;
        public float shapeHeight { get; set; } = 0.5f;
        public float shapeRadius { get; set; } = 0.025f;
        public SpotLightShape spotLightShape { get; set; }
        public bool enableSpotReflector { get; set; }
        public float innerSpotPercent { get; set; }
        /// <summary>
        /// Setting lightUnit here only stores the value. HDRP converts the light's current
        /// intensity into the new unit when the unit changes.
        /// </summary>
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;

        public HDLightType type
        {
            get => Light == null ? HDLightType.Point : Light.type switch
            {
                LightType.Spot => HDLightType.Spot, LightType.Directional => HDLightType.Directional,
                LightType.Point => HDLightType.Point, _ => HDLightType.Area
            };
            set
            {
                if (Light != null)
                    Light.type = value == HDLightType.Spot ? LightType.Spot : value == HDLightType.Directional ? LightType.Directional
                        : value == HDLightType.Point ? LightType.Point : LightType.Rectangle;
            }
        }

        public float intensity { get => Light != null ? Light.intensity : ownIntensity; set { if (Light != null) Light.intensity = value; else ownIntensity = value; } }
        public Color color { get => Light != null ? Light.color : ownColor; set { if (Light != null) Light.color = value; else ownColor = value; } }
        public float range { get => Light != null ? Light.range : ownRange; set { if (Light != null) Light.range = value; else ownRange = value; } }

        public void SetIntensity(float intensity) => this.intensity = intensity;
        public void SetIntensity(float intensity, LightUnit unit) { lightUnit = unit; this.intensity = intensity; }
        public void SetSpotAngle(float angle, float innerSpotPercent = 0f) { if (Light != null) Light.spotAngle = angle; this.innerSpotPercent = innerSpotPercent; }
        public void EnableShadows(bool enabled) { if (Light != null) Light.shadows = enabled ? LightShadows.Soft : LightShadows.None; }
    }

    public static class GameObjectExtension
    {
        // Adds a Light and its HD data, set to the given type and shape.
        public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        {
            if (gameObject.GetComponent<Light>() == null) gameObject.AddComponent<Light>();
            var data = gameObject.GetComponent<HDAdditionalLightData>() ?? gameObject.AddComponent<HDAdditionalLightData>();
            switch (lightTypeAndShape)
            {
                case HDLightTypeAndShape.Directional: data.type = HDLightType.Directional; break;
                case HDLightTypeAndShape.Point: data.type = HDLightType.Point; break;
                case HDLightTypeAndShape.BoxSpot: data.type = HDLightType.Spot; data.spotLightShape = SpotLightShape.Box; break;
                case HDLightTypeAndShape.PyramidSpot: data.type = HDLightType.Spot; data.spotLightShape = SpotLightShape.Pyramid; break;
                case HDLightTypeAndShape.ConeSpot: data.type = HDLightType.Spot; data.spotLightShape = SpotLightShape.Cone; break;
                // RectangleArea, TubeArea and DiscArea all end as the same area type with no shape
                // recorded, because this stub keeps no area shape. HDRP records which of the three
                // was asked for.
                default: data.type = HDLightType.Area; break;
            }
            return data;
        }
    }

    public enum ExposureMode { Fixed, Automatic, CurveMapping, UsePhysicalCamera, AutomaticHistogram }

    public sealed class ExposureModeParameter : VolumeParameter<ExposureMode>
    {
        public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
        public FloatParameter compensation = new FloatParameter(0f);
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public MinFloatParameter nearFocusEnd = new MinFloatParameter(4f, 0f);
    }

    public sealed class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public BoolParameter enableVolumetricFog = new BoolParameter(false);
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath;

        public LocalVolumetricFogArtistParameters(Color color, float meanFreePath) { albedo = color; this.meanFreePath = meanFreePath; }
    }

    public sealed class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters(Color.white, 10f);
    }
}
