/*
 * Drives the camera item's moving parts, its rain-on-lens effect and the start, pause and hand-off
 * of recording sessions. CacheParts finds the child parts once and stores their rest rotations;
 * UpdateParts then runs each frame, showing or hiding reels and decor and turning the rings and
 * needle by offsets from those rest poses. UpdateRain moves a wetness level and a drop simulation
 * forward, and BindRainParams pushes the results into an apply material, rendering height and drop
 * textures when there is rain to show. TryStartRecording and StartDeadManSession build a Recorder
 * fed by the shadow audio pool and subscribe its events, and undo all of that if Start fails.
 * Pocket, seat, pause and drop handlers stop, resume or hand off the session through the same
 * request methods.
 */
using GameNetcodeStuff;
using Operator.Cassette;
using Operator.Recording;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Operator
{
    internal sealed partial class VideoCameraItem : GrabbableObject
    {
        // ---------------- visual parts ----------------

        private void CacheParts()
        {
            // The flag is set before any lookup, so parts missing from the model are not searched
            // for again on later calls and their fields stay null.
            if (_partsCached)
            {
                return;
            }
            _partsCached = true;

            Transform lensCover = FindDeepChild(transform, Constants.Assets.LensCoverObjectName);
            if (lensCover != null)
            {
                _lensCoverAnimation = lensCover.GetComponent<Animation>();
                // The true argument includes inactive children, so cover renderers under disabled
                // objects are collected too.
                _lensCoverRenderers = lensCover.GetComponentsInChildren<Renderer>(true);
            }

            // Each rest rotation stored below is the zero pose that UpdateLensRings and
            // UpdateNeedle multiply their offsets onto, so it must be captured before any of those
            // writes, or the rest pose would already include an offset.
            _focusRing = FindDeepChild(transform, Constants.Assets.FocusRingObjectName);
            _focusWheel = FindDeepChild(transform, Constants.Assets.FocusWheelObjectName);
            _zoomRing = FindDeepChild(transform, Constants.Assets.ZoomRingObjectName);
            _needle = FindDeepChild(transform, Constants.Assets.NeedleObjectName);
            if (_focusRing != null)
            {
                _focusRingRest = _focusRing.localRotation;
            }
            if (_focusWheel != null)
            {
                _focusWheelRest = _focusWheel.localRotation;
            }
            if (_zoomRing != null)
            {
                _zoomRingRest = _zoomRing.localRotation;
                // The zoom ring's renderer also serves as the visibility probe for IsHidden and
                // for the on-screen check in UpdateParts.
                _ringRenderer = _zoomRing.GetComponent<Renderer>();
            }
            if (_needle != null)
            {
                _needleRest = _needle.localRotation;
            }

            Transform irLamp = FindDeepChild(transform, Constants.Assets.IrLampObjectName);
            if (irLamp != null)
            {
                _irLamp = irLamp.GetComponent<Renderer>();
            }

            // Names with no matching child or no Renderer are skipped, so _tapeReels holds only
            // the reels found and may be empty.
            var reels = new List<Renderer>();
            foreach (string name in Constants.Assets.TapeReelObjectNames)
            {
                Transform reelT = FindDeepChild(transform, name);
                Renderer reel = reelT != null ? reelT.GetComponent<Renderer>() : null;
                if (reel != null)
                {
                    reels.Add(reel);
                }
            }
            _tapeReels = reels.ToArray();
        }

        private void HideLensCover()
        {
            CacheParts();
            // Only renderers that are not already forced off are hidden and recorded, so
            // ShowLensCover restores exactly these and leaves renderers hidden by other code
            // alone.
            foreach (Renderer r in _lensCoverRenderers)
            {
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    _hiddenLensCover.Add(r);
                }
            }
        }

        private void ShowLensCover()
        {
            foreach (Renderer r in _hiddenLensCover)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            // Clearing after the restore makes a second call do nothing and lets a later
            // HideLensCover start a fresh list.
            _hiddenLensCover.Clear();
        }

        private void ApplyLensCover(bool open, bool animate)
        {
            CacheParts();
            // With no Animation component the cover simply keeps the pose the model has.
            if (_lensCoverAnimation == null)
            {
                return;
            }
            string clip = open ? Constants.Assets.LensCoverOpenAnimationName : Constants.Assets.LensCoverCloseAnimationName;
            // When animate is true the clip plays; when it is false SampleClipEnd jumps straight
            // to the clip's final pose, so the cover shows its end state with no motion.
            if (animate)
            {
                PlayClip(_lensCoverAnimation, clip, false);
            }
            else
            {
                SampleClipEnd(_lensCoverAnimation, clip);
            }
        }

        private void ApplyToggle(CameraButton button, bool on, bool animate)
        {
            PlayStateClip(button, on ? Constants.Assets.ButtonOnClipSuffix : Constants.Assets.ButtonOffClipSuffix, animate);
        }

        private void ApplyRecordButton(bool down, bool animate)
        {
            PlayStateClip(CameraButton.Record, down ? Constants.Assets.ButtonDownClipSuffix : Constants.Assets.ButtonUpClipSuffix, animate);
        }

        private void PlayStateClip(CameraButton button, string suffix, bool animate)
        {
            CacheVisualReferences();
            // The array is indexed by the enum value. Clips are matched by suffix through
            // FindClip, and when no clip matches, the button is left in its current pose.
            Animation anim = _buttonAnimations[(int)button];
            string clip = FindClip(anim, suffix);
            if (clip == null)
            {
                return;
            }
            if (animate)
            {
                PlayClip(anim, clip, true);
            }
            else
            {
                SampleClipEnd(anim, clip);
            }
        }

        private bool HasStateClips(CameraButton button)
        {
            // Unlike PlayStateClip this does not call CacheVisualReferences, so _buttonAnimations
            // must already be filled. Record is checked for its down clip, Flip and NightVision
            // for their on clip, and any other button reports false.
            Animation anim = _buttonAnimations[(int)button];
            switch (button)
            {
                case CameraButton.Record: return FindClip(anim, Constants.Assets.ButtonDownClipSuffix) != null;
                case CameraButton.Flip:
                case CameraButton.NightVision: return FindClip(anim, Constants.Assets.ButtonOnClipSuffix) != null;
                default: return false;
            }
        }

        private void ApplyIrLamp(bool on)
        {
            CacheParts();
            if (_irLamp == null)
            {
                return;
            }
            // If the chosen material is null the lamp keeps the material it already has.
            Material mat = on ? AssetsLoader.LedIrLightMaterial : AssetsLoader.LedBlackLightMaterial;
            if (mat != null)
            {
                ApplyLedMaterial(_irLamp, mat);
            }
        }

        private void RefreshTapeReels()
        {
            CacheParts();
            // Reels show while recording, while a session is open, or while at least one blank
            // remains. For example, not recording, session closed and 0 blanks gives hidden; they
            // are also hidden whenever the item itself is hidden.
            bool present = _recordingState.Value || _sessionOpen.Value || _blanksRemaining.Value > 0;
            SetShown(_tapeReels, present && !IsHidden());
        }

        private void RefreshDecor()
        {
            if (_walletDecor == null)
            {
                return;
            }
            // The renderer list is gathered once, on first use, so decor children added later are
            // not picked up.
            if (_decorRenderers == null)
            {
                _decorRenderers = _walletDecor.GetComponentsInChildren<Renderer>(true);
            }
            SetShown(_decorRenderers, !IsHidden());
        }

        private bool IsHidden()
        {
            // When the zoom ring renderer exists, its enabled state stands for the whole item's
            // visibility; without it the item counts as hidden only while pocketed.
            return _ringRenderer != null ? !_ringRenderer.enabled : isPocketed;
        }

        private static void SetShown(Renderer[] parts, bool shown)
        {
            foreach (Renderer r in parts)
            {
                // Null entries are skipped, and enabled is only written when it differs from the
                // wanted state.
                if (r != null && r.enabled != shown)
                {
                    r.enabled = shown;
                }
            }
        }

        private void UpdateParts()
        {
            CacheParts();
            RefreshTapeReels();
            RefreshDecor();
            // The rings are only turned while the ring renderer is visible to some camera, but the
            // needle updates every call so its smoothed angle keeps tracking the charge.
            if (_ringRenderer != null && _ringRenderer.isVisible)
            {
                UpdateLensRings();
            }
            UpdateNeedle();
        }

        private void UpdateLensRings()
        {
            if (_zoomRing != null)
            {
                float minFov = VideoCameraConfig.MinFov.Value;
                // maxFov is forced to at least minFov + 1 so the span is never zero.
                // InverseLerp(max, min, fov) gives 0 at the widest view and 1 at the tightest; for
                // example min 20, max 60 and fov 40 give t = 0.5, turning the ring through half of
                // RingSweep.
                float maxFov = Mathf.Max(VideoCameraConfig.MaxFov.Value, minFov + 1f);
                float t = Mathf.InverseLerp(maxFov, minFov, _currentFov);
                _zoomRing.localRotation = _zoomRingRest * Quaternion.Euler(0f, 0f, t * Constants.Parts.RingSweep);
            }

            // The focus ring shows the physical lens position, not the autofocus distance estimate.
            float tmf = Mathf.Clamp01(_afLensDiopter / Constants.Parts.FocusNearDiopter);
            // tmf is the lens diopter as a share of FocusNearDiopter, clamped to 0..1; for example
            // a lens at half that diopter gives 0.5 and half a sweep.
            if (_focusRing != null)
            {
                _focusRing.localRotation = _focusRingRest * Quaternion.Euler(0f, 0f, tmf * Constants.Parts.RingSweep);
            }
            if (_focusWheel != null)
            {
                // The wheel turns the opposite way to the ring, scaled by FocusWheelRatio.
                _focusWheel.localRotation = _focusWheelRest * Quaternion.Euler(0f, 0f, -tmf * Constants.Parts.RingSweep * Constants.Parts.FocusWheelRatio);
            }
        }

        private void UpdateNeedle()
        {
            if (_needle == null)
            {
                return;
            }
            // Without a usable battery the target is the empty angle, so the needle sinks to
            // empty.
            float charge = HasUsableBattery() ? Mathf.Clamp01(CurrentCharge()) : 0f;
            float target = Mathf.Lerp(Constants.Parts.NeedleEmptyAngle, Constants.Parts.NeedleFullAngle, charge);
            // This is frame-rate independent exponential smoothing. For example, speed 5 and dt
            // 0.1 give alpha ≈ 0.39, so the needle closes about 39% of the gap that frame, and the
            // total over time is the same however the frames are split.
            float alpha = 1f - Mathf.Exp(-Constants.Parts.NeedleSpeed * Time.deltaTime);
            _needleAngle = Mathf.Lerp(_needleAngle, target, alpha);

            // Slight jitter while recording.
            float jitter = 0f;
            // The jitter amplitude swings between 60% and 100% of NeedleTremble, driven by Perlin
            // noise. It is added only to the applied rotation and never stored in _needleAngle, so
            // it does not feed back into the smoothing.
            if (_recordingState.Value)
            {
                float amp = Mathf.PerlinNoise(Time.time * 3f, 0.37f);
                jitter = Mathf.Sin(Time.time * Constants.Parts.NeedleTrembleRate) * Constants.Parts.NeedleTremble * (0.6f + 0.4f * amp);
            }
            // The needle turns about its local X axis, on top of its rest pose.
            _needle.localRotation = _needleRest * Quaternion.Euler(_needleAngle + jitter, 0f, 0f);
        }

        // ---------------- environment / rain helpers ----------------

        private static bool IsRaining()
        {
            // Rainy, Stormy and Flooded count as rain outright; any other weather falls through to
            // whether the rain ambience object is active in the scene.
            LevelWeatherType w = TimeOfDay.Instance.currentLevelWeather;
            if (w == LevelWeatherType.Rainy || w == LevelWeatherType.Stormy || w == LevelWeatherType.Flooded)
            {
                return true;
            }
            return RainAmbienceActive();
        }

        private static bool RainAmbienceActive()
        {
            // The lookup runs when no search has been made yet or when the cached reference is
            // null, which includes a destroyed object (Unity compares that equal to null). A
            // missing object is therefore searched for again on each call.
            if (!_rainAmbienceSearched || _rainAmbience == null)
            {
                _rainAmbience = GameObject.Find("Systems/GameSystems/TimeAndWeather/RainParticleContainer/RainAmbience");
                _rainAmbienceSearched = true;
            }
            return _rainAmbience != null && _rainAmbience.activeInHierarchy;
        }

        private bool IsLensOccluded()
        {
            // UpdateRain samples this on a timer, not every frame.
            return IsCovered();
        }

        private float UpdateRain()
        {
            // An effect amount at or below zero turns rain off and resets wetness, the drops and
            // the ramp clock, so turning rain back on starts dry with a fresh occlusion check.
            float amount = VideoCameraConfig.GetEffect(VideoCameraConfig.RainIntensity);
            if (amount <= 0f)
            {
                _rainWetness = 0f;
                _rainSim.Reset();
                _rainRampLastTime = -1f;
                return 0f;
            }

            float now = Time.time;
            // A ramp time of -1 marks the first update after a reset: occlusion is sampled at once
            // and the check timer is primed.
            if (_rainRampLastTime < 0f)
            {
                _rainOccluded = IsLensOccluded();
                _rainCeilingTimer = Constants.Visual.CoverCheckInterval;
                _rainRampLastTime = now;
            }
            // dt is capped at 0.25 s so a hitch or long gap cannot jump wetness or the drops
            // forward in one step.
            float dt = Mathf.Min(now - _rainRampLastTime, 0.25f);
            // A repeat call at the same time returns the current output without advancing. The
            // output is wetness × 0.85 × min(1, amount); for example wetness 1 and amount 0.5 give
            // 0.425.
            if (dt <= 0f)
            {
                return _rainWetness * 0.85f * Mathf.Min(1f, amount);
            }
            _rainRampLastTime = now;

            // The occlusion check is throttled to once per CoverCheckInterval; between checks the
            // last result holds.
            _rainCeilingTimer -= dt;
            if (_rainCeilingTimer <= 0f)
            {
                _rainOccluded = IsLensOccluded();
                _rainCeilingTimer = Constants.Visual.CoverCheckInterval;
            }

            // Live rain, gated on occlusion so a covered lens stays dry.
            bool rainingLive = IsRaining() && !_rainOccluded;
            float targetWetness = rainingLive ? 1f : 0f;
            // Wetting moves at WetRampSpeed per second. Drying moves at 1/DryTime per second, so a
            // full dry takes DryTime seconds; the floor of 0.1 keeps the division finite. For
            // example DryTime 4 gives 0.25 per second.
            float rate = targetWetness > _rainWetness ? Constants.RainFeed.WetRampSpeed : 1f / Mathf.Max(Constants.RainFeed.DryTime, 0.1f);
            _rainWetness = Mathf.MoveTowards(_rainWetness, targetWetness, rate * dt);

            Camera cam = ActiveCamera;
            // With no active camera these defaults apply (half the way to full density, no lean
            // reduction) and the wind is not updated.
            float viewAboveHorizon = 0.5f;
            float lean = 1f;
            if (cam != null)
            {
                // elevation is the angle from straight up: 0 looking up, 90 level, 180 looking
                // down. viewAboveHorizon is 1 straight up and 0 at level or below. lean is 1 up to
                // 90°, 0.6 from 150° on; for example 120° gives 0.5 through the clamp and 0.8
                // after the Lerp.
                float elevation = Vector3.Angle(cam.transform.forward, Vector3.up);
                viewAboveHorizon = Mathf.Clamp01((90f - elevation) / 90f);
                lean = Mathf.Lerp(0.6f, 1.0f, Mathf.Clamp01((150f - elevation) / 60f));
                UpdateRainWind(cam.transform, dt);
            }

            // Only live rain feeds new drops, so while drying rainAmount is zero.
            float livePart = rainingLive ? _rainWetness : 0f;
            float rainAmount = livePart * Mathf.Lerp(Constants.RainFeed.LookUpBaseDensity, 1f, viewAboveHorizon) * lean
                               * 0.6f * amount;
            // The simulation keeps running while any wetness or drops remain, so existing drops go
            // on evolving after the rain stops; the third argument is true whenever the rain is
            // not live.
            if (_rainWetness > 0.001f || _rainSim.DropCount > 0)
            {
                _rainSim.Update(dt, rainAmount, !rainingLive,
                    Constants.RainFeed.DryTime, Constants.RainFeed.DropSize, Mathf.Lerp(Constants.RainFeed.LookUpBaseSpeed, 1f, viewAboveHorizon),
                    _rainWindX, _rainFallMul);
            }

            return _rainWetness * 0.85f * Mathf.Min(1f, amount);
        }

        private void UpdateRainWind(Transform camT, float dt)
        {
            Vector3 fwd = camT.forward;
            // The first sample, or a near-zero dt, only stores the direction, which avoids
            // dividing by a tiny dt.
            if (!_rainHasPrev || dt <= 0.00001f)
            {
                _rainPrevFwd = fwd;
                _rainHasPrev = true;
                return;
            }
            Vector3 prevH = new Vector3(_rainPrevFwd.x, 0f, _rainPrevFwd.z);
            Vector3 currH = new Vector3(fwd.x, 0f, fwd.z);
            float yawRate = 0f; // rad/s
            // When either horizontal projection is near zero (looking straight up or down), yaw is
            // undefined and yawRate stays 0.
            if (prevH.sqrMagnitude > 0.000001f && currH.sqrMagnitude > 0.000001f)
            {
                yawRate = Vector3.SignedAngle(prevH, currH, Vector3.up) * Mathf.Deg2Rad / dt;
            }
            // Pitch comes from the forward vector's y through asin; the clamp keeps float drift
            // past ±1 from producing NaN.
            float aPrev = Mathf.Asin(Mathf.Clamp(_rainPrevFwd.y, -1f, 1f));
            float aCurr = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f));
            float pitchRate = (aCurr - aPrev) / dt;

            // Turning right tilts drops left; looking down makes them fall faster.
            float targetWindX = Mathf.Clamp(-yawRate * Constants.RainFeed.WindGain * 1f, -Constants.RainFeed.WindMax, Constants.RainFeed.WindMax);
            // The pitch term is clamped to ±PitchFallClamp, so the fall multiplier stays within 1
            // ± that clamp.
            float pitchTerm = Mathf.Clamp(-pitchRate * Constants.RainFeed.PitchFallGain * 1f, -Constants.RainFeed.PitchFallClamp, Constants.RainFeed.PitchFallClamp);
            float targetFallMul = 1f + pitchTerm;

            // This is time-constant smoothing; for example dt 0.016 with WindTau 0.2 gives alpha ≈
            // 0.077 per frame.
            float alpha = 1f - Mathf.Exp(-dt / Constants.RainFeed.WindTau);
            _rainWindX = Mathf.Lerp(_rainWindX, targetWindX, alpha);
            _rainFallMul = Mathf.Lerp(_rainFallMul, targetFallMul, alpha);
            _rainPrevFwd = fwd;
        }

        // ---------------- rain refraction prep ----------------

        private static bool LoadRainPrep()
        {
            // The static flag makes the shader lookup happen once for all instances. If the shader
            // is missing, the warning is logged once and every later call returns false.
            if (_rainPrepChecked)
            {
                return _rainPrepMaterial != null;
            }
            _rainPrepChecked = true;
            Shader s = AssetsLoader.LoadOptionalAsset<Shader>("RainPrep");
            if (s == null)
            {
                Plugin.Log.LogWarning("Rain prep shader 'RainPrep' is not found in bundle, feed rain is disabled.");
                return false;
            }
            // The material is static and shared by every camera instance.
            _rainPrepMaterial = new Material(s) { name = "VC_RainPrep" };
            return true;
        }

        private void RenderRainPrep(Material applyMat)
        {
            int count = _rainSim.DropCount;
            // With no drops or no prep shader, black textures are bound so the apply material
            // samples no height or drop data.
            if (count <= 0 || !LoadRainPrep() || _rainPrepMaterial == null)
            {
                applyMat.SetTexture(RainHeightId, Texture2D.blackTexture);
                applyMat.SetTexture(RainDropId, Texture2D.blackTexture);
                return;
            }

            // The targets are created on first use at a fixed 800×450 canvas that matches
            // RainCanvasSize. A and B are single-channel R8 for the ping-pong height passes; the
            // drop target is ARGB32 with a 16-bit depth buffer and point filtering.
            if (_rainRtA == null || _rainRtB == null)
            {
                _rainRtA = new RenderTexture(800, 450, 0, RenderTextureFormat.R8)
                {
                    name = "VC_RainPrepA",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                _rainRtB = new RenderTexture(800, 450, 0, RenderTextureFormat.R8)
                {
                    name = "VC_RainPrepB",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
            }
            if (_rainDropRt == null)
            {
                _rainDropRt = new RenderTexture(800, 450, 16, RenderTextureFormat.ARGB32)
                {
                    name = "VC_RainDrops",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Point,
                };
                _rainDropRt.Create();
            }
            if (_rainDropBuffer == null)
            {
                // The buffer holds 1024 elements of 16 bytes. Each drop uploads two elements
                // (count × 2), so the buffer fits at most 512 drops.
                _rainDropBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1024, 16);
            }
            _rainDropBuffer.SetData(_rainSim.GpuData, 0, 0, count * 2);

            _rainPrepMaterial.SetBuffer(RainDropsId, _rainDropBuffer);
            // The canvas size and the reciprocal texel size are packed into one vector.
            _rainPrepMaterial.SetVector(RainCanvasSizeId,
                new Vector4(800f, 450f, 1f / 800f, 1f / 450f));
            _rainPrepMaterial.SetFloat(RainInBlackId, Constants.RainFeed.LevelInBlack);
            _rainPrepMaterial.SetFloat(RainInWhiteId, Constants.RainFeed.LevelInWhite);
            _rainPrepMaterial.SetFloat(RainOutWhiteId, Constants.RainFeed.LevelOutWhite);
            _rainPrepMaterial.SetFloat(RainOutBlackId, Constants.RainFeed.LevelOutBlack);

            // The active target is saved here and restored after both passes, so later rendering
            // is not left drawing into the rain targets.
            RenderTexture prev = RenderTexture.active;

            // Accumulate the drop heights into A, then blur through B.
            Graphics.SetRenderTarget(_rainRtA);
            GL.Clear(false, true, Color.clear);
            // If SetPass fails the draw is skipped and the target stays cleared. The draw uses 6
            // vertices, two triangles, per instance, with one instance per drop.
            if (_rainPrepMaterial.SetPass(3))
            {
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 6, count);
            }
            // Each iteration blits A→B with pass 0 and then B→A with pass 1, so after the loop the
            // result is back in A.
            for (int i = 0; i < Constants.RainFeed.FusionIterations; i++)
            {
                Graphics.Blit(_rainRtA, _rainRtB, _rainPrepMaterial, 0);
                Graphics.Blit(_rainRtB, _rainRtA, _rainPrepMaterial, 1);
            }
            Graphics.Blit(_rainRtA, _rainRtB, _rainPrepMaterial, 2); // final height lands in B.

            // Drop shapes.
            Graphics.SetRenderTarget(_rainDropRt);
            // Depth is cleared too, because this target has a depth buffer.
            GL.Clear(true, true, Color.clear);
            if (_rainPrepMaterial.SetPass(4))
            {
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 6, count);
            }

            RenderTexture.active = prev;

            applyMat.SetTexture(RainHeightId, _rainRtB);
            applyMat.SetTexture(RainDropId, _rainDropRt);
        }

        private void BindRainParams(Material applyMat, float rainAmount)
        {
            applyMat.SetFloat(RainAmountId, rainAmount);
            applyMat.SetFloat(RainSpecularId, Constants.RainFeed.Specular);
            applyMat.SetVector(RainRadiusScaleId, new Vector4(1f, Constants.Camera.ScreenAspect, 0f, 0f));

            Camera cam = ActiveCamera;
            // With no camera, 0.5236 rad is used as the half angle. tanHalf is floored at 0.05,
            // and pixelsPerUnit = 0.5 / tanHalf; for example a 60° FOV gives tan 30° ≈ 0.577 and
            // about 0.866.
            float fovRad = cam != null ? cam.fieldOfView * 0.5f * Mathf.Deg2Rad : 0.5236f;
            float tanHalf = Mathf.Max(0.05f, Mathf.Tan(fovRad));
            float pixelsPerUnit = 0.5f / tanHalf;
            applyMat.SetFloat(RainRefractGainId, pixelsPerUnit * Constants.RainFeed.RefractGain * Constants.RainFeed.Distortion * 2f);

            applyMat.SetFloat(RainSinContactId, Constants.RainFeed.SinContactAngle);
            applyMat.SetFloat(RainMipMaxId, Constants.RainFeed.MipMax);
            applyMat.SetFloat(RainRimDarkId, Constants.RainFeed.RimDark);
            applyMat.SetFloat(RainFresnelId, Constants.RainFeed.Fresnel);

            // The prep textures are only rendered when the rain amount is above a small threshold;
            // otherwise black is bound, as in the early exit of RenderRainPrep.
            if (rainAmount > 0.001f)
            {
                RenderRainPrep(applyMat);
            }
            else
            {
                applyMat.SetTexture(RainHeightId, Texture2D.blackTexture);
                applyMat.SetTexture(RainDropId, Texture2D.blackTexture);
            }
        }

        private void ReleaseRainRts()
        {
            // Each resource is released, destroyed and nulled so RenderRainPrep recreates it on
            // next use; the drop simulation is reset as well.
            if (_rainRtA != null) { _rainRtA.Release(); Destroy(_rainRtA); _rainRtA = null; }
            if (_rainRtB != null) { _rainRtB.Release(); Destroy(_rainRtB); _rainRtB = null; }
            if (_rainDropRt != null) { _rainDropRt.Release(); Destroy(_rainDropRt); _rainDropRt = null; }
            if (_rainDropBuffer != null) { _rainDropBuffer.Dispose(); _rainDropBuffer = null; }
            _rainSim.Reset();
        }

        // ---------------- recording lifecycle ----------------

        internal void TryStartRecording(bool continuation = false)
        {
            // Only the machine that owns the holding player starts recording.
            if (playerHeldBy == null || !playerHeldBy.IsOwner)
            {
                return;
            }
            if (!VideoCameraConfig.RecordingEnabled.Value)
            {
                ShowRecordingBlockTip(RecordingBlock.Disabled);
                AbandonFailedStart(reportFailure: true);
                return;
            }
            if (_camera == null || _camera.targetTexture == null)
            {
                ShowRecordingBlockTip(RecordingBlock.NoCamera);
                AbandonFailedStart(reportFailure: true);
                return;
            }
            if (!FfmpegLocator.IsReady)
            {
                Plugin.Log.LogWarning("Cannot start recording, ffmpeg is not ready.");
                // GaveUp decides whether the tip reports ffmpeg as permanently unavailable or
                // still preparing.
                ShowRecordingBlockTip(FfmpegLocator.GaveUp ? RecordingBlock.Unavailable : RecordingBlock.Preparing);
                AbandonFailedStart(reportFailure: true);
                return;
            }
            // An already active recorder means capture is only paused, so this resumes it with the
            // resume cue instead of opening a new session. Decor is updated unless the server has
            // a pending cassette.
            if (_recorder != null && _recorder.IsActive)
            {
                _recorder.SetCaptureEnabled(true);
                ReportSessionOpen(true, false);
                PlayRecordingCueClip(Constants.Assets.RecordingResumeClipName);
                if (!_serverHasPendingCassette)
                {
                    ApplyWalletDecor(false, string.Empty, 0);
                }
                return;
            }
            if (_broadcaster == null)
            {
                _broadcaster = ClipBroadcaster.Instance;
            }
            // Shadow audio and voices begin before the Recorder is built because it takes the
            // shadow pool. The initial gain, room and submerged values are seeded from the current
            // state.
            _shadowAudio.Begin();
            _shadowVoices.Begin();
            _recorder = new Recorder { ShadowPool = _shadowAudio.Pool };
            _recorder.SegmentStartRealtime = Time.realtimeSinceStartup;
            _audioDuckGain = GetBleedGain();
            _recorder.InitialDuckGain = _audioDuckGain;
            _recorder.InitialShadowWeight = 1f;
            _recorder.InitialRoom = IsInside;
            _recorder.InitialSubmerged = IsUnderwater;
            _recorder.OnRecordingFinalized += OnRecordingFinalized;
            _recorder.OnStoppedByWatchdog += OnWatchdogStop;
            _recorder.OnEncoderFaulted += OnEncoderFault;
            // The events are subscribed before Start. On failure they are unsubscribed, the
            // recorder is dropped and the shadow audio released, so a failed start leaves no live
            // handlers.
            if (!_recorder.Start(_camera, _broadcaster, Recorder.DeadManMode.None))
            {
                _recorder.OnRecordingFinalized -= OnRecordingFinalized;
                _recorder.OnStoppedByWatchdog -= OnWatchdogStop;
                _recorder.OnEncoderFaulted -= OnEncoderFault;
                _recorder = null;
                ReleaseShadowAudio();
                ShowRecordingBlockTip(RecordingBlock.NoCamera);
                AbandonFailedStart(reportFailure: true);
                return;
            }
            ResetRecordingBlockTip();
            ReportSessionOpen(true, false);
            // A continuation skips the start cue.
            if (!continuation)
            {
                PlayRecordingCueClip(Constants.Assets.RecordingStartClipName);
            }
            if (_bountyTracker == null)
            {
                _bountyTracker = new EnemyBountyTracker(_camera);
            }
            // The start time is taken from the local wall clock.
            _recordingStartTime = DateTime.Now;
        }

        // Abandon a start that never produced a session. Report the failure only when no
        // recorder was created.
        private void AbandonFailedStart(bool reportFailure)
        {
            if (reportFailure && _recorder == null)
            {
                ReportRecordingFailure(false);
            }
            // The stop request and the closed-session report run in every case, whatever
            // reportFailure is.
            RequestStopRecording();
            ReportSessionOpen(false, false);
        }

        // Continue the session after the holder's death, using the configured death behavior.
        private void StartDeadManSession(DeathRecordingBehavior mode)
        {
            // This does nothing if a session is already active. Each failure below abandons
            // quietly, with no tip and no failure report.
            if (_recorder != null && _recorder.IsActive)
            {
                return;
            }
            if (!VideoCameraConfig.RecordingEnabled.Value)
            {
                AbandonFailedStart(reportFailure: false);
                return;
            }
            if (_camera == null || _camera.targetTexture == null)
            {
                AbandonFailedStart(reportFailure: false);
                return;
            }
            if (!FfmpegLocator.IsReady)
            {
                AbandonFailedStart(reportFailure: false);
                return;
            }
            if (_broadcaster is null)
            {
                _broadcaster = ClipBroadcaster.Instance;
            }
            // DeadManRoll maps to Static; any other behavior maps to Live.
            Recorder.DeadManMode deadMan = mode == DeathRecordingBehavior.DeadManRoll
                ? Recorder.DeadManMode.Static
                : Recorder.DeadManMode.Live;
            _shadowAudio.Begin();
            _shadowVoices.Begin();
            _recorder = new Recorder { ShadowPool = _shadowAudio.Pool };
            _recorder.SegmentStartRealtime = Time.realtimeSinceStartup;
            _audioDuckGain = GetBleedGain();
            _recorder.InitialDuckGain = _audioDuckGain;
            _recorder.InitialShadowWeight = 1f;
            _recorder.InitialRoom = IsInside;
            _recorder.InitialSubmerged = IsUnderwater;
            _recorder.OnRecordingFinalized += OnRecordingFinalized;
            _recorder.OnStoppedByWatchdog += OnWatchdogStop;
            _recorder.OnEncoderFaulted += OnEncoderFault;
            if (!_recorder.Start(_camera, _broadcaster, deadMan))
            {
                _recorder.OnRecordingFinalized -= OnRecordingFinalized;
                _recorder.OnStoppedByWatchdog -= OnWatchdogStop;
                _recorder.OnEncoderFaulted -= OnEncoderFault;
                _recorder = null;
                ReleaseShadowAudio();
                AbandonFailedStart(reportFailure: false);
                return;
            }
            // The flag is set only after a successful start and is cleared in
            // FinalizeHandoffSession.
            _deadManActive = true;
            ReportSessionOpen(true, false);
            if (_bountyTracker == null)
            {
                _bountyTracker = new EnemyBountyTracker(_camera);
            }
        }

        private void PauseRecording()
        {
            if (_recorder == null || !_recorder.IsActive)
            {
                return;
            }
            // The recorder stays active with capture off; the active-recorder branch of
            // TryStartRecording resumes it.
            _recorder.SetCaptureEnabled(false);
            PlayRecordingCueClip(Constants.Assets.RecordingPauseClipName);
            if (!_serverHasPendingCassette)
            {
                ApplyWalletDecor(true, string.Empty, 0);
            }
        }

        private void PlayRecordingCueClip(string clipName)
        {
            AudioClip clip = AssetsLoader.GetDialogueBleepClip(clipName);
            if (_audioSource == null || clip == null)
            {
                return;
            }

            // The cue plays locally first. A failed walkie-talkie transmit is logged at debug
            // level and swallowed, so the local cue still stands.
            _audioSource.PlayOneShot(clip);

            try
            {
                WalkieTalkie.TransmitOneShotAudio(_audioSource, clip, 1f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"Failed to transmit cue over walkie talkie: {ex.Message}");
            }
        }

        private void PauseOnPocket(bool pocketedNow)
        {
            PauseWhileStowed(pocketedNow, ref _pausedByPocket);
        }

        private void PauseOnSeat(bool seatedNow)
        {
            PauseWhileStowed(seatedNow, ref _pausedBySeat);
        }

        // Stowed (in a pocket or a seat) while this machine is recording: stop and remember.
        // Out again: resume, but only if it was this path that stopped it, so a clip finished
        // while stowed stays finished.
        private void PauseWhileStowed(bool stowed, ref bool pausedHere)
        {
            // Only the owning holder acts. _pauseOnStop is set before the stop request so the stop
            // is treated as a pause.
            if (playerHeldBy == null || !playerHeldBy.IsOwner)
            {
                return;
            }
            if (stowed)
            {
                if (_recordingState.Value)
                {
                    pausedHere = true;
                    _pauseOnStop = true;
                    RequestStopRecording();
                }
            }
            else if (pausedHere)
            {
                pausedHere = false;
                // The toggle is requested only when not already recording, so a recording
                // restarted some other way is not turned off.
                if (!_recordingState.Value)
                {
                    RequestToggleRecording();
                }
            }
        }

        private float GetBleedGain()
        {
            PlayerControllerB player = GetViewer();
            // A null viewer counts as a different area, which gives a gain of 0.
            bool sameArea = player != null && player.isInsideFactory == IsInside;
            if (!sameArea)
            {
                // Other side of the door.
                return 0f;
            }
            return Constants.Audio.BleedGain;
        }

        private void UpdateAudioDuckGain()
        {
            if (_recorder == null || _camera == null)
            {
                return;
            }
            float target = GetBleedGain();
            // The Lerp factor is dt × DuckSmoothing clamped to 1; for example smoothing 4 and dt
            // 0.02 give 0.08.
            float t = Mathf.Clamp01(Time.deltaTime * Constants.Audio.DuckSmoothing);
            _audioDuckGain = Mathf.Lerp(_audioDuckGain, target, t);
            _recorder.SetAudioDuckGain(_audioDuckGain);

            UpdateShadowAudio();
        }

        private void UpdateShadowAudio()
        {
            if (_recorder == null)
            {
                return;
            }
            if (_camera == null)
            {
                return;
            }
            // Always run the shadow sim.
            _recorder.SetAudioShadowWeight(1f);
            // Room, submerged and held state are pushed to the recorder on every call, before
            // UpdateMic.
            PlayerControllerB viewer = GetViewer();
            // Listen from the local viewer; fall back to the camera.
            Vector3 listenerPos = viewer != null ? viewer.transform.position : _camera.transform.position;
            _shadowAudio.SetContext(_camera.transform.position, _camera.transform.right, _camera.transform.up,
                _camera.transform.forward, listenerPos);
            // Never shadow the camera's own sounds.
            _shadowAudio.OwnRoot = transform;
            _shadowVoices.Update(_camera.transform, IsInside);
            _recorder.SetAudioRoom(IsInside);
            _recorder.SetAudioSubmerged(IsUnderwater);
            _recorder.SetAudioHeld(IsHeldLocally());
            _recorder.UpdateMic();
            _shadowAudio.Update(_camera.transform, listenerPos, 1f, IsInside,
                viewer != null && viewer.isInsideFactory);
        }

        private void ReleaseShadowAudio()
        {
            _shadowAudio.Release();
            _shadowVoices.Release();
            // The null-conditional call lets this run after the recorder has been cleared, as on a
            // failed start.
            _recorder?.SetAudioShadowWeight(0f);
        }

        private PlayerControllerB GetViewer()
        {
            PlayerControllerB self = GameNetworkManager.Instance.localPlayerController;
            if (self == null)
            {
                return null;
            }
            // A living local player is the viewer; a dead one yields the spectated player, which
            // may be null.
            if (!self.isPlayerDead)
            {
                return self;
            }
            return self.spectatedPlayerScript;
        }

        private bool IsHeldLocally()
        {
            PlayerControllerB self = GameNetworkManager.Instance.localPlayerController;
            return playerHeldBy != null && playerHeldBy == self;
        }

        private void OnDropped(bool holderDied)
        {
            if (_recorder == null || !_recorder.IsActive)
            {
                return;
            }
            // A drop without a death leaves the recording running untouched.
            if (holderDied)
            {
                // Holder died: finish this segment, then continue as a dead-man session if the
                // battery allows it.
                _recorder.MarkHandoff();
                // The handoff is marked before the stop. Then, with no usable battery, any
                // still-flagged recording is stopped; otherwise a dead-man session starts with the
                // configured behavior.
                TryStopRecording(true);
                if (!HasUsableBattery())
                {
                    if (_recordingState.Value)
                    {
                        RequestStopRecording();
                    }
                }
                else
                {
                    StartDeadManSession(VideoCameraConfig.DeathBehavior.Value);
                }
                return;
            }
        }

        // End a dead-man session with a normal stop.
        private void FinalizeHandoffSession()
        {
            if (_recorder == null || !_recorder.IsActive)
            {
                return;
            }
            // The flag is cleared before the stop, and the stop goes through the same handoff path
            // as a death.
            _deadManActive = false;
            _recorder.MarkHandoff();
            TryStopRecording(true);
        }
    }
}
