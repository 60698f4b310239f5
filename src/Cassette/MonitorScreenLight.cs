/*
 * Drives a prefab HDRP light near a monitor so that its brightness and colour follow the picture.
 * Bind finds the anchor above the monitor, places the light there and saves its base intensity.
 * Update is called each frame by the playback code. It samples the screen texture's average colour
 * through a small mip and an async GPU readback, then smooths luma and colour over time. From
 * these it sets the light's intensity, colour and volumetric dimmer. Release destroys the light
 * and the probe after waiting for any pending readback.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Operator.Cassette
{
    /// <summary>
    /// Light that falls from the monitor onto everything around it while a
    /// recording is playing. It follows what is on the screen.
    /// </summary>
    internal static class MonitorScreenLight
    {
        /// <summary>
        /// These constants shape the brightness curve worked through in Update.
        /// </summary>
        private const float DisplayGamma = 0.75f;
        private const float WhiteLevel = 0.22f;
        /// <summary>
        /// Sets the minimum time between samples.
        /// </summary>
        private const float HoldTime = 0.08f;
        private const float IntensityMin = 0.25f;
        private const float IntensityMax = 3f;
        private const int ProbeSize = 64;
        /// <summary>
        /// Smoothing rate per second used in Update's exponential blend.
        /// </summary>
        private const float ChangeSpeed = 12f;
        private const string ScreenLightName = "OperatorScreenLight";

        private static bool _bound;
        private static GameObject? _screenLightGo;
        private static HDAdditionalLightData? _screenHd;
        private static Transform? _anchor;
        private static Color _ambient = Color.black;
        private static Color _ambientTarget = Color.black;
        /// <summary>
        /// The light's own colour with its temperature folded in, shown when luma is 0; the screen
        /// tint takes over as luma rises to LightDarkLumaThreshold.
        /// </summary>
        private static Color _backlight = Color.white;
        /// <summary>
        /// The prefab's own values, which each update scales.
        /// </summary>
        private static float _baseIntensity;
        private static float _baseVolumetric;
        private static RenderTexture? _screenRt;
        private static RenderTexture? _probeRt;
        /// <summary>
        /// True while a readback is in flight; only one runs at a time.
        /// </summary>
        private static bool _readbackPending;
        private static double _nextSampleTime;
        /// <summary>
        /// The readback sets _lumaTarget, and _luma eases toward it each frame.
        /// </summary>
        private static float _luma;
        private static float _lumaTarget;
        /// <summary>
        /// A new seed per bind, so each flicker pattern differs.
        /// </summary>
        private static float _noiseSeed;

        internal static void Bind(RenderTexture screenRt, int monitorIndex)
        {
            // Release first, so any earlier light, probe and pending readback are gone.
            Release();
            _screenRt = screenRt;
            _luma = _lumaTarget = 0f;
            _ambient = _ambientTarget = Color.black;
            _noiseSeed = UnityEngine.Random.value * 1000f;
            _nextSampleTime = 0d;
            CreateScreenLight(monitorIndex);
            // Bound only when the light exists, so without it Update returns at once and playback
            // carries on unaffected.
            _bound = _screenHd != null;
        }

        // The light prefab comes from the bundle. If it is missing the monitor
        // gets no glow, the recording still plays.
        private static void CreateScreenLight(int monitorIndex)
        {
            if (!ShipMonitors.TryGetScreenCenter(monitorIndex, out Vector3 screenCenter))
            {
                Plugin.Log.LogWarning($"Could not find screen of monitor {monitorIndex}, it gets no screen light.");
                return;
            }

            Transform monitorTransform = ShipMonitors.GetMonitorTransform(monitorIndex);
            Transform? anchor = FindAnchor(monitorTransform);

            if (anchor == null)
            {
                Plugin.Log.LogWarning($"Could not find the monitor wall, monitor gets no screen light.");
                return;
            }

            // If the light's intended spot lies more than ScreenLightMaxOffset from the screen
            // centre, no light is made.
            Vector3 target = anchor.TransformPoint(Constants.Monitor.ScreenLightLocalPosition);
            if (Vector3.Distance(target, screenCenter) > Constants.Monitor.ScreenLightMaxOffset)
            {
                Plugin.Log.LogWarning($"Monitor {monitorIndex} is not where screen light was placed, it gets no glow.");
                return;
            }

            GameObject? prefab = AssetsLoader.LoadOptionalAsset<GameObject>(ScreenLightName);
            if (prefab == null)
            {
                Plugin.Log.LogError($"{ScreenLightName} prefab is missing from bundle, monitor gets no glow.");
                return;
            }

            _anchor = anchor;
            // Instantiated without a parent; ApplyPose places it here and again on every update so
            // it keeps following the anchor.
            _screenLightGo = UnityEngine.Object.Instantiate(prefab);
            ApplyPose();

            HDAdditionalLightData? data = _screenLightGo.GetComponent<HDAdditionalLightData>();
            if (data == null)
            {
                UnityEngine.Object.Destroy(_screenLightGo);
                _screenLightGo = null;
                _anchor = null;
                return;
            }

            _baseIntensity = data.intensity;
            _baseVolumetric = data.volumetricDimmer;
            // Starts at 0 so the light stays dark until the first Update sets it.
            data.intensity = 0f;
            _screenHd = data;

            _backlight = BakeLightColor(_screenLightGo.GetComponent<Light>());
        }

        private static Transform? FindAnchor(Transform? from)
        {
            // The walk starts at the monitor itself and climbs through its parents, returning the
            // first transform with the anchor name.
            for (Transform? t = from; t != null; t = t.parent)
            {
                if (t.name == Constants.Monitor.ScreenLightAnchorName)
                {
                    return t;
                }
            }

            return null;
        }

        private static void ApplyPose()
        {
            if (_screenLightGo == null || _anchor == null)
            {
                return;
            }

            _screenLightGo.transform.SetPositionAndRotation(
                _anchor.TransformPoint(Constants.Monitor.ScreenLightLocalPosition),
                _anchor.rotation * Constants.Monitor.ScreenLightLocalRotation);
        }

        // Unity applies colorTemperature to the renderer, the component value
        // stays white. Fold it into color so the blend starts from the colour
        // the light really has.
        private static Color BakeLightColor(Light? light)
        {
            if (light == null)
            {
                return Color.white;
            }

            Color color = light.color;

            if (light.useColorTemperature)
            {
                // Multiplies channel by channel, so a white colour simply becomes the
                // temperature's RGB.
                Color temp = Mathf.CorrelatedColorTemperatureToRGB(light.colorTemperature);
                color = new Color(color.r * temp.r, color.g * temp.g, color.b * temp.b, 1f);
                // Turned off so the temperature is not applied again on top of the folded colour.
                light.useColorTemperature = false;
            }

            color.a = 1f;
            light.color = color;
            return color;
        }

        // The ambient we blend is a recording colour, often pure red or blue.
        // A real light cannot glow that bright. Saturation is what reads as
        // neon, push it down a long way before the light uses it.
        private static Color ToLightTint(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out _);
            // Hue is kept, saturation is capped and value is forced to 1, so brightness comes only
            // from intensity; pure red at cap s becomes (1, 1-s, 1-s).
            Color tint = Color.HSVToRGB(h, Mathf.Min(s, Constants.Monitor.LightMaxSaturation), 1f);
            tint.a = 1f;
            return tint;
        }

        internal static void Update()
        {
            if (!_bound || _screenRt == null)
            {
                return;
            }

            // This config value multiplies the whole brightness factor.
            float strength = VideoCameraConfig.MonitorScreenLightIntensity.Value;

            // At 0 the light is off and never sampled.
            if (strength <= 0f)
            {
                if (_screenHd != null)
                {
                    _screenHd.intensity = 0f;
                }

                return;
            }

            // The readback is asynchronous, so this frame blends toward targets set by an earlier
            // sample.
            SampleScreenLuma();

            // Framerate independent blend, otherwise speed depends on fps.
            float t = 1f - Mathf.Exp(-ChangeSpeed * Mathf.Max(0f, Time.deltaTime));
            _luma = Mathf.Lerp(_luma, _lumaTarget, t);
            _ambient = Color.Lerp(_ambient, _ambientTarget, t);

            // For example, luma 0.22 gives 1, luma 0.88 gives 4^0.75 or about 2.83, and luma 0
            // gives 0, which is clamped up to 0.25, all before strength.
            float factor = Mathf.Clamp(Mathf.Pow(_luma / WhiteLevel, DisplayGamma), IntensityMin, IntensityMax) * strength;

            UpdateScreenLight(factor);
        }

        private static void UpdateScreenLight(float factor)
        {
            if (_screenHd == null || _screenLightGo == null)
            {
                return;
            }

            // Unity's == null is also true for a destroyed anchor, so a light left without an
            // anchor is removed and Update stops.
            if (_anchor == null)
            {
                DestroyScreenLight();
                _bound = false;
                return;
            }

            ApplyPose();

            float blackness = Mathf.Clamp01(_luma / Constants.Monitor.LightDarkLumaThreshold);
            Color light = Color.Lerp(_backlight, ToLightTint(_ambient), blackness);

            // A slight noise so the glow is never perfectly steady.
            float wobble = (Mathf.PerlinNoise(_noiseSeed, Time.time * Constants.Monitor.LightFlickerSpeed) - 0.5f) * 2f;
            float intensity = _baseIntensity * factor * (1f + wobble * Constants.Monitor.LightFlickerAmount);

            _screenHd.color = light;
            _screenHd.intensity = intensity;

            // The volumetric share shrinks as the light gets brighter.
            _screenHd.volumetricDimmer = Mathf.Clamp01(_baseVolumetric / Mathf.Max(0.01f, factor));
        }

        internal static void Release()
        {
            DestroyScreenLight();
            _screenRt = null;
            _bound = false;
            _luma = _lumaTarget = 0f;

            // Blocks until the in-flight readback finishes, before the probe texture it reads is
            // destroyed.
            if (_readbackPending)
            {
                AsyncGPUReadback.WaitAllRequests();
            }
            _readbackPending = false;

            if (_probeRt != null)
            {
                _probeRt.Release();
                UnityEngine.Object.Destroy(_probeRt);
                _probeRt = null;
            }
        }

        private static void DestroyScreenLight()
        {
            _screenHd = null;
            _anchor = null;

            if (_screenLightGo == null)
            {
                return;
            }

            UnityEngine.Object.Destroy(_screenLightGo);
            _screenLightGo = null;
        }

        // The picture is box-averaged into a 64x64 probe with mipmaps and only
        // its smallest mip is read back, asynchronously.
        private static void SampleScreenLuma()
        {
            // Without async readback support the luma stays 0, so the light holds at IntensityMin
            // times strength.
            if (_screenRt == null || !SystemInfo.supportsAsyncGPUReadback)
            {
                return;
            }

            double now = Time.unscaledTimeAsDouble;
            if (now < _nextSampleTime)
            {
                return;
            }
            // The time advances even when a request is pending, so a skipped sample costs a full
            // HoldTime.
            _nextSampleTime = now + HoldTime;

            // The probe is created lazily; mips are not generated automatically, so GenerateMips
            // runs explicitly after each blit.
            if (_probeRt == null || !_probeRt.IsCreated())
            {
                _probeRt = new RenderTexture(ProbeSize, ProbeSize, 0, RenderTextureFormat.ARGB32)
                {
                    name = "OperatorMonitorProbe",
                    useMipMap = true,
                    autoGenerateMips = false,
                };
                _probeRt.Create();
            }

            // Request in flight, skip this sample.
            if (_readbackPending)
            {
                return;
            }

            // Scales the 640x360 screen down into the 64x64 probe, and the mips then average it
            // further.
            Graphics.Blit(_screenRt, _probeRt);
            _probeRt.GenerateMips();

            _readbackPending = true;
            // For a 64x64 texture the last mip is 1x1, the average of the whole picture.
            AsyncGPUReadback.Request(_probeRt, _probeRt.mipmapCount - 1, TextureFormat.RGBA32, OnLumaReadback);
        }

        private static void OnLumaReadback(AsyncGPUReadbackRequest req)
        {
            // Cleared first, so even a failed request lets the next sample go ahead.
            _readbackPending = false;

            if (req.hasError)
            {
                return;
            }

            NativeArray<Color32> pixels = req.GetData<Color32>();
            int count = pixels.Length;
            if (count == 0)
            {
                return;
            }

            // Mean colour of the smallest mip and its luminance
            // (0.2126R + 0.7152G + 0.0722B).
            long r = 0;
            long g = 0;
            long b = 0;

            for (int i = 0; i < count; i++)
            {
                r += pixels[i].r;
                g += pixels[i].g;
                b += pixels[i].b;
            }

            // For example, one pixel of (255,128,0) becomes (1, 0.502, 0) with luma of about
            // 0.572.
            Color ambientColor = new Color(r / (255f * count), g / (255f * count), b / (255f * count), 1f);
            _ambientTarget = ambientColor;
            _lumaTarget = 0.2126f * ambientColor.r + 0.7152f * ambientColor.g + 0.0722f * ambientColor.b;
        }
    }
}
