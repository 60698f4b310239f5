/*
 * Renders the item's camera feed into a render texture owned by each item and shows that texture
 * on the item's screen material. The feed cameras stay disabled and are drawn by a direct
 * Camera.Render call. Around each render, shared scene state (HUD screen filters, the sky and sun
 * lights, weather, meteors, indoor fog, the scan pulse, the scan-vision light and the local
 * night-vision light) is saved into snapshots and muted, then restored in nested finally blocks.
 * RenderPendingFeed wraps RenderFeed: it resets accumulated history after long pauses, logs only
 * the first failure, and notifies the recorder's frame capture after each successful render. The
 * feed camera copies the holder's gameplay camera frame settings and culling mask, and it can move
 * between a front placement and a back mount. Input handlers are attached and detached through
 * guard flags.
 */
using Unity.Netcode;
using UnityEngine;
using Operator.Recording;
using UnityEngine.Video;
using Operator.Compat;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Profiling;
using GameNetcodeStuff;
using System;

namespace Operator
{
    internal sealed partial class VideoCameraItem : GrabbableObject
    {
        // Holds the HUD's screen filters at zero while the feed renders; true when one was on.
        private static bool SuppressHudFilters(out HudFilterState snapshot)
        {
            // HUDManager.Instance is dereferenced without a check, so this runs only while the HUD
            // exists. Each MuteFilter call reads the weight and zeroes it in one step, so the
            // snapshot holds the weights from before muting.
            HUDManager hud = HUDManager.Instance;
            snapshot = new HudFilterState(MuteFilter(hud.drunknessFilter), MuteFilter(hud.poisonFilter),
                MuteFilter(hud.insanityScreenFilter), MuteFilter(hud.flashbangScreenFilter),
                MuteFilter(hud.CadaverBloomFilter), MuteFilter(hud.underwaterScreenFilter));
            // Example: drunkness 0.3 and every other filter at 0 give a sum of 0.3 > 0, so the
            // method returns true and the caller later writes 0.3 back. When every filter was
            // already 0, it returns false and the restore is skipped because nothing changed.
            return snapshot.Drunkness + snapshot.Poison + snapshot.Insanity + snapshot.Flashbang
                + snapshot.CadaverBloom + snapshot.Underwater > 0f;
        }

        /// <summary>
        /// A missing filter is left alone and recorded as 0, which makes RestoreHudFilters write
        /// nothing meaningful for it.
        /// </summary>
        private static float MuteFilter(Volume? filter)
        {
            if (filter == null) return 0f;
            float weight = filter.weight;
            filter.weight = 0f;
            return weight;
        }

        /// <summary>
        /// Writes back every saved weight, including zeros for filters that were already off. A
        /// filter that is null at restore time is skipped.
        /// </summary>
        private static void RestoreHudFilters(in HudFilterState snapshot)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud.drunknessFilter != null) hud.drunknessFilter.weight = snapshot.Drunkness;
            if (hud.poisonFilter != null) hud.poisonFilter.weight = snapshot.Poison;
            if (hud.insanityScreenFilter != null) hud.insanityScreenFilter.weight = snapshot.Insanity;
            if (hud.flashbangScreenFilter != null) hud.flashbangScreenFilter.weight = snapshot.Flashbang;
            if (hud.CadaverBloomFilter != null) hud.CadaverBloomFilter.weight = snapshot.CadaverBloom;
            if (hud.underwaterScreenFilter != null) hud.underwaterScreenFilter.weight = snapshot.Underwater;
        }

        private static float GetVolumetricDimmer(HDAdditionalLightData data)
        {
            // A light that does not affect volumetrics reports 1, so the restore writes the default back.
            return data.affectsVolumetric ? data.volumetricDimmer : 1f;
        }

        /// <summary>
        /// Writes only when the light affects volumetrics, so the 1 that GetVolumetricDimmer stores
        /// for other lights is never written to them.
        /// </summary>
        private static void SetVolumetricDimmer(HDAdditionalLightData data, float value)
        {
            if (data.affectsVolumetric) data.volumetricDimmer = value;
        }

        /// <summary>
        /// The cached component is reused only while it sits on the same GameObject as the light
        /// passed in; otherwise GetComponent runs again and replaces the cache. A null light
        /// returns null and leaves the cache as it is.
        /// </summary>
        private HDAdditionalLightData? GetSunDirectData(Light? sunDirect)
        {
            if (sunDirect == null) return null;
            if (_sunDirectData != null && _sunDirectData.gameObject == sunDirect.gameObject) return _sunDirectData;
            return _sunDirectData = sunDirect.GetComponent<HDAdditionalLightData>();
        }

        /// <summary>
        /// Same caching rule as GetSunDirectData, kept in a separate field for the indirect sun.
        /// </summary>
        private HDAdditionalLightData? GetSunIndirectData(Light? sunIndirect)
        {
            if (sunIndirect == null) return null;
            if (_sunIndirectData != null && _sunIndirectData.gameObject == sunIndirect.gameObject) return _sunIndirectData;
            return _sunIndirectData = sunIndirect.GetComponent<HDAdditionalLightData>();
        }

        /// <summary>
        /// The sky changes only when the feed's inside state differs from the viewer's. When both
        /// are inside or both are outside, the method returns false and leaves the snapshot at its
        /// default.
        /// </summary>
        private bool SuppressSky(out SkyState snapshot)
        {
            snapshot = default;
            PlayerControllerB? viewer = GetViewer();
            if (viewer == null) return false;

            // Example: the feed is inside while the viewer is outside, so wantDark is true and the
            // sky is blacked out with the sun muted. With the feed outside and the viewer inside,
            // the sky is cleared and the sun lights are turned back on.
            bool wantDark = IsInside;
            if (wantDark == viewer.isInsideFactory) return false;

            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            Volume blackSky = round.blackSkyVolume;
            Light sunDirect = time.sunDirect;
            Light sunIndirect = time.sunIndirect;
            // Nothing to change when all three scene objects are missing.
            if (blackSky == null && sunDirect == null && sunIndirect == null) return false;

            HDAdditionalLightData? directData = GetSunDirectData(sunDirect);
            HDAdditionalLightData? indirectData = GetSunIndirectData(sunIndirect);
            // Every value is captured before any change. A missing HD component is recorded as -1
            // for the indirect dimmer and as (1, 1) for the direct light and volumetric dimmers,
            // and RestoreSky tests those values.
            snapshot = new SkyState(
                blackSky != null ? blackSky.weight : 0f,
                sunDirect != null && sunDirect.enabled,
                sunIndirect != null && sunIndirect.enabled,
                indirectData != null ? indirectData.lightDimmer : -1f,
                directData != null ? new Vector2(directData.lightDimmer, GetVolumetricDimmer(directData))
                    : Vector2.one,
                indirectData != null ? GetVolumetricDimmer(indirectData) : 1f);

            // Weight 1 makes the black-sky volume fully opaque and weight 0 turns it off.
            if (blackSky != null) blackSky.weight = wantDark ? 1f : 0f;
            if (wantDark)
            {
                // Dimming through the HD data is preferred. Only a light without HD data is
                // disabled, and the enabled flags saved above let RestoreSky re-enable it.
                if (directData != null) { directData.lightDimmer = 0f; SetVolumetricDimmer(directData, 0f); }
                else if (sunDirect != null) sunDirect.enabled = false;
                if (indirectData != null) { indirectData.lightDimmer = 0f; SetVolumetricDimmer(indirectData, 0f); }
                else if (sunIndirect != null) sunIndirect.enabled = false;
            }
            else
            {
                // Outdoors, both lights are turned on and the indirect dimmer is forced to 1. The
                // direct dimmer is left as it was.
                if (sunDirect != null && !sunDirect.enabled) sunDirect.enabled = true;
                if (sunIndirect != null && !sunIndirect.enabled) sunIndirect.enabled = true;
                if (indirectData != null) indirectData.lightDimmer = 1f;
            }
            // Returns true even when only some of the objects existed. RenderFeed ignores this
            // value and relies on the snapshot alone.
            return true;
        }

        private void RestoreSky(SkyState snapshot)
        {
            // RestoreSky returns early unless snapshot.Valid is set.
            if (!snapshot.Valid) return;
            StartOfRound round = StartOfRound.Instance;
            if (round.blackSkyVolume != null) round.blackSkyVolume.weight = snapshot.BlackSky;
            TimeOfDay time = TimeOfDay.Instance;
            HDAdditionalLightData? directData = GetSunDirectData(time.sunDirect);
            // This runs whenever the direct light has HD data now, so if it had none at snapshot
            // time the (1, 1) defaults are written.
            if (directData != null) { directData.lightDimmer = snapshot.DirectDimmers.x; SetVolumetricDimmer(directData, snapshot.DirectDimmers.y); }
            // Enabled flags are written only when they differ from the saved state.
            if (time.sunDirect != null && time.sunDirect.enabled != snapshot.SunDirect) time.sunDirect.enabled = snapshot.SunDirect;
            if (time.sunIndirect != null && time.sunIndirect.enabled != snapshot.SunIndirect) time.sunIndirect.enabled = snapshot.SunIndirect;
            // A negative SunDimmer means no indirect HD data was captured, so there is no saved
            // dimmer to write back.
            if (snapshot.SunDimmer >= 0f)
            {
                HDAdditionalLightData? indirectData = GetSunIndirectData(time.sunIndirect);
                if (indirectData != null)
                {
                    indirectData.lightDimmer = snapshot.SunDimmer;
                    SetVolumetricDimmer(indirectData, snapshot.IndirectVolumetric);
                }
            }
        }

        // After a long pause in rendering, drop the feed's accumulated state so the next frame
        // isn't resolved against stale history.
        private void ResumeAfterGap(double gap)
        {
            // These flags and timers are cleared on every gap passed in. The rain state is cleared
            // only for longer gaps.
            _nvWasDrawing = false;
            _rawAmbientReady = false;
            _rainRampLastTime = -1f;
            // gap is in unscaled seconds. Example: a 25 s pause resets the rain simulation and
            // wetness, while a 5 s pause keeps them.
            if (gap >= 20.0)
            {
                _rainSim.Reset();
                _rainWetness = 0f;
            }
            Camera? cam = ActiveCamera;
            // Marks HDRP's volumetric history as invalid for view 0 of the feed camera, so
            // volumetric fog is not reprojected from the frame drawn before the pause.
            if (cam != null) HDCamera.GetOrCreate(cam, 0).volumetricHistoryIsValid = false;
        }

        internal void RenderPendingFeed()
        {
            double now = Time.unscaledTimeAsDouble;
            double gap = now - _lastFeedTime;
            // Example: an allowance of 0.05 s and a frame delta of 0.016 s give a cadence of 0.05
            // s, so a pause counts as a gap once it exceeds 0.2 s.
            double cadence = Math.Max(_gapAllowance, Time.unscaledDeltaTime);
            if (gap > cadence * 4.0) ResumeAfterGap(gap);
            // The timestamp is updated before rendering, so a render that throws still advances
            // it.
            _lastFeedTime = now;
            try
            {
                bool rendered = RenderFeed();
                FrameCapture? capture = _recorder?.Capture;
                // The capture is told about a frame only when RenderFeed actually rendered one.
                if (rendered && capture != null)
                    capture.OnRendered();
            }
            catch (Exception exception)
            {
                // Only the first exception is logged. The flag is not reset here, so later
                // failures are swallowed without a message.
                if (_renderFeedFailureLogged) return;
                _renderFeedFailureLogged = true;
                Plugin.Log.LogError("Failed to render camera feed: " + exception);
            }
        }

        // Renders one frame of the feed. Callers own OnRendered and the cadence bookkeeping.
        internal bool RenderFeed()
        {
            Camera? cam = ActiveCamera;
            if (cam == null) return false;
            // An early return here happens before any scene state is touched, so nothing needs
            // restoring.
            if (!SetupCameraTarget()) return false;

            // Render() drives the feed cameras directly, so they stay disabled for the pipeline.
            if (cam.enabled) cam.enabled = false;
            if (_backCamera != null && _backCamera.enabled) _backCamera.enabled = false;

            Renderer? scan = GetScanEffect();
            // The scan pulse's previous forceRenderingOff value is kept, and the finally block
            // restores that value instead of forcing it to false.
            bool scanWasOff = scan != null && scan.forceRenderingOff;
            if (scan != null) scan.forceRenderingOff = true;

            // These locals are initialized before the try so the finally block can undo whatever
            // succeeded before an exception. Steps that never ran leave their flag false or their
            // snapshot at default, and their restore then does nothing.
            bool huds = false;
            bool weather = false;
            bool meteors = false;
            HudFilterState hudSnap = default;
            SkyState skySnap = default;
            IndoorFogState indoorFog = default;
            Light? playerLight = null;
            ScanLightState scanLight = default;
            SelfiePose selfiePose = default;
            try
            {
                selfiePose = MoveToHand();
                huds = SuppressHudFilters(out hudSnap);
                // The bool result is discarded; RestoreSky decides from the snapshot.
                SuppressSky(out skySnap);
                weather = SuppressFeedWeather();
                meteors = SuppressMeteorSprites();
                indoorFog = SuppressIndoorFog();
                scanLight = SuppressScanVisionLight();
                ShowHeldWeather();
                HideLensCover();
                SyncVolumeMask(cam);
                playerLight = HidePlayerLight();
                // One synchronous render with every suppression in place; the restores run
                // straight after it.
                cam.Render();
            }
            finally
            {
                // Nested finallys so a throwing restore doesn't skip the ones after it.
                try
                {
                    RestoreSky(skySnap);
                }
                finally
                {
                    try
                    {
                        RestoreIndoorFog(indoorFog);
                    }
                    finally
                    {
                        // Re-enables the night-vision light only if HidePlayerLight turned it off
                        // for this frame.
                        if (playerLight != null) playerLight.enabled = true;
                        ShowLensCover();
                        RestoreSelfiePose(selfiePose);
                        // Night-vision lights are switched off after every render, whatever state
                        // they were in.
                        SetNightVisionLights(false);
                        HideHeldWeather();
                        RestoreScanVisionLight(scanLight);
                        // The flags skip restores for the suppressions that reported they changed
                        // nothing.
                        if (meteors) RestoreMeteorSprites();
                        if (weather) RestoreFeedWeather();
                        if (huds) RestoreHudFilters(in hudSnap);
                        if (scan != null) scan.forceRenderingOff = scanWasOff;
                    }
                }
            }
            // This point is reached only when the render did not throw. An exception propagates
            // after the restores, skipping the OSD and leaving _feedFresh unchanged, and
            // RenderPendingFeed catches it.
            DrawFeedOsd();
            _feedFresh = true;
            return true;
        }

        private static Light? HidePlayerLight()
        {
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            Light? light = player != null ? player.nightVision : null;
            // A light that is missing or already off returns null, so the caller re-enables only a
            // light it actually turned off.
            if (light == null || !light.enabled) return null;
            light.enabled = false;
            return light;
        }

        // Mutes the scan-vision light for the feed: through its dimmer when it has HD light data,
        // otherwise by disabling it.
        private ScanLightState SuppressScanVisionLight()
        {
            ScanLightState state = default;
            Light? light = BetterScanVisionCompat.GetScanLight();
            // A missing or disabled light returns the default state, and its restore then writes
            // nothing.
            if (light == null || !light.enabled) return state;

            HDAdditionalLightData? data = light.GetComponent<HDAdditionalLightData>();
            if (data != null)
            {
                float saved = data.lightDimmer;
                if (saved <= 0f) return state; // already at zero: nothing to mute or restore
                state.Data = data;
                state.Dimmer = saved;
                data.lightDimmer = 0f;
                return state;
            }
            // With no HD data, the light itself is disabled and kept as Fallback so it can be
            // re-enabled.
            state.Fallback = light;
            light.enabled = false;
            return state;
        }

        private void RestoreScanVisionLight(ScanLightState state)
        {
            // SuppressScanVisionLight sets at most one of Data and Fallback, so only one branch
            // applies.
            if (state.Data != null) state.Data.lightDimmer = state.Dimmer;
            else if (state.Fallback != null) state.Fallback.enabled = true;
        }

        // Layers the feed never renders: scan nodes, line-of-sight helpers, the radar map,
        // the helmet visor and UI.
        private int ExcludeMask
        {
            get
            {
                // Parsed lazily once, and a result of 0 is cached too. Example: "A, B" splits into
                // "A" and " B", is trimmed to "A" and "B", and those names become the layer mask.
                if (_excludeMaskParsed) return _excludeMask;
                _excludeMaskParsed = true;
                string[] names = Constants.Visual.PreviewExcludeLayerNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < names.Length; i++) names[i] = names[i].Trim();
                _excludeMask = names.Length > 0 ? LayerMask.GetMask(names) : 0;
                return _excludeMask;
            }
        }

        // Copies the local player's camera settings into the feed camera.
        private void MirrorPlayerCamera(bool forceAll = false)
        {
            // Unity's overloaded equality makes this true for a destroyed component, not just a
            // null reference.
            if (this == null) return;
            Camera? playerCamera = playerHeldBy?.gameplayCamera;
            if (playerCamera == null) return;

            FeedRenderQuality wanted = VideoCameraConfig.RenderQuality.Value;
            // Frame settings are copied on the first successful try and again whenever the
            // configured quality changes. If the front camera copy fails, nothing is recorded and
            // the next call retries. The back camera's copy result is not checked.
            bool qualityChanged = !_frameSettingsCopied || wanted != _appliedFeedQuality;
            if (qualityChanged && CopyFrameSettings(_camera))
            {
                CopyFrameSettings(_backCamera);
                _frameSettingsCopied = true;
                _appliedFeedQuality = wanted;
            }

            // Clearing the cached mask forces MirrorTo to write, because the mask it builds always
            // has bit 31 set and so never equals 0.
            if (forceAll) _lastCullingMask = 0;
            // Only the front feed camera has its culling mask mirrored here.
            MirrorTo(_camera, playerCamera, ref _lastCullingMask);
        }

        // Applies the player's culling mask, minus the excluded layers, to a feed camera.
        private void MirrorTo(Camera target, Camera playerCamera, ref int lastMask)
        {
            if (target == null) return;
            // Example: a player mask of 0b1011 with an excluded mask of 0b0010 gives 0b1001.
            int mask = playerCamera.cullingMask & ~ExcludeMask;
            // Never leave the feed with an empty mask.
            if (mask == 0) mask = playerCamera.cullingMask;
            // The back lens sees the holder, so their third-person model is rendered too.
            if (_cameraMode.Value && playerHeldBy != null && playerHeldBy.thisPlayerModel != null)
                mask |= 1 << playerHeldBy.thisPlayerModel.gameObject.layer;

            // int.MinValue is bit 31, so layer 31 is always rendered. This also keeps the mask
            // from ever being 0.
            mask |= int.MinValue;
            // Only write the culling mask when it changes.
            if (mask != lastMask)
            {
                target.cullingMask = mask;
                lastMask = mask;
            }
        }

        private bool SetupCameraTarget()
        {
            if (_camera == null) return false;
            // The texture is created lazily on first use and assigned only when it differs from
            // the current target. Once _camera exists, this always returns true.
            RenderTexture feedTexture = GetFeedTexture();
            if (_camera.targetTexture != feedTexture) _camera.targetTexture = feedTexture;
            return true;
        }

        // Gives the feed camera the local volume mask, minus the claimed volume layers and plus the
        // night-vision volume layer.
        private void SyncVolumeMask(Camera feed)
        {
            // Without a local mask, the feed's volume mask is left unchanged.
            if (!TryGetLocalMask(out int mask)) return;
            // The cached HD camera data is fetched again whenever the feed camera's GameObject
            // changes.
            if (_feedHd == null || _feedHd.gameObject != feed.gameObject)
                _feedHd = feed.GetComponent<HDAdditionalCameraData>();
            if (_feedHd == null) return;

            // Example: a local mask of 0b1110, claimed layers 0b0100 and night-vision layer 0 give
            // (0b1010) | 0b0001 = 0b1011. A negative night-vision layer adds nothing.
            int desired = (mask & ~_claimedVolumeLayers)
                        | (_nvVolumeLayer >= 0 ? 1 << _nvVolumeLayer : 0);
            if (_feedHd.volumeLayerMask.value != desired) _feedHd.volumeLayerMask = desired;
        }

        // Disables one frame setting on the feed camera: sets the field's override bit and turns
        // the field off in the custom frame settings.
        private static void DisableFeedFrameField(HDAdditionalCameraData data, FrameSettingsField field)
        {
            // The override bit is indexed by the field's enum value; without it, HDRP ignores the
            // custom value.
            data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = true;
            data.renderingPathCustomFrameSettings.SetEnabled(field, false);
        }

        // Sets only the override bit, for fields whose value is written separately.
        private static void OverrideFeedFrameField(HDAdditionalCameraData data, FrameSettingsField field)
        {
            data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = true;
        }

        // Copies the holder's camera frame settings onto a feed camera, with the feed's render quality on
        // top; false while either camera has no HD data, so the caller tries again.
        private bool CopyFrameSettings(Camera? feed)
        {
            Camera? playerCamera = playerHeldBy?.gameplayCamera;
            HDAdditionalCameraData? source = playerCamera != null ? playerCamera.GetComponent<HDAdditionalCameraData>() : null;
            HDAdditionalCameraData? target = feed != null ? feed.GetComponent<HDAdditionalCameraData>() : null;
            if (source == null || target == null) return false;

            // Custom rendering settings must be on for HDRP to use the copied frame settings. The
            // quality pass runs after the copy so its values win.
            target.customRenderingSettings = true;
            target.renderingPathCustomFrameSettings = source.renderingPathCustomFrameSettings;
            target.renderingPathCustomFrameSettingsOverrideMask = source.renderingPathCustomFrameSettingsOverrideMask;
            ApplyFeedRenderQuality(target);
            return true;
        }

        // Performance quality drops the costlier passes from the feed and caps its LOD level,
        // material quality and MSAA; other qualities leave the frame settings as copied.
        private static void ApplyFeedRenderQuality(HDAdditionalCameraData feedHd)
        {
            // Other qualities return with the holder's settings in place. MirrorPlayerCamera
            // re-copies them when the quality changes, which undoes an earlier Performance pass.
            if (VideoCameraConfig.RenderQuality.Value != FeedRenderQuality.Performance) return;
            DisableFeedFrameField(feedHd, FrameSettingsField.SSR);
            DisableFeedFrameField(feedHd, FrameSettingsField.Distortion);
            DisableFeedFrameField(feedHd, FrameSettingsField.PaniniProjection);
            DisableFeedFrameField(feedHd, FrameSettingsField.SSAO);
            DisableFeedFrameField(feedHd, FrameSettingsField.ContactShadows);
            DisableFeedFrameField(feedHd, FrameSettingsField.ShadowMaps);
            DisableFeedFrameField(feedHd, FrameSettingsField.SubsurfaceScattering);
            DisableFeedFrameField(feedHd, FrameSettingsField.Volumetrics);
            DisableFeedFrameField(feedHd, FrameSettingsField.ReprojectionForVolumetrics);
            DisableFeedFrameField(feedHd, FrameSettingsField.Bloom);
            OverrideFeedFrameField(feedHd, FrameSettingsField.MaximumLODLevel);
            OverrideFeedFrameField(feedHd, FrameSettingsField.MaximumLODLevelMode);
            // The LOD mode is set to override the quality settings so that the fixed maximum LOD
            // level of 2 takes effect.
            feedHd.renderingPathCustomFrameSettings.maximumLODLevelMode = MaximumLODLevelMode.OverrideQualitySettings;
            feedHd.renderingPathCustomFrameSettings.maximumLODLevel = 2;
            OverrideFeedFrameField(feedHd, FrameSettingsField.MaterialQualityLevel);
            feedHd.renderingPathCustomFrameSettings.materialQuality = MaterialQuality.Low;
            OverrideFeedFrameField(feedHd, FrameSettingsField.MSAAMode);
            feedHd.renderingPathCustomFrameSettings.msaaMode = MSAAMode.None;
        }

        // Keeps the back lens's rest rotation facing away from the item while it sits on the back mount.
        private void AlignBackCamera()
        {
            // Runs only in back-lens mode and only while the camera is parented to the back
            // anchor.
            if (_camera == null || !_cameraMode.Value || _backCameraAnchor == null) return;
            if (_camera.transform.parent != _backCameraAnchor) return;
            // The item's rotation, turned 180° about Y, is expressed in the anchor's local space
            // by multiplying with the inverse of the anchor's rotation.
            _cameraRestLocalRot = Quaternion.Inverse(_backCameraAnchor.rotation) * transform.rotation
                * Quaternion.Euler(0f, 180f, 0f);
        }

        // Moves the feed camera between the back mount (turned around relative to the item) and
        // its original front placement.
        private void ApplyCameraFlip()
        {
            // The front placement values must have been captured first, because the else branch
            // restores them.
            if (_camera == null || !_cameraAnchorsCaptured) return;
            if (_cameraMode.Value)
            {
                if (_backCameraAnchor == null) return;
                // worldPositionStays is false, so the old local pose is kept until the lines below
                // overwrite it in world space.
                if (_camera.transform.parent != _backCameraAnchor)
                    _camera.transform.SetParent(_backCameraAnchor, false);
                _camera.transform.SetPositionAndRotation(
                    _backCameraAnchor.position, transform.rotation
                        * Quaternion.Euler(0f, 180f, 0f));
                _camera.transform.localScale = _frontCameraLocalScale;
                // The rest rotation is read back after placement, so it is relative to the back
                // anchor.
                _cameraRestLocalRot = _camera.transform.localRotation;
            }
            else
            {
                if (_camera.transform.parent != _frontCameraParent)
                    _camera.transform.SetParent(_frontCameraParent, false);
                // The captured local position, rotation and scale put the camera back under its
                // original parent.
                _camera.transform.localPosition = _frontCameraLocalPos;
                _camera.transform.localRotation = _frontCameraLocalRot;
                _camera.transform.localScale = _frontCameraLocalScale;
                _cameraRestLocalRot = _frontCameraLocalRot;
            }
            // Either branch marks the rest rotation as captured.
            _cameraRestCaptured = true;
        }

        // For a camera held by another player, places the feed at the estimated lens position,
        // looking where the holder looks.
        private void ApplyRemoteFeedViewpoint()
        {
            PlayerControllerB localPlayer = StartOfRound.Instance.localPlayerController;
            // Applies only to a remote holder in front-lens mode. A local holder or back-lens mode
            // leaves the camera where its parent puts it.
            if (_camera == null || playerHeldBy == null || _cameraMode.Value || playerHeldBy == localPlayer)
                return;
            Camera? cam = playerHeldBy.gameplayCamera;
            if (cam == null) return;
            Transform eye = cam.transform;
            // Only the position is estimated; the rotation is copied from the holder's gameplay
            // camera.
            _camera.transform.SetPositionAndRotation(GetLensPosition(eye), eye.rotation);
        }

        // Estimates the lens position from the item holder and the item's hold offsets.
        private Vector3 GetLensPosition(Transform eyeTransform)
        {
            // Fallback: a fixed offset from the eye.
            Vector3 fallback = eyeTransform.position + (eyeTransform.forward * Constants.Visual.RemoteLensForward)
                + (eyeTransform.right * Constants.Visual.RemoteLensRight) - (eyeTransform.up * Constants.Visual.RemoteLensDown);

            // playerHeldBy is dereferenced here, so callers invoke this only while the item is
            // held.
            Transform holder = playerHeldBy.localItemHolder;
            if (holder == null || itemProperties == null) return fallback;

            // While the grip animation has not started, the holder's transform does not show the
            // hold pose, so the fixed offset is used.
            if (!IsHoldPoseReady(playerHeldBy)) return fallback;

            Quaternion poseRotation = holder.rotation * Quaternion.Euler(itemProperties.rotationOffset);
            // The lens rest position is the holder's position, plus the item's position offset
            // rotated by the holder, plus the front camera's local position rotated by the posed
            // item.
            Vector3 restLensPos = holder.position + (holder.rotation * itemProperties.positionOffset)
                + poseRotation * _frontCameraLocalPos;

            float plausibility = Constants.Visual.RemoteLensReach;
            // Squared distances avoid a square root. Example: a reach of 1 accepts a lens up to 1
            // unit from the eye, which is a squared distance of 1.
            if ((restLensPos - eyeTransform.position).sqrMagnitude <= plausibility * plausibility)
                return restLensPos;
            return fallback;
        }

        // The hold pose counts as not ready while the grip layer has no playing animation clip.
        private static bool IsHoldPoseReady(PlayerControllerB holder)
        {
            Animator animator = holder.playerBodyAnimator;
            // A missing animator, or a holder that is not holding anything, counts as ready.
            if (animator == null || !holder.isHoldingObject) return true;

            // The grip layer depends on whether the item is held with both hands.
            int gripLayer = animator.GetLayerIndex(holder.twoHandedAnimation
                ? "HoldingItemsBothHands" : "HoldingItemsRightHand");
            // A layer that does not exist in the animator counts as ready.
            return gripLayer < 0 || animator.GetCurrentAnimatorClipInfoCount(gripLayer) > 0;
        }

        private Camera? ActiveCamera => _camera;

        // The scan pulse's sphere, hidden from the feed.
        private Renderer? GetScanEffect()
        {
            Animator scan = HUDManager.Instance.scanEffectAnimator;
            // The renderer is looked up once and cached. While the scan animator is missing, the
            // result stays null and the lookup is retried on the next call.
            if (_scanEffectRenderer == null && scan != null) _scanEffectRenderer = scan.GetComponent<Renderer>();
            return _scanEffectRenderer;
        }

        private void DisableCameras()
        {
            if (_camera != null) _camera.enabled = false;
            if (_backCamera != null) _backCamera.enabled = false;
        }

        private RenderTexture GetFeedTexture()
        {
            // The texture is built once. Later changes to the configured size or filter do not
            // affect an existing texture.
            if (_feedTexture != null) return _feedTexture;
            (int width, int height) = VideoCameraConfig.GetRenderSize();
            // Each side is clamped on its own to at least 64, so a configured 32×18 becomes 64×64.
            width = Mathf.Max(64, width);
            height = Mathf.Max(64, height);
            FilterMode filter = VideoCameraConfig.RenderFilterMode.Value == CameraFilterMode.Bilinear
                ? FilterMode.Bilinear : FilterMode.Point;
            // Each item owns its own runtime render target.
            _feedTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = name + "_RuntimeCameraTarget",
                antiAliasing = 1,
                filterMode = filter,
                wrapMode = TextureWrapMode.Clamp,
                useDynamicScale = false,
                useMipMap = false,
                autoGenerateMips = false,
            };
            // Create allocates the texture on the GPU immediately, so the first render does not
            // have to.
            _feedTexture.Create();
            return _feedTexture;
        }

        private void ApplyScreenTexture(Texture texture)
        {
            if (_screenRenderer == null || texture == null) return;
            // Renderer.material returns an instance owned by this renderer, so it is cached and
            // reused for every later texture and color change.
            if (_screenMaterial == null) _screenMaterial = _screenRenderer.material;
            Material mat = _screenMaterial;
            mat.mainTexture = texture;
            // Base color: HDRP Lit's _BaseColorMap, _BaseMap, and the Built-in _MainTex.
            foreach (string property in new[] { "_BaseColorMap", "_BaseMap", "_MainTex" })
                if (mat.HasProperty(property)) mat.SetTexture(property, texture);
            // The emission maps get the feed too, so the screen glows with the same image.
            foreach (string property in new[] { "_EmissiveColorMap", "_EmissionMap" })
                if (mat.HasProperty(property)) mat.SetTexture(property, texture);
            Vector4 crop = GetScreenCrop(texture);
            // The _ST vectors hold a scale in xy and an offset in zw, which apply the crop to both
            // maps.
            foreach (string property in new[] { "_BaseColorMap_ST", "_EmissiveColorMap_ST" })
                if (mat.HasProperty(property)) mat.SetVector(property, crop);
        }

        // Crops a feed whose aspect differs from the 16:9 screen instead of stretching it:
        // wider feeds are trimmed left and right, taller ones top and bottom.
        private static Vector4 GetScreenCrop(Texture texture)
        {
            // A texture with zero size gets the identity transform: scale 1 and offset 0.
            if (texture.width <= 0 || texture.height <= 0) return new Vector4(1f, 1f, 0f, 0f);
            // Example: if ScreenAspect is 16/9, a 2:1 feed gives a ratio of 1.125 and a horizontal
            // scale of about 0.889 with an offset of about 0.056. A 4:3 feed gives 0.75 vertically
            // with an offset of 0.125.
            float ratio = ((float)texture.width / texture.height) / Constants.Camera.ScreenAspect;
            if (ratio > 1f)
            {
                float scale = 1f / ratio;
                return new Vector4(scale, 1f, (1f - scale) * 0.5f, 0f);
            }
            float vertical = ratio;
            return new Vector4(1f, vertical, 0f, (1f - vertical) * 0.5f);
        }

        private void ApplyScreenBaseTint(Color tint)
        {
            // Does nothing until ApplyScreenTexture has cached the screen material.
            if (_screenMaterial == null) return;
            foreach (string property in new[] { "_BaseColor", "_UnlitColor", "_Color" })
                if (_screenMaterial.HasProperty(property)) _screenMaterial.SetColor(property, tint);
        }

        private void ApplyScreenEmission(float level)
        {
            if (_screenMaterial == null) return;
            bool enabled = level > 0f;
            // Negative intensity or level is clamped to 0. Example: an intensity of 2 and a level
            // of 0.5 give white × 1.
            float scale = Mathf.Max(0f, VideoCameraConfig.ScreenEmissionIntensity.Value) * Mathf.Max(0f, level);
            // One color for both the HDRP and the Built-in emission property.
            Color color = enabled ? Color.white * scale : Color.black;
            if (_screenMaterial.HasProperty("_EmissiveColor")) _screenMaterial.SetColor("_EmissiveColor", color);
            if (_screenMaterial.HasProperty("_EmissionColor")) _screenMaterial.SetColor("_EmissionColor", color);
        }

        private void SubscribeInput()
        {
            // Only the ToggleRecording action is checked before all three handlers are attached.
            // The flag keeps a second call from adding them twice.
            if (_inputSubscribed || Plugin.Inputs?.ToggleRecording == null) return;
            Plugin.Inputs.ToggleRecording.performed += OnToggleRecordingInput;
            Plugin.Inputs.FlipCamera.performed += OnFlipCameraInput;
            Plugin.Inputs.ToggleNightVision.performed += OnToggleNightVisionInput;
            _inputSubscribed = true;
        }

        private void UnsubscribeInput()
        {
            // When nothing is subscribed or the inputs are gone, the flag is simply cleared.
            if (!_inputSubscribed || Plugin.Inputs?.ToggleRecording == null)
            {
                _inputSubscribed = false;
                return;
            }

            Plugin.Inputs.ToggleRecording.performed -= OnToggleRecordingInput;
            Plugin.Inputs.FlipCamera.performed -= OnFlipCameraInput;
            Plugin.Inputs.ToggleNightVision.performed -= OnToggleNightVisionInput;
            _inputSubscribed = false;
        }

        private void SubscribeEjectInput()
        {
            // The eject handler has its own flag, so it is attached and detached apart from the
            // other three.
            if (_ejectInputSubscribed || Plugin.Inputs?.EjectCassette == null) return;
            Plugin.Inputs.EjectCassette.performed += OnEjectCassetteInput;
            _ejectInputSubscribed = true;
        }

        private void UnsubscribeEjectInput()
        {
            // Mirrors UnsubscribeInput: the flag is cleared even when there is nothing to detach.
            if (!_ejectInputSubscribed || Plugin.Inputs?.EjectCassette == null)
            {
                _ejectInputSubscribed = false;
                return;
            }
            Plugin.Inputs.EjectCassette.performed -= OnEjectCassetteInput;
            _ejectInputSubscribed = false;
        }
    }
}
