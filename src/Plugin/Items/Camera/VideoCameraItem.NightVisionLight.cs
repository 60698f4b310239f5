/*
 * Drives a camera feed's night vision look and its lens occlusion. Each lit frame,
 * SetNightVisionLights builds a set of box spot lights and a point fill under the feed camera
 * once, then poses and dims them, switching off the local player's own night vision lights until
 * they are restored; UpdateNightVisionVolume separately enables or disables a volume based on
 * _nvAmount. DrawNightVision copies the feed into a mipmapped scene texture, runs the night vision
 * material over it with a history texture, writes the result back into the feed and copies it into
 * history; a throttled asynchronous readback of a low mip sets _nvRawSceneLuma. The occlusion half
 * probes a lazily parsed layer mask with overlaps, rays and sphere casts and slews
 * _occlusionProximity toward the sampled target. ReleaseNightVision tears down textures, lights
 * and volume together.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Operator;
using UnityEngine.SceneManagement;


namespace Operator;
internal sealed partial class VideoCameraItem : GrabbableObject
{
    // ------------------- Night vision colour volume ---------------------

    private void UpdateNightVisionVolume()
    {
        // When the feed volume option is off, this returns before anything else, so an existing
        // volume keeps whatever weight and enabled state it last had.
        if (!Constants.NightVision.UseFeedVolume) return;
        // Runs before the amount test, so the layer check also happens on frames where the effect
        // is off.
        CheckVolumeLayer();
        // At 0.001 or below, the volume is zeroed and disabled rather than destroyed, and nothing
        // is created while the amount stays that low.
        if (_nvAmount <= 0.001f)
        {
            if (_nvVolume != null)
            {
                _nvVolume.weight = 0f;
                _nvVolume.enabled = false;
            }
            return;
        }
        CreateNightVisionVolume();
        // Creation can fail; the volume is switched on only when both it and the exposure override
        // exist.
        if (_nvVolume == null || _nvExposure == null) return;
        ApplyVolumeLayer();
        _nvVolume.enabled = true;
        // The weight is always full while active; this method does not scale the volume by
        // _nvAmount.
        _nvVolume.weight = 1f;
    }

    /// <summary>
    /// Clears this instance's bit in _claimedVolumeLayers (layer 5 clears bit 0x20), then destroys
    /// the volume object, exposure override and profile. _nvVolumeLayer goes back to -1, so a
    /// second call leaves the mask alone.
    /// </summary>
    private void ReleaseNightVisionVolume()
    {
        if (_nvVolumeLayer >= 0) _claimedVolumeLayers &= ~(1 << _nvVolumeLayer);
        if (_nvVolume != null)
        {
            // Detaching the profile first leaves the volume without a reference to the profile
            // destroyed below.
            _nvVolume.sharedProfile = null;
            _nvVolume = null;
        }
        if (_nvVolumeGo != null)
        {
            Destroy(_nvVolumeGo);
            _nvVolumeGo = null;
        }
        if (_nvExposure != null) { Destroy(_nvExposure); _nvExposure = null; }
        if (_nvVolumeProfile != null) { Destroy(_nvVolumeProfile); _nvVolumeProfile = null; }
        _nvVolumeLayer = -1;
    }

    // ------------------- Post-processing material + emitter ---------------------

    private bool LoadNvMaterial()
    {
        // The material loads once. A cached material returns true, and after a failed lookup
        // _nvShaderChecked makes every later call return false without searching or logging again.
        if (_nvMat != null) return true;
        if (_nvShaderChecked) return false;
        _nvShaderChecked = true;
        var nightVisionShader = AssetsLoader.LoadOptionalAsset<Shader>(Constants.Assets.NightVisionShaderName);
        if (nightVisionShader == null)
        {
            Plugin.Log.LogWarning("Night vision shader 'NightVision' is not found in bundle.");
            return false;
        }
        _nvMat = new Material(nightVisionShader)
        {
            name = "VC_NightVision"
        };
        return true;
    }

    /// <summary>
    /// Makes a disabled, shadowless HD light of the given shape as a child of the feed camera, on
    /// the camera's layer. Returns null when there is no camera, or when AddHDLight leaves no Light
    /// component; in that case the half-built object is destroyed.
    /// </summary>
    private Light CreateFeedLight(string name, HDLightTypeAndShape shape)
    {
        if (_camera == null) return null;
        var lightGo = new GameObject(name)
        {
            layer = _camera.gameObject.layer
        };
        // With worldPositionStays false, the new object sits at the camera's own position and
        // rotation.
        lightGo.transform.SetParent(_camera.transform, false);
        lightGo.AddHDLight(shape);
        var light = lightGo.GetComponent<Light>();
        if (light == null)
        {
            Destroy(lightGo);
            return null;
        }
        light.shadows = LightShadows.None;
        light.useColorTemperature = false;
        // Lights start disabled; only SetNightVisionLights turns them on.
        light.enabled = false;
        return light;
    }

    // Dim the emitter as the cell drains: steady until 25%, then an unsteady
    // flicker that deepens toward 0.
    private float GetBatteryScale()
    {
        float charge = CurrentCharge();
        const float flickerThreshold = 0.25f;
        if (charge >= flickerThreshold) return 1f;
        // Maps charge 0..0.25 onto 0..1. The guard only protects the division and cannot trigger
        // with this fixed threshold.
        float chargeT = flickerThreshold > 0.0001f ? Mathf.Clamp01(charge / flickerThreshold) : 1f;
        // Example: at 12.5% charge chargeT is 0.5, so the base scale is halfway between
        // LowBatteryFloor and 1, and the flicker strength is half of LowBatteryFlicker. At 0% the
        // scale sits at the floor with full flicker.
        float scale = Mathf.Lerp(Constants.NightVision.LowBatteryFloor, 1f, chargeT);
        float flickerStrength = Constants.NightVision.LowBatteryFlicker * (1f - chargeT);
        // Perlin noise on a moving time coordinate gives a smooth value roughly in 0..1. A value
        // of 1 causes no dip, and lower values cut the scale by up to flickerStrength.
        float noise = Mathf.PerlinNoise(Time.time * 5.5f, 0.37f);
        scale *= 1f - ((1f - noise) * flickerStrength);
        return Mathf.Clamp01(scale);
    }

    // A wide box-shaped spot light (160 x 160 m, 52 m reach) aimed ahead of the lens.
    private static void ConfigureSlabLight(Light light)
    {
        // Sets both the built-in Light and the HD data. Each HD setter is wrapped on its own, so
        // one that throws does not stop the rest from being applied.
        light.type = LightType.Spot;
        light.range = Constants.NightVision.SlabRange;
        var additional = light.GetComponent<HDAdditionalLightData>();
        if (additional == null) return;
        try { additional.type = HDLightType.Spot; } catch { }
        try { additional.spotLightShape = SpotLightShape.Box; } catch { }
        try { additional.shapeWidth = Constants.NightVision.SlabCrossSection; } catch { }
        try { additional.shapeHeight = Constants.NightVision.SlabCrossSection; } catch { }
        try { additional.shapeRadius = 0f; } catch { }
        try { additional.applyRangeAttenuation = true; } catch { }
        try { additional.range = Constants.NightVision.SlabRange; } catch { }
        try { additional.fadeDistance = float.MaxValue; } catch { }
        try { additional.affectsVolumetric = false; } catch { }
        try { additional.affectDiffuse = true; } catch { }
        try { additional.affectSpecular = true; } catch { }
        try { additional.EnableShadows(false); } catch { }
        // The dimmer is set per frame in SetNightVisionLights.
        try { additional.SetIntensity(Constants.NightVision.SlabIntensity, LightUnit.Lux); } catch { }
        try { additional.lightDimmer = 0f; } catch { }
    }

    /// <summary>
    /// Candela value for the point fill, built from fixed terms. A distance d of 0.5 plus
    /// SlabBackset, divided by 52, gives reach; 1 - reach⁴ (floored at 0) is squared into a
    /// falloff. The inner term 2^NearLift - 1 gives 0 for NearLift 0, 1 for 1 and 3 for 2. The
    /// result is finally scaled by d² plus the taper squared (0.25 + 0.0225 = 0.2725). Once d plus
    /// SlabBackset reaches 52, the intensity is zero.
    /// </summary>
    private static float GetNearIntensity()
    {
        const float nearTaper = 0.15f;
        const float fillRange = 52f;
        const float d = 0.5f;
        float reach = (d + Constants.NightVision.SlabBackset) / fillRange;
        float weight = Mathf.Max(0f, 1f - (reach * reach * reach * reach));
        float fall = 0.99824005f * weight * weight;
        float innerCone = Mathf.Pow(2f, Constants.NightVision.NearLift) - 1f;
        return innerCone * fall * ((d * d) + (nearTaper * nearTaper));
    }

    /// <summary>
    /// Point fill set up the same way as the slabs, with each HD setter guarded alone, the
    /// intensity taken from GetNearIntensity in candela, and the dimmer at zero until lit.
    /// </summary>
    private static void ConfigureNearLight(Light light)
    {
        light.type = LightType.Point;
        light.range = Constants.NightVision.NearRange;
        var additional = light.GetComponent<HDAdditionalLightData>();
        if (additional == null) return;
        try { additional.type = HDLightType.Point; } catch { }
        try { additional.shapeRadius = Constants.NightVision.NearShapeRadius; } catch { }
        try { additional.applyRangeAttenuation = true; } catch { }
        try { additional.range = Constants.NightVision.NearRange; } catch { }
        try { additional.fadeDistance = float.MaxValue; } catch { }
        try { additional.affectsVolumetric = false; } catch { }
        try { additional.affectDiffuse = true; } catch { }
        try { additional.affectSpecular = true; } catch { }
        try { additional.EnableShadows(false); } catch { }
        try { additional.SetIntensity(GetNearIntensity(), LightUnit.Candela); } catch { }
        try { additional.lightDimmer = 0f; } catch { }
    }

    // The slab lights and the near point fill.
    private void CreateNightVisionEmitter()
    {
        // Builds once until ReleaseNightVisionEmitter clears _nvEmitterBuilt. One slab is made per
        // SlabYaws entry, and _nvSlabs and _nvSlabData are filled together so their indices line
        // up.
        if (_nvEmitterBuilt) return;
        if (_camera == null) return;
        float[] yaws = Constants.NightVision.SlabYaws;
        for (int i = 0; i < yaws.Length; i++)
        {
            var slab = CreateFeedLight($"VC_NightVisionSlab{i}", HDLightTypeAndShape.BoxSpot);
            if (slab == null)
            {
                // The release destroys any slabs built so far and clears the built flag, which is
                // why the flag is set again right after. It also restores player lights that
                // SetNightVisionLights suppressed just before calling this.
                ReleaseNightVisionEmitter();
                _nvEmitterBuilt = true; // don't retry every frame
                Plugin.Log.LogWarning("Could not build night mode emitter.");
                return;
            }
            ConfigureSlabLight(slab);
            _nvSlabs.Add(slab);
            // This entry is null when the light has no HD data; SetNightVisionLights checks for
            // that before setting the dimmer.
            _nvSlabData.Add(slab.GetComponent<HDAdditionalLightData>());
            slab.gameObject.SetActive(true); // SetNightVisionLights toggles .enabled
        }
        // A missing near fill is tolerated: the emitter still counts as built, with slabs only.
        var near = CreateFeedLight("VC_NightVisionNearFill", HDLightTypeAndShape.Point);
        if (near != null)
        {
            ConfigureNearLight(near);
            _nvNear = near;
            _nvNearData = near.GetComponent<HDAdditionalLightData>();
            near.gameObject.SetActive(true);
        }
        _nvEmitterBuilt = true;
    }

    // Horizontal aim direction turned by the yaw, with a fixed downward component.
    private static Vector3 SlabDirection(Vector3 forward, float yawDegrees, float downY)
    {
        // The yaw turns the forward vector flattened onto the ground plane. A camera looking
        // straight up or down has no horizontal part, so world forward is used instead. The
        // horizontal length sqrt(1 - downY²) keeps the result unit length. For example, downY 0.6
        // gives horizontal 0.8, so the direction is 0.8 along flat and 0.6 downward.
        var flat = new Vector3(forward.x, 0f, forward.z);
        if (flat.sqrMagnitude < 1e-6f) flat = Vector3.forward;
        flat = Quaternion.AngleAxis(yawDegrees, Vector3.up) * flat.normalized;
        float horizontal = Mathf.Sqrt(Mathf.Max(0f, 1f - (downY * downY)));
        return (flat * horizontal - Vector3.up * downY).normalized;
    }

    // Per frame while emitting: slabs sit 22 m behind the lens and look along
    // their direction; the near fill follows the camera transform.
    private void UpdateEmitterPose()
    {
        if (_camera == null) return;
        var tf = _camera.transform;
        Vector3 forward = tf.forward;
        Vector3 pos = tf.position;
        // The downward tilt follows camera pitch. Looking up (positive forward.y) lowers downY and
        // looking down raises it, scaled by SlabPitchFollow and clamped between the min and max.
        float downY = Mathf.Clamp(Constants.NightVision.SlabBaseDownY - forward.y * Constants.NightVision.SlabPitchFollow, Constants.NightVision.SlabMinDownY, Constants.NightVision.SlabMaxDownY);
        float[] yaws = Constants.NightVision.SlabYaws;
        // Bounded by both counts in case the slab list and the yaw array differ in length.
        for (int i = 0; i < _nvSlabs.Count && i < yaws.Length; i++)
        {
            var slab = _nvSlabs[i];
            if (slab == null) continue;
            Vector3 dir = SlabDirection(forward, yaws[i], downY);
            // Each slab is offset backward along its own aim, so the camera lies SlabBackset into
            // the light's path rather than at its start.
            slab.transform.SetPositionAndRotation(pos - dir * Constants.NightVision.SlabBackset,
                Quaternion.LookRotation(dir, Vector3.up));
        }
        // NearOffset is in camera-local space, and the fill takes the camera's rotation.
        if (_nvNear != null)
            _nvNear.transform.SetPositionAndRotation(
                tf.TransformPoint(Constants.NightVision.NearOffset), tf.rotation);
    }

    // The local player's own night vision lights are switched off while ours
    // shine, and switched back on in RestorePlayerLights.
    private void SuppressPlayerLights()
    {
        // Each light is saved only when nothing is saved yet and the light is enabled. Repeated
        // per-frame calls therefore keep the first reference, and a light that was already off is
        // never turned on later by RestorePlayerLights.
        var player = StartOfRound.Instance.localPlayerController;
        if (player == null) return;
        var vanillaNv = player.nightVision;
        if (_suppressedVanillaNv == null && vanillaNv != null && vanillaNv.enabled)
        {
            _suppressedVanillaNv = vanillaNv;
            vanillaNv.enabled = false;
        }
        var radarNv = player.nightVisionRadar;
        if (_suppressedRadarNv == null && radarNv != null && radarNv.enabled)
        {
            _suppressedRadarNv = radarNv;
            radarNv.enabled = false;
        }
    }

    /// <summary>
    /// Re-enables only what SuppressPlayerLights switched off, then clears the references, so a
    /// second call does nothing.
    /// </summary>
    private void RestorePlayerLights()
    {
        if (_suppressedVanillaNv != null)
        {
            _suppressedVanillaNv.enabled = true;
            _suppressedVanillaNv = null;
        }
        if (_suppressedRadarNv != null)
        {
            _suppressedRadarNv.enabled = true;
            _suppressedRadarNv = null;
        }
    }

    /// <summary>
    /// Destroys every slab and the near fill object, empties both lists so the emitter is rebuilt
    /// on the next lit frame, and hands the player's lights back.
    /// </summary>
    private void ReleaseNightVisionEmitter()
    {
        for (int i = 0; i < _nvSlabs.Count; i++)
            if (_nvSlabs[i] != null)
                Destroy(_nvSlabs[i].gameObject);
        _nvSlabs.Clear();
        _nvSlabData.Clear();
        if (_nvNear != null)
        {
            Destroy(_nvNear.gameObject);
            _nvNear = null;
            _nvNearData = null;
        }
        _nvEmitterBuilt = false;
        RestorePlayerLights();
    }

    /// <summary>
    /// With on true, this suppresses player lights, builds the emitter if needed, poses it, and
    /// gives slabs and fill one shared dimmer level. With on false, it disables the lights without
    /// destroying them and restores the player's lights.
    /// </summary>
    private void SetNightVisionLights(bool on)
    {
        if (on)
        {
            // An on request at 0.01 or below returns without touching anything, so lights keep
            // their current state; only the off branch turns them off.
            if (_nvAmount <= 0.01f)
                return;
            SuppressPlayerLights();
            CreateNightVisionEmitter();
            UpdateEmitterPose();
            float modeScale = _cameraMode.Value ? Constants.NightVision.SelfieGainMultiplier : 1f;
            // Example: with _cameraMode off, _nvAmount 0.8 and a battery scale of 1, the level is
            // 0.8. When _cameraMode is set, SelfieGainMultiplier scales it, and the product is
            // clamped to 1.
            float level = Mathf.Clamp01(modeScale * _nvAmount * GetBatteryScale());
            // Reads _nvSlabData at the slab's index, which relies on both lists being filled
            // together.
            for (int i = 0; i < _nvSlabs.Count; i++)
            {
                var data = _nvSlabData[i];
                if (data != null) try { data.lightDimmer = level; } catch { }
                if (_nvSlabs[i] != null) _nvSlabs[i].enabled = true;
            }
            if (_nvNear != null)
            {
                if (_nvNearData != null) try { _nvNearData.lightDimmer = level; } catch { }
                _nvNear.enabled = true;
            }
        }
        else
        {
            for (int i = 0; i < _nvSlabs.Count; i++)
                if (_nvSlabs[i] != null) _nvSlabs[i].enabled = false;
            if (_nvNear != null) _nvNear.enabled = false;
            RestorePlayerLights();
        }
    }

    // ------------------- Post-processing draw ---------------------

    private void ClearNightVisionHistory()
    {
        // Clears only colour, to black, then restores the previously active render target so later
        // rendering is not redirected here.
        if (_nvHistory == null) return;
        var prev = RenderTexture.active;
        RenderTexture.active = _nvHistory;
        GL.Clear(false, true, Color.black);
        RenderTexture.active = prev;
    }

    /// <summary>
    /// Does nothing while both _nvAmount and _nvBloom are at or below 0.001, and marks drawing as
    /// stopped so the next active frame resets history. A missing feed, material or texture returns
    /// early without changing that mark.
    /// </summary>
    internal void DrawNightVision()
    {
        if (_nvAmount <= 0.001f && _nvBloom <= 0.001f)
        {
            _nvWasDrawing = false;
            return;
        }
        if (_feedTexture == null) return;
        if (!LoadNvMaterial() || _nvMat == null) return;
        // Textures follow the feed size and are recreated when it changes.
        int w = _feedTexture.width;
        int h = _feedTexture.height;
        CreateNightVisionTextures(w, h);
        if (_nvSceneCopy == null || _nvHistory == null) return;

        // First enabled frame after a gap: reset the lag buffer so the image
        // doesn't ghost in from black.
        bool firstDrawFrame = !_nvWasDrawing;
        if (firstDrawFrame)
        {
            ClearNightVisionHistory();
            _nvWasDrawing = true;
        }

        // The scene copy is the pass's source: a shader pass cannot sample its
        // own target.
        Graphics.Blit(_feedTexture, _nvSceneCopy);
        // Mips are generated by hand because autoGenerateMips is off on this texture; the luma
        // readback reads one of these lower levels.
        _nvSceneCopy.GenerateMips();
        RequestNvSceneLuma();

        // Noise seed steps this many times per second.
        float eventRate = Mathf.Max(1f, Constants.NightVision.GrainFps);
        // Floor holds the seed fixed within each 1/rate interval. At a rate of 12, times from 0 to
        // just under 0.083 give seed 0, and the next step gives 1.7. The rate is never below 1.
        float eventSeed = Mathf.Floor(Time.time * eventRate) * 1.7f;
        _nvMat.SetTexture(NvHistoryTexId, _nvHistory);
        _nvMat.SetColor(NvTintId, Constants.NightVision.Tint);
        _nvMat.SetFloat(NvChannelHeadroomId, Constants.NightVision.ChannelHeadroom);
        _nvMat.SetFloat(NvDsnuId, Constants.NightVision.Dsnu);
        _nvMat.SetFloat(NvHotPixelRateId, Constants.NightVision.HotPixelRate);
        _nvMat.SetFloat(NvSmearLodId, Constants.NightVision.SmearLod);
        _nvMat.SetFloat(NvDarkLiftId, Constants.NightVision.DarkLift);
        _nvMat.SetFloat(NvToneKneeId, Constants.NightVision.ToneKnee);
        _nvMat.SetFloat(NvToneScaleId, Constants.NightVision.ToneScale);
        _nvMat.SetFloat(NvGrainAmountId, Constants.NightVision.GrainAmount);
        _nvMat.SetFloat(NvNoiseFloorId, Constants.NightVision.NoiseFloor);
        _nvMat.SetFloat(NvHaloStrengthId, Constants.NightVision.HaloStrength);
        _nvMat.SetFloat(NvHaloThresholdId, Constants.NightVision.HaloThreshold);
        _nvMat.SetFloat(NvHaloMipId, Constants.NightVision.HaloMip);
        _nvMat.SetFloat(NvSmearThresholdId, Constants.NightVision.SmearThreshold);
        _nvMat.SetFloat(NvSmearStrengthId, Constants.NightVision.SmearStrength);
        // A negative adapted luma means there is no estimate yet, so the target luma stands in and
        // the taper becomes 1.
        float luma = _nvAdaptedLuma >= 0f ? _nvAdaptedLuma : Constants.NightVision.AgcTargetLuma;
        // Example: luma at a quarter of the target gives taper sqrt(0.25) = 0.5, so the grain gain
        // lands halfway between the straining and quiet values. At or above the target, the quiet
        // value is used.
        float luminanceTaper = Mathf.Sqrt(Mathf.Clamp01(luma / Constants.NightVision.AgcTargetLuma));
        _nvMat.SetFloat(NvGrainGainId, Mathf.Lerp(Constants.NightVision.GrainGainStraining, Constants.NightVision.GrainGainQuiet, luminanceTaper));
        // Persistence is zero on the first frame, so the freshly cleared history contributes
        // nothing.
        _nvMat.SetFloat(NvPersistId, firstDrawFrame ? 0f : Constants.NightVision.Persistence);
        _nvMat.SetFloat(NvAmountId, _nvAmount);
        _nvMat.SetFloat(NvBloomEdgeId, _nvEdge);
        _nvMat.SetFloat(NvBloomAmountId, Mathf.Clamp01(_nvBloom));
        _nvMat.SetFloat(NvBloomStrengthId, Constants.NightVision.BloomStrength);
        _nvMat.SetFloat(NvBandWidthId, Constants.NightVision.BandWidth);
        _nvMat.SetFloat(NvBandDarkId, Constants.NightVision.BandDarkness);
        _nvMat.SetFloat(NvShakeId, _nvShake);
        _nvMat.SetFloat(NvSeedId, eventSeed);
        // The processed image overwrites the feed, and that final image becomes the history the
        // next frame blends with.
        Graphics.Blit(_nvSceneCopy, _feedTexture, _nvMat);
        Graphics.Blit(_feedTexture, _nvHistory);
    }

    /// <summary>
    /// Each texture is rebuilt on its own when missing or a different size, in the feed's format
    /// with no depth buffer. The old texture is released and destroyed first.
    /// </summary>
    private void CreateNightVisionTextures(int w, int h)
    {
        if (_nvSceneCopy == null || _nvSceneCopy.width != w || _nvSceneCopy.height != h)
        {
            if (_nvSceneCopy != null)
            {
                _nvSceneCopy.Release();
                Destroy(_nvSceneCopy);
            }
            _nvSceneCopy = new RenderTexture(w, h, 0, _feedTexture.format)
            {
                name = "VC_NightVisionSceneCopy"
            };
            _nvSceneCopy.wrapMode = TextureWrapMode.Clamp;
            _nvSceneCopy.filterMode = FilterMode.Trilinear;
            _nvSceneCopy.useMipMap = true;
            _nvSceneCopy.autoGenerateMips = false;
            _nvSceneCopy.Create();
            // Index of the smallest mip, floor(log2 of the larger side); for example, 512x256
            // gives 9.
            _nvSceneTopMip = Mathf.Max(0, Mathf.FloorToInt(Mathf.Log(Mathf.Max(w, h), 2f)));
        }
        if (_nvHistory == null || _nvHistory.width != w || _nvHistory.height != h)
        {
            if (_nvHistory != null)
            {
                _nvHistory.Release();
                Destroy(_nvHistory);
            }
            _nvHistory = new RenderTexture(w, h, 0, _feedTexture.format)
            {
                name = "VC_NightVisionHistory"
            };
            _nvHistory.wrapMode = TextureWrapMode.Clamp;
            _nvHistory.Create();
            // A new history starts black so it does not blend in uninitialised contents.
            ClearNightVisionHistory();
        }
    }

    // Scene brightness estimate: async GPU readback of a low mip, mixing the
    // mean luma with the frame's peak.
    private void RequestNvSceneLuma()
    {
        // At most one readback is in flight. A new one starts only after AgcSampleInterval of
        // unscaled time, so pausing or time scaling does not change the rate.
        if (!Constants.NightVision.AutoGain) return;
        if (!SystemInfo.supportsAsyncGPUReadback || _nvSceneCopy == null) return;
        if (_nvLumaReadbackPending) return;
        double now = Time.unscaledTimeAsDouble;
        if (now < _nvNextLumaTime) return;
        _nvNextLumaTime = now + Constants.NightVision.AgcSampleInterval;
        _nvLumaReadbackPending = true;
        // Reads the mip three levels above the smallest. With a top mip of 9, that is level 6: an
        // 8x4 image (32 pixels) for a 512x256 feed.
        AsyncGPUReadback.Request(_nvSceneCopy, Mathf.Max(0, _nvSceneTopMip - 3), TextureFormat.RGBA32, OnNvLumaReadback);
    }

    private void OnNvLumaReadback(AsyncGPUReadbackRequest req)
    {
        // The pending flag is cleared first, so errors and early returns still allow the next
        // request.
        _nvLumaReadbackPending = false;
        // this == null uses Unity's destroyed-object check, since the callback can arrive after
        // the component is gone.
        if (this == null || req.hasError) return;
        var pixels = req.GetData<Color32>(0);
        if (pixels.Length == 0) return;
        float sum = 0f;
        float peak = 0f;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 px = pixels[i];
            // Rec. 601 luma weights on 0..255 channel bytes, scaled to 0..1.
            float luma = (0.299f * px.r + 0.587f * px.g + 0.114f * px.b) / 255f;
            sum += luma;
            if (luma > peak) peak = luma;
        }
        float mean = sum / pixels.Length;
        const float meanWeight = 0.6f;
        // Example: mean 0.2 and peak 0.9 give 0.12 + 0.36 = 0.48, so a single bright spot lifts
        // the estimate well above the mean.
        _nvRawSceneLuma = mean * meanWeight + peak * (1f - meanWeight);
    }

    /// <summary>
    /// Full teardown: both render textures, the emitter lights with player lights restored, and the
    /// volume with its layer claim.
    /// </summary>
    private void ReleaseNightVision()
    {
        if (_nvSceneCopy != null)
        {
            _nvSceneCopy.Release();
            Destroy(_nvSceneCopy);
            _nvSceneCopy = null;
        }
        if (_nvHistory != null)
        {
            _nvHistory.Release();
            Destroy(_nvHistory);
            _nvHistory = null;
        }
        ReleaseNightVisionEmitter();
        ReleaseNightVisionVolume();
    }

    // ------------------- Lens occlusion ---------------------
    //
    // Probes that dim the feed when the lens is buried in, or blocked close by,
    // solid geometry.

    // Layers the occlusion probes test against.
    private int OcclusionMask
    {
        get
        {
            // Parsed once and cached, including a result of 0.
            if (_occlusionMaskParsed) return _occlusionMask;
            _occlusionMaskParsed = true;
            string layerNames = Constants.Visual.OcclusionLayerNames;
            string[] names = layerNames
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++) names[i] = names[i].Trim();
            // A setting that is empty or holds only commas gives mask 0, which
            // UpdateCameraOcclusion treats as nothing able to occlude. Names are trimmed, so
            // "Room, Default" yields "Room" and "Default".
            _occlusionMask = names.Length > 0 ? LayerMask.GetMask(names) : 0;
            return _occlusionMask;
        }
    }

    /// <summary>
    /// Drops proximity, target and the held near-plane state at once, with no slew.
    /// </summary>
    private void ResetOcclusion()
    {
        _occlusionProximity = 0f;
        _occlusionRawTarget = 0f;
        _nearPlaneHeld = false;
    }

    // Moves the published proximity toward the sampled target at a slew rate
    // that rises with the night vision amount.
    private void UpdateCameraOcclusion(bool sampleScene)
    {
        // The slew per second blends from 8 with night vision off to OcclusionNightVisionSlew at
        // full, times deltaTime; amount 0.5 with a value of 30 gives 19 per second. Probes run
        // only when sampleScene is true; otherwise proximity keeps easing toward the last target.
        var active = ActiveCamera;
        if (active == null) return;
        var heldCamera = playerHeldBy != null ? playerHeldBy.gameplayCamera : null;
        int mask = OcclusionMask;
        float camAmount = Mathf.Clamp01(_nvAmount);
        float slew = Mathf.Lerp(8f, Constants.Visual.OcclusionNightVisionSlew, camAmount) * Time.deltaTime;
        // Without night vision, the near-plane engage/release state is dropped.
        if (camAmount <= 0f) _nearPlaneHeld = false;

        // With no layers, nothing can occlude, so proximity eases back to zero.
        if (mask == 0)
        {
            _occlusionRawTarget = 0f;
            _occlusionProximity = Mathf.MoveTowards(_occlusionProximity, 0f, slew);
            return;
        }

        if (sampleScene)
        {
            // With a holder, the probe sweeps from the holder's gameplay camera toward the lens;
            // with none, only an overlap at the lens is tested.
            _occlusionRawTarget = heldCamera != null
                ? SampleOcclusionProximity(active, heldCamera.transform.position, mask)
                : SampleLensBuried(active, mask);
            if (camAmount > 0f)
            {
                // The dropped argument is true when no player holds the item.
                _nearPlaneHeld = IsLensBlocked(active, heldCamera == null, mask);
                if (_nearPlaneHeld)
                {
                    // A blocked lens in night mode jumps proximity straight up to the night vision
                    // amount, bypassing the slew, so the feed darkens at once but recovers
                    // gradually.
                    _occlusionRawTarget = Mathf.Max(_occlusionRawTarget, camAmount);
                    _occlusionProximity = Mathf.Max(_occlusionProximity, camAmount);
                }
            }
        }
        _occlusionProximity = Mathf.MoveTowards(_occlusionProximity, _occlusionRawTarget, slew);
    }

    // Without a holder, only a buried lens counts.
    private static float SampleLensBuried(Camera active, int mask)
    {
        return IsBuried(active.transform.position, Constants.Visual.OcclusionProbeRadius, mask)
            ? 1f : 0f;
    }

    // Everything off the interactable layer is solid. On it, vehicles never are;
    // plain colliders count when they render, and interact triggers only when
    // they are doors, entrances or animated objects.
    private static bool IsSolid(Collider collider)
    {
        // The interact layer index is looked up once and cached; -2 means it has not been looked
        // up yet, since NameToLayer returns -1 for an unknown name.
        if (collider == null) return false;
        if (_interactLayer == -2) _interactLayer = LayerMask.NameToLayer("InteractableObject");
        if (collider.gameObject.layer != _interactLayer) return true;
        if (collider.GetComponentInParent<VehicleController>() != null) return false;
        if (!collider.TryGetComponent<InteractTrigger>(out _)) return collider.TryGetComponent<Renderer>(out _);
        return collider.TryGetComponent<DoorLock>(out _)
            || collider.TryGetComponent<EntranceTeleport>(out _)
            || collider.TryGetComponent<TriggerPointToDoor>(out _)
            || collider.TryGetComponent<AnimatedObjectTrigger>(out _);
    }

    /// <summary>
    /// Results go into the _occlusionOverlaps buffer, so overlaps beyond its length are not seen;
    /// triggers are excluded by the query itself.
    /// </summary>
    private static bool IsBuried(Vector3 point, float radius, int mask)
    {
        int count = Physics.OverlapSphereNonAlloc(point, radius, _occlusionOverlaps, mask,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (IsSolid(_occlusionOverlaps[i])) return true;
        return false;
    }

    /// <summary>
    /// A zero-length line is never blocked. Every hit is checked, since RaycastNonAlloc returns
    /// hits in no particular order.
    /// </summary>
    private static bool IsLineBlocked(Vector3 from, Vector3 to, int mask)
    {
        Vector3 delta = to - from;
        float dist = delta.magnitude;
        if (dist < 0.0001f) return false;
        int count = Physics.RaycastNonAlloc(from, delta / dist, _occlusionHits, dist,
            mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
            if (IsSolid(_occlusionHits[i].collider)) return true;
        return false;
    }

    // Nearest solid sphere-cast hit; hits closer than 2 cm don't count.
    private static bool CastSolid(Vector3 origin, float radius, Vector3 dir, float distance,
        int mask, out RaycastHit nearest)
    {
        // Zero-distance hits, which Unity reports for shapes already overlapping at the start, are
        // skipped, and the nearest solid hit is kept. Returns false when nothing solid was hit or
        // the nearest lies within OcclusionSelfHitEpsilon, though nearest still holds that hit.
        nearest = default;
        float best = float.MaxValue;
        int count = Physics.SphereCastNonAlloc(origin, radius, dir, _occlusionHits,
            distance, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var hit = _occlusionHits[i];
            if (hit.distance <= 0f || hit.distance >= best) continue;
            if (!IsSolid(hit.collider)) continue;
            best = hit.distance;
            nearest = hit;
        }
        return best < float.MaxValue && best > Constants.Visual.OcclusionSelfHitEpsilon;
    }

    // Continuous proximity 0..1: a sphere cast from the holder's eye past the
    // lens measures how close the nearest solid surface sits beyond it; a
    // buried lens always reads 1.
    private float SampleOcclusionProximity(Camera active, Vector3 eye, int mask)
    {
        // The fade reach blends from OcclusionFadeDistance to OcclusionNightVisionOnset with the
        // night vision amount. The cast runs one unit past the lens, so blockDist is negative for
        // surfaces between eye and lens and positive beyond it.
        Vector3 pos = active.transform.position;
        float camAmount = Mathf.Clamp01(_nvAmount);
        float proximityDist = Mathf.Lerp(Constants.Visual.OcclusionFadeDistance, Constants.Visual.OcclusionNightVisionOnset, camAmount);
        float castRadius = Constants.Visual.OcclusionProbeRadius;
        float nearClip = active.nearClipPlane;
        float raw = 0f;
        Vector3 laneDelta = pos - eye;
        float laneDist = laneDelta.magnitude;
        if (laneDist > 0.0001f)
        {
            Vector3 laneDir = laneDelta / laneDist;
            if (CastSolid(eye, castRadius, laneDir, laneDist + 1f, mask, out var sweepHit))
            {
                // The hit's own gap to the lens.
                float blockDist = sweepHit.distance - laneDist;
                float clearDist = proximityDist;
                // In night mode, surfaces seen at a grazing angle count over a
                // shorter reach.
                if (camAmount > 0f)
                {
                    // facing is 1 for a surface squarely facing the lens and 0 at a grazing or
                    // back-facing angle. At full night vision, clearDist shrinks toward
                    // OcclusionGrazeFloor times itself for grazing hits, and blockDist is scaled
                    // by how squarely the normal meets the cast line.
                    float facing = Mathf.Clamp01(-Vector3.Dot(sweepHit.normal, active.transform.forward));
                    clearDist *= Mathf.Lerp(1f, Mathf.Lerp(Constants.Visual.OcclusionGrazeFloor, 1f, facing), camAmount);
                    blockDist *= Mathf.Lerp(1f, Mathf.Abs(Vector3.Dot(sweepHit.normal, laneDir)),
                        camAmount * facing);
                }
                // Example: blockDist 0.3, near clip 0.1 and clearDist 0.8 give 1 - 0.25 = 0.75.
                // Anything at or inside the near plane reads 1, and anything beyond nearClip plus
                // clearDist reads 0.
                raw = 1f - Mathf.Clamp01((blockDist - nearClip) / clearDist);
            }
        }
        // Guards against a NaN result, for example when clearDist and the numerator are both zero.
        if (float.IsNaN(raw)) raw = 0f;
        // A lens overlapping solid geometry reads fully occluded, whatever the cast found.
        if (raw < 1f && IsBuried(pos, castRadius, mask)) raw = 1f;
        return raw;
    }

    // Full proximity, a hit at the near plane, or (for a dropped camera outside
    // camera mode) a solid line from 0.78 m behind the lens hold the lens dark.
    private bool IsLensBlocked(Camera active, bool dropped, int mask)
    {
        // Checks run in order: a full target blocks at once; a local webcam stops there; then the
        // near-plane test runs; the line from behind the lens applies only when dropped and not in
        // camera mode.
        if (_occlusionRawTarget >= 0.999f)
            return true;
        if (IsLocalWebcam()) return false;

        // Separate engage and release margins apply depending on whether the lens is already held
        // dark, so the state does not toggle every frame when a surface sits right at one
        // threshold.
        float nearDistance = active.nearClipPlane + (_nearPlaneHeld ? Constants.Visual.OcclusionNearPlaneRelease : Constants.Visual.OcclusionNearPlaneEngage);
        if (HitsNearPlane(active, nearDistance, mask)) return true;
        if (!dropped || _cameraMode.Value) return false;
        var t = active.transform;
        return IsLineBlocked(t.position - t.forward * Constants.Visual.OcclusionDroppedReach, t.position, mask);
    }
}
