/*
 * Gives the held video camera item its camera motion, child-object wiring, screen glow light and
 * camcorder look. Per frame, UpdateCameraBob turns the local holder's controller velocity and
 * grounded state into pitch and roll on top of a rest rotation, which CacheVisualReferences must
 * capture first. Feed colors reach the lights through a chain: _feedTexture is blitted into small
 * mip-mapped probe textures, and the 1×1 top mip is read back asynchronously. The readback
 * callbacks store target colors, which UpdateScreenGlow and SampleRawFeedAmbient ease toward
 * frame-rate independently. UpdateFear produces the smoothed _fear and the glitch burst state that
 * DrawCamcorderLook feeds into the camcorder material before filtering the feed texture in place.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using GameNetcodeStuff;

namespace Operator
{
    internal sealed partial class VideoCameraItem : GrabbableObject
    {
        /// <summary>
        /// Does nothing until CacheVisualReferences has captured the rest rotation. It snaps back
        /// to rest when bob is disabled or the item isn't held by the local player. Otherwise it
        /// rewrites the camera's local rotation each frame as rest × offset.
        /// </summary>
        private void UpdateCameraBob()
        {
            if (!_cameraRestCaptured) return;

            if (!Constants.Visual.BobEnabled)
            {
                ResetCameraBob();
                return;
            }

            // Only the local holder's copy bobs; copies with no holder or held by someone else
            // stay at rest.
            PlayerControllerB holder = playerHeldBy;
            if (holder == null || StartOfRound.Instance.localPlayerController != holder)
            {
                ResetCameraBob();
                return;
            }

            // CharacterController controls the body, not physics velocity.
            Vector3 v = holder.thisController != null ? holder.thisController.velocity : Vector3.zero;
            // Only horizontal speed counts, so falling or jumping velocity never reads as running.
            float speed = new Vector3(v.x, 0f, v.z).magnitude;
            bool grounded = holder.thisController != null && holder.thisController.isGrounded;

            // Stride/sway rates in cycles per second. Walking is noticeably
            // slower than running.
            const float strideWalk = 5.5f, strideRun = 8.5f;
            const float pitchWalk = 1.2f, pitchRun = 4.0f;
            const float swayWalk = 0.7f, swayRun = 2.4f;
            // 7 units/s is the sprint speed, running pins to 1.
            float targetSpeed = Mathf.Clamp01(speed / 7f);
            // Lerp with t = 5·deltaTime eases toward the target: at 60 fps t≈0.083, so each frame
            // closes about 8% of the remaining gap. Unity clamps t to 1 on very long frames.
            _smoothSpeed = Mathf.Lerp(_smoothSpeed, targetSpeed, 5f * Time.deltaTime);
            float runness = _smoothSpeed;

            // Example at runness 0.5: stride 7 cycles/s, pitch amplitude 2.6 and sway 1.55
            // degrees, times BobIntensity. A negative intensity is clamped to 0, which flattens
            // the bob entirely.
            float stride = Mathf.Lerp(strideWalk, strideRun, runness);
            float pitchA = Mathf.Lerp(pitchWalk, pitchRun, runness) * Mathf.Max(0f, VideoCameraConfig.BobIntensity.Value);
            float swayA = Mathf.Lerp(swayWalk, swayRun, runness) * Mathf.Max(0f, VideoCameraConfig.BobIntensity.Value);
            // Fades the bob in over the first 20% of top speed.
            float onset = Mathf.SmoothStep(0f, 0.2f, _smoothSpeed);
            // Mathf.SmoothStep eases between 0 and 0.2 with _smoothSpeed as its clamped parameter,
            // so onset runs from 0 to 0.2. At _smoothSpeed 0.5 it is 0.1, and at 1 it is 0.2.
            pitchA *= onset;
            swayA *= onset;

            if (grounded)
            {
                // _bobPhase counts cycles and is never wrapped; Sin takes it modulo 2π itself.
                _bobPhase += stride * Time.deltaTime;
            }
            else
            {
                // Airborne: hold a weak stride and damp the bob.
                _bobPhase += stride * 0.3f * Time.deltaTime;
                pitchA *= 0.25f;
                swayA *= 0.25f;
            }

            // Pitch dips once per step, at twice the sway rate.
            float pitch = Mathf.Sin(_bobPhase * Mathf.PI * 2f) * pitchA;
            // Roll sways from side to side once per pair of steps.
            float sway = Mathf.Sin(_bobPhase * Mathf.PI + 0.5f) * swayA;

            // Edge detection needs last frame's grounded state, so it runs before
            // _wasGroundedLastFrame is overwritten. Landing kicks pitch by −4.5 and leaving the
            // ground by +3.5, each times intensity.
            if (grounded && !_wasGroundedLastFrame)
                _jumpPitchKick = -4.5f * Mathf.Max(0f, VideoCameraConfig.BobIntensity.Value);
            else if (!grounded && _wasGroundedLastFrame)
                _jumpPitchKick = 3.5f * Mathf.Max(0f, VideoCameraConfig.BobIntensity.Value);
            _wasGroundedLastFrame = grounded;
            // The kick decays at 24 degrees per second, so a landing kick at intensity 1 fades in
            // 4.5/24 ≈ 0.19 s.
            _jumpPitchKick = Mathf.MoveTowards(_jumpPitchKick, 0f, 24f * Time.deltaTime);
            pitch += _jumpPitchKick;

            // Pitch turns about local X and sway rolls about local Z. Multiplying on the right of
            // the rest rotation applies the offset in the camera's own frame.
            Quaternion offsetRot = Quaternion.Euler(pitch, 0f, sway);
            _bobPitch = pitch;
            _bobRoll = sway;
            if (_camera != null)
                _camera.transform.localRotation = _cameraRestLocalRot * offsetRot;
        }

        /// <summary>
        /// Phase and jump kick are cleared even before capture, so the next bob starts from a
        /// neutral pose. _smoothSpeed and _wasGroundedLastFrame are kept.
        /// </summary>
        private void ResetCameraBob()
        {
            _bobPhase = 0f;
            _jumpPitchKick = 0f;
            // Without a captured rest rotation there is nothing to restore, so the transform is
            // left alone.
            if (!_cameraRestCaptured) return;
            if (_camera != null)
                _camera.transform.localRotation = _cameraRestLocalRot;
        }

        /// <summary>
        /// Each lookup is guarded by a null check or a captured flag, so repeated calls only fill
        /// what is still missing. A lookup that failed is retried on the next call.
        /// </summary>
        private void CacheVisualReferences()
        {
            if (_camera == null)
            {
                // A child named "Camera" is preferred; otherwise the first Camera anywhere below,
                // inactive objects included.
                Transform camT = FindDeepChild(transform, "Camera");
                if (camT != null) _camera = camT.GetComponent<Camera>();
                _camera ??= GetComponentInChildren<Camera>(true);
                if (_camera != null) Compat.CullFactoryCompat.ApplyTo(_camera);
            }

            // Original parent and local pose are recorded exactly once. A later call can't record
            // a bobbed rotation as the rest pose, since UpdateCameraBob keeps rewriting
            // localRotation.
            if (!_cameraAnchorsCaptured && _camera != null)
            {
                _frontCameraParent = _camera.transform.parent;
                _frontCameraLocalPos = _camera.transform.localPosition;
                _frontCameraLocalRot = _camera.transform.localRotation;
                _frontCameraLocalScale = _camera.transform.localScale;
                _cameraAnchorsCaptured = true;
                _cameraRestLocalRot = _frontCameraLocalRot;
                _cameraRestCaptured = true;
            }

            // The named child wins. Otherwise the first renderer in hierarchy order not on the
            // item's root object is used.
            if (_screenRenderer == null)
            {
                Transform screenT = FindDeepChild(transform, Constants.Assets.ScreenRendererObjectName);
                if (screenT != null) _screenRenderer = screenT.GetComponent<Renderer>();
                if (_screenRenderer == null)
                {
                    foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    {
                        if (r != null && r.gameObject != gameObject) { _screenRenderer = r; break; }
                    }
                }
            }
            if (_walletAnimation == null)
            {
                Transform walletT = FindDeepChild(transform, Constants.Assets.PocketObjectName);
                if (walletT != null) _walletAnimation = walletT.GetComponent<Animation>();
            }
            FindWalletDecor();
            if (_circlesAnimation == null)
            {
                Transform circlesT = FindDeepChild(transform, Constants.Assets.FilmObjectName);
                if (circlesT != null)
                {
                    _circlesAnimation = circlesT.GetComponent<Animation>();
                }
            }
            if (_shellAnimation == null)
            {
                Transform shellT = FindDeepChild(transform, Constants.Assets.ScreenShellObjectName);
                if (shellT != null)
                {
                    _shellAnimation = shellT.GetComponent<Animation>();
                }
            }
            // The hinge is searched only under the shell object, so it stays null until the shell
            // animation is found.
            if (_screenHinge == null && _shellAnimation != null)
            {
                _screenHinge = FindDeepChild(_shellAnimation.transform, Constants.Assets.ScreenHingeObjectName);
            }
            // Five fixed slots, indexed in step with ButtonObjectNames; each slot is resolved on
            // its own.
            for (int i = 0; i < 5; i++)
            {
                if (_buttonAnimations[i] != null) continue;
                Transform btn = FindDeepChild(transform, ButtonObjectNames[i]);
                if (btn != null) _buttonAnimations[i] = btn.GetComponent<Animation>();
            }
            if (_redLight == null)
            {
                Transform flash = FindDeepChild(transform, Constants.Assets.RedLightObjectName);
                // Accepts a Light on the named object or on any of its children.
                if (flash != null) _redLight = flash.GetComponent<Light>() ?? flash.GetComponentInChildren<Light>(true);
            }
            // SetupLampLight runs before the color and temperature fields are recorded. They
            // therefore hold the configured lamp values, not the prefab's.
            if (!_redLightCaptured && _redLight != null)
            {
                SetupLampLight(_redLight);
                _redLightColor = _redLight.color;
                _redLightUseTemperature = _redLight.useColorTemperature;
                _redLightTemperature = _redLight.colorTemperature;
                _redLightCaptured = true;
            }
            // Gated on the anchor, so the webcam camera, animation and anchor are all looked up
            // again while the webcam object is missing. The anchor falls back to the webcam root
            // when no glass child exists.
            if (_backCameraAnchor == null)
            {
                Transform webcamRoot = FindDeepChild(transform, Constants.Assets.WebcamObjectName);
                if (webcamRoot != null)
                {
                    _webcamAnimation = webcamRoot.GetComponent<Animation>();
                    _backCameraAnchor = FindDeepChild(webcamRoot, Constants.Assets.WebcamGlassObjectName) ?? webcamRoot;
                    _backCamera = webcamRoot.GetComponent<Camera>() ?? webcamRoot.GetComponentInChildren<Camera>(true);
                    if (_backCamera != null)
                    {
                        _backCamera.allowHDR = false;
                        _backCamera.allowMSAA = false;
                        _backCamera.allowDynamicResolution = false;
                        _backCamera.useOcclusionCulling = true;
                        // A disabled Camera is not rendered automatically by Unity each frame.
                        _backCamera.enabled = false;
                        Compat.CullFactoryCompat.ApplyTo(_backCamera);
                    }
                }
            }

            if (_redLightRenderer == null)
            {
                Transform recordLamp = FindDeepChild(transform, Constants.Assets.RecordLampObjectName);
                if (recordLamp != null) _redLightRenderer = recordLamp.GetComponent<Renderer>() ?? recordLamp.GetComponentInChildren<Renderer>(true);
            }
            if (_redLight2Renderer == null)
            {
                Transform webcamLamp = FindDeepChild(transform, Constants.Assets.WebcamLampObjectName);
                if (webcamLamp != null)
                {
                    _redLight2Renderer = webcamLamp.GetComponent<Renderer>() ?? webcamLamp.GetComponentInChildren<Renderer>(true);
                    // The second lamp light is looked up only under the webcam lamp object, and
                    // only once that object is found.
                    if (_redLight2 == null)
                    {
                        Transform flash2 = FindDeepChild(webcamLamp, Constants.Assets.RedLight2ObjectName);
                        if (flash2 != null)
                        {
                            _redLight2 = flash2.GetComponent<Light>() ?? flash2.GetComponentInChildren<Light>(true);
                            if (_redLight2 != null) SetupLampLight(_redLight2);
                        }
                    }
                }
            }
            if (_tallyRenderer == null)
            {
                Transform tail = FindDeepChild(transform, Constants.Assets.TallyLampObjectName);
                if (tail != null) _tallyRenderer = tail.GetComponent<Renderer>() ?? tail.GetComponentInChildren<Renderer>(true);
            }
            if (_audioSource == null)
                _audioSource = GetComponent<AudioSource>() ?? GetComponentInChildren<AudioSource>(true);

            // Must follow the screen renderer lookup, because the glow light is parented to that
            // renderer when it exists.
            SetupScreenGlow();

            ApplyCameraFlip();
        }

        /// <summary>
        /// Returns early once a glow light is held, so repeated calls cost nothing. A missing glow
        /// object is logged only once.
        /// </summary>
        private void SetupScreenGlow()
        {
            if (_screenGlowLight != null) return;
            Transform glowTransform = FindDeepChild(transform, Constants.Assets.ScreenLightObjectName);
            Light glowLight = glowTransform != null ? glowTransform.GetComponent<Light>() : null;
            if (glowTransform == null || glowLight == null)
            {
                if (!_screenGlowMissLogged)
                {
                    _screenGlowMissLogged = true;
                    Plugin.Log.LogDebug("Screen glow object 'ScreenLight' is missing, screen bias light is off.");
                }
                return;
            }

            Transform baseParent = _screenRenderer != null ? _screenRenderer.transform : transform;
            // worldPositionStays is false, so the offset and turn below are relative to the
            // screen, or the item root without one.
            glowTransform.SetParent(baseParent, false);
            glowTransform.localPosition = Constants.Visual.ScreenGlowOffset;
            glowTransform.localRotation = Quaternion.Euler(Constants.Visual.ScreenGlowTurn);
            glowTransform.localScale = Vector3.one;

            glowLight.type = LightType.Spot;
            glowLight.spotAngle = Constants.Visual.ScreenGlowSpotAngle;
            glowLight.color = Color.white;
            glowLight.useColorTemperature = false;
            glowLight.range = Constants.Visual.ScreenGlowRange;
            glowLight.shadows = LightShadows.None;

            HDAdditionalLightData hdAdditional = glowTransform.GetComponent<HDAdditionalLightData>();
            if (hdAdditional != null)
            {
                hdAdditional.affectsVolumetric = false;
                hdAdditional.range = Constants.Visual.ScreenGlowRange;
                hdAdditional.SetSpotAngle(Constants.Visual.ScreenGlowSpotAngle, 10f);
                hdAdditional.enableSpotReflector = true;
                hdAdditional.SetIntensity(0.1f, LightUnit.Lumen);
            }

            // May be null. UpdateScreenGlow then writes Light.intensity instead of HDRP lumens.
            _screenGlowHdLight = hdAdditional;
            glowTransform.gameObject.SetActive(true);
            // The light ends up configured with its GameObject active but the Light component
            // itself disabled.
            glowLight.enabled = false;
            _screenGlowLight = glowLight;
        }

        /// <summary>
        /// Uses HDRP's lumen intensity when the light carries HDAdditionalLightData, and plain
        /// Light.intensity otherwise.
        /// </summary>
        private static void SetupLampLight(Light lamp)
        {
            lamp.useColorTemperature = false;
            lamp.color = Constants.Visual.LampColor;
            lamp.range = Constants.Visual.LampRange;

            HDAdditionalLightData hdAdditional = lamp.GetComponent<HDAdditionalLightData>();
            if (hdAdditional != null)
            {
                hdAdditional.color = Constants.Visual.LampColor;
                hdAdditional.range = Constants.Visual.LampRange;
                // Same unit as the glow above, 0.1 lumen.
                hdAdditional.SetIntensity(Constants.Visual.LampIntensity, LightUnit.Lumen);
            }
            else
            {
                lamp.intensity = Constants.Visual.LampIntensity;
            }
        }

        private void UpdateScreenGlow()
        {
            if (_screenGlowLight == null) return;
            SampleFeedAmbient();

            // blend = 1 − e^(−k·dt) makes smoothing frame-rate independent. With k·dt = 0.1 about
            // 9.5% of the gap closes, and two half-length frames close the same amount as one full
            // one.
            float blend = 1f - Mathf.Exp(-Constants.Visual.ScreenGlowResponseSpeed * Mathf.Max(0f, Time.deltaTime));
            _feedAmbient = Color.Lerp(_feedAmbient, _feedAmbientTarget, blend);

            // Brightness is the largest channel. Below ScreenGlowDarkPeak the glow stays white at
            // the floor intensity.
            float brightness = Mathf.Max(_feedAmbient.r, Mathf.Max(_feedAmbient.g, _feedAmbient.b));
            Color tint = Color.white;
            float intensity = Constants.Visual.ScreenGlowFloor;
            if (brightness >= Constants.Visual.ScreenGlowDarkPeak)
            {
                // The color is divided by its largest channel, so hue is kept apart from
                // brightness: ambient (0.4, 0.2, 0.1) becomes (1, 0.5, 0.25) before gamma
                // conversion.
                tint = new Color(
                    Mathf.LinearToGammaSpace(_feedAmbient.r / brightness),
                    Mathf.LinearToGammaSpace(_feedAmbient.g / brightness),
                    Mathf.LinearToGammaSpace(_feedAmbient.b / brightness),
                    1f);
                intensity = Mathf.Max(Constants.Visual.ScreenGlowWhite * brightness, Constants.Visual.ScreenGlowFloor);
            }

            // Camera mode dims the glow.
            if (_cameraMode.Value) intensity = Mathf.Min(intensity * Constants.Visual.ScreenGlowSelfieScale, Constants.Visual.ScreenGlowSelfieMax);

            // Fades out as the screen closes.
            const float glowGateEdge = 0.6f;
            // Gate is 0 while the screen is open 0.6 or less and 1 when fully open. Smoothstep
            // eases between them: at 0.8 open the gate is 0.5 and so is the factor.
            float glowGate = Mathf.Clamp01((ScreenOpenAmount - glowGateEdge) / (1f - glowGateEdge));
            intensity *= glowGate * glowGate * (3f - 2f * glowGate);

            // The color goes to both the Light and the HDRP data. Intensity goes to only one of
            // them, preferring HDRP lumens.
            _screenGlowLight.color = tint;
            if (_screenGlowHdLight != null)
            {
                _screenGlowHdLight.color = tint;
                _screenGlowHdLight.SetIntensity(intensity, LightUnit.Lumen);
            }
            else
            {
                _screenGlowLight.intensity = intensity;
            }
        }

        /// <summary>GPU readback of the bias-light feed's mip-averaged color, async so it never stalls.</summary>
        private void SampleFeedAmbient()
        {
            // Samples only when the feed is flagged fresh, at most every 0.04 s, and with one
            // readback in flight at a time. _feedFresh is cleared below, so the next sample waits
            // until it is set true again.
            if (!_feedFresh || _feedTexture == null || !SystemInfo.supportsAsyncGPUReadback)
                return;

            double now = Time.unscaledTimeAsDouble;
            if (now < _nextAmbientSampleTime) return;

            CreateAmbientProbe();
            if (_ambientProbeRt == null || _ambientReadbackPending) return;

            const float ambientIntervalSeconds = 0.04f;
            // The next sample time advances only after the probe exists and no readback is
            // pending. A busy frame therefore retries next frame instead of waiting a full
            // interval.
            _nextAmbientSampleTime = now + ambientIntervalSeconds;
            _feedFresh = false;
            // Bilinear-sample for the tiny blit.
            FilterMode restore = _feedTexture.filterMode;
            _feedTexture.filterMode = FilterMode.Bilinear;
            try { Graphics.Blit(_feedTexture, _ambientProbeRt); }
            finally { _feedTexture.filterMode = restore; }
            // Mips are generated by hand since autoGenerateMips is off. The top mip is 1×1, and
            // its one texel averages the whole probe.
            _ambientProbeRt.GenerateMips();
            _ambientReadbackPending = true;
            // The delegate is cached so each request doesn't allocate a new one from the method
            // group.
            if (_ambientCallback == null)
                _ambientCallback = OnAmbientReadback;
            UnityEngine.Rendering.AsyncGPUReadback.Request(
                _ambientProbeRt, _ambientProbeTopMip, TextureFormat.RGBAFloat, _ambientCallback);
        }

        /// <summary>
        /// Pending is cleared first, even on error or after the object is destroyed, so sampling
        /// isn't locked out. Unity's == reports a destroyed object as null.
        /// </summary>
        private void OnAmbientReadback(UnityEngine.Rendering.AsyncGPUReadbackRequest req)
        {
            _ambientReadbackPending = false;
            if (this == null || req.hasError) return;
            Unity.Collections.NativeArray<Color> data = req.GetData<Color>();
            if (data.Length == 0) return;
            _feedAmbientTarget = data[0];
        }

        /// <summary>Mip-averaged feed color, unfiltered.</summary>
        internal void SampleRawFeedAmbient()
        {
            // Unlike SampleFeedAmbient, this ignores _feedFresh and leaves the feed's filter mode
            // alone. Its smoothing step runs on every call, and sampling is throttled by
            // RawSampleInterval.
            if (_feedTexture == null) return;

            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                if (!_readbackUnsupportedLogged)
                {
                    _readbackUnsupportedLogged = true;
                    Plugin.Log.LogWarning("This GPU does not support async readback. Exposure, focus hunting and glass tint fall back to fixed levels.");
                }
                return;
            }

            double now = Time.unscaledTimeAsDouble;
            // dt comes from unscaled time between calls. The first call gets dt 0 and blend 0, so
            // it only records the timestamp.
            float dt = _rawAmbientTime > 0d ? (float)(now - _rawAmbientTime) : 0f;
            _rawAmbientTime = now;

            const float rawSmoothness = 6f;
            // With rawSmoothness 6 and calls 1/60 s apart, blend = 1 − e^(−0.1) ≈ 0.095 per call.
            float rawBlend = 1f - Mathf.Exp(-rawSmoothness * Mathf.Max(0f, dt));
            _rawAmbient = Color.Lerp(_rawAmbient, _rawAmbientTarget, rawBlend);

            if (now < _nextRawSampleTime) return;

            CreateRawProbe();
            if (_rawProbeRt == null || _rawReadbackPending) return;

            _nextRawSampleTime = now + Constants.Visual.RawSampleInterval;
            Graphics.Blit(_feedTexture, _rawProbeRt);
            _rawProbeRt.GenerateMips();
            _rawReadbackPending = true;
            UnityEngine.Rendering.AsyncGPUReadback.Request(
                _rawProbeRt, _rawProbeTopMip, TextureFormat.RGBA32, OnRawReadback);
        }

        /// <summary>
        /// Clears pending first for the same reason as OnAmbientReadback. Bytes map to 0..1, so 128
        /// becomes about 0.502.
        /// </summary>
        private void OnRawReadback(UnityEngine.Rendering.AsyncGPUReadbackRequest req)
        {
            _rawReadbackPending = false;
            if (this == null || req.hasError) return;
            Unity.Collections.NativeArray<Color32> data = req.GetData<Color32>();
            if (data.Length == 0) return;
            Color32 c = data[0];
            _rawAmbientTarget = new Color(c.r / 255f, c.g / 255f, c.b / 255f, 1f);
            // The first successful reading is applied directly, so the smoothed value doesn't ramp
            // up from its initial value.
            if (!_rawAmbientReady)
            {
                _rawAmbient = _rawAmbientTarget;
                _rawAmbientReady = true;
            }
        }

        /// <summary>
        /// Created once and reused: 16×16 sRGB 8-bit with a manual mip chain. Top mip index
        /// log2(16) = 4 is the 1×1 level read back.
        /// </summary>
        private void CreateRawProbe()
        {
            if (_rawProbeRt != null) return;
            const int rawProbeSize = 16;
            int size = Mathf.Max(2, rawProbeSize);
            _rawProbeRt = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = name + "_RawProbe",
                useMipMap = true,
                autoGenerateMips = false
            };
            _rawProbeRt.filterMode = FilterMode.Bilinear;
            _rawProbeRt.wrapMode = TextureWrapMode.Clamp;
            _rawProbeRt.Create();
            _rawProbeTopMip = Mathf.RoundToInt(Mathf.Log(size, 2f));
        }

        /// <summary>
        /// 64×64 half-float, linear, so averaged values above 1 survive. Top mip log2(64) = 6 is
        /// 1×1, read back as RGBAFloat into Color.
        /// </summary>
        private void CreateAmbientProbe()
        {
            if (_ambientProbeRt != null) return;
            const int ambientProbeSize = 64;
            int ambientSize = Mathf.Max(2, ambientProbeSize);
            _ambientProbeRt = new RenderTexture(ambientSize, ambientSize, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = name + "_ScreenGlowProbe",
                useMipMap = true,
                autoGenerateMips = false
            };
            _ambientProbeRt.filterMode = FilterMode.Bilinear;
            _ambientProbeRt.wrapMode = TextureWrapMode.Clamp;
            _ambientProbeRt.Create();
            _ambientProbeTopMip = Mathf.RoundToInt(Mathf.Log(ambientSize, 2f));
        }

        /// <summary>Loads the camcorder look shader once, false if it's absent.</summary>
        private bool LoadCamcorderMaterial()
        {
            // The flag limits loading to one attempt, so a missing shader returns false on later
            // calls without loading again.
            if (_camcorderChecked) return _camcorderMat != null;
            _camcorderChecked = true;
            Shader shader = AssetsLoader.LoadOptionalAsset<Shader>("Camcorder");
            if (shader == null) return false;
            _camcorderMat = new Material(shader) { name = "VC_Camcorder" };
            return true;
        }

        /// <summary>
        /// Fear comes from StartOfRound's local fearLevel when the local player holds the camera,
        /// or when it is dropped with an active recorder. In both cases it is passed to
        /// TrySetOperatorFear. Otherwise the shared _operatorFear value is used.
        /// </summary>
        private void UpdateFear()
        {
            float dt = Time.deltaTime;
            float response = Mathf.Max(0f, VideoCameraConfig.FearResponse.Value);
            PlayerControllerB localPlayer = StartOfRound.Instance.localPlayerController;
            bool isHeld = playerHeldBy != null && playerHeldBy == localPlayer;
            bool watchingLoot = playerHeldBy == null && _recorder != null && _recorder.IsActive;

            // The local holder, or anyone while the dropped camera records,
            // reports their fear; otherwise the last reported value is used.
            float rawFear;
            if (isHeld || watchingLoot)
            {
                rawFear = Mathf.Clamp01(StartOfRound.Instance.fearLevel);
                TrySetOperatorFear(rawFear);
            }
            else
            {
                rawFear = Mathf.Clamp01(_operatorFear.Value);
            }
            // The unsmoothed value drives spike detection, so a sudden scare is seen before the
            // 3-per-second smoothing spreads it out.
            float effectiveFear = rawFear * response;

            // Moves at most 3 per second, so a jump from 0 to 1 takes 1/3 s to reach _fear.
            _fearSmoothed = Mathf.MoveTowards(_fearSmoothed, rawFear, dt * 3f);
            _fear = Mathf.Clamp01(_fearSmoothed * response);

            // Glitch bursts fire on fear spikes only.
            float glitchStrength = VideoCameraConfig.GetEffect(VideoCameraConfig.TrackingGlitch);
            if (glitchStrength > 0f)
            {
                float spikeStrength = Mathf.Max(0.25f, glitchStrength);
                // Example at glitchStrength 1: a single-frame rise above 0.08 triggers intensity
                // 1, which decays at 1/0.18 per second, about 0.18 s. At 0.1 the divisor floor of
                // 0.25 raises the threshold to 0.32. A new burst needs the old one below 0.4 ×
                // strength.
                if (effectiveFear - _fearPrev > 0.08f / spikeStrength &&
                    _glitchIntensity < 0.4f * glitchStrength)
                {
                    _glitchIntensity = Mathf.Min(1f, glitchStrength);
                    _glitchSeed = UnityEngine.Random.value * 1000f;
                }
                _glitchIntensity = Mathf.MoveTowards(
                    _glitchIntensity, 0f, dt * spikeStrength / 0.18f);
            }
            else
            {
                _glitchIntensity = 0f;
            }
            // Updated even when glitches are off, so turning them on compares against a current
            // value rather than a stale one.
            _fearPrev = effectiveFear;
        }

        /// <summary>
        /// Each effect strength is a calm-to-scared pair blended by _fear through L, times its
        /// config effect. At fear 0.5 with vignette effect 1, vignette = L(0.3, 0.48) = 0.39.
        /// </summary>
        internal void DrawCamcorderLook()
        {
            if (_feedTexture == null) return;
            if (!LoadCamcorderMaterial() || _camcorderMat == null) return;

            float fear = _fear;

            float L(float a, float ch)
            {
                return Mathf.Lerp(a, ch, fear);
            }

            // Strong night vision counts as lit by a torch.
            bool torch = _nvAmount > 0.5f;

            float dustOnsetBase = 0f;
            float vignetteAmount = L(0.3f, 0.48f) *
                                   VideoCameraConfig.GetEffect(VideoCameraConfig.Vignette);
            float barrelAmount = Mathf.Min(
                L(0.06f, 0.09f) *
                VideoCameraConfig.GetEffect(VideoCameraConfig.BarrelDistortion), Constants.Visual.BarrelMax);
            float chromaticPixels = L(0.0012f, 0.003f) *
                                    VideoCameraConfig.GetEffect(VideoCameraConfig.ChromaticAberration);
            float grainStrength = L(0.006f, 0.0225f) *
                                  VideoCameraConfig.GetEffect(VideoCameraConfig.Grain);
            float scanlineStrength = Mathf.Clamp01(L(0.05f, 0.12f) *
                                    VideoCameraConfig.GetEffect(VideoCameraConfig.Scanlines));
            float dustOnset = L(0.06f, 0.1f) + dustOnsetBase;
            float dustStrength = dustOnset * VideoCameraConfig.GetEffect(VideoCameraConfig.LensDust);
            // Night vision softens the grain.
            if (grainStrength > 0f && _nightVisionOn.Value) grainStrength *= 0.45f;

            // When lit by the torch, dust is cut to 30% and the white balance, exposure pump and
            // cold stages are skipped.
            if (torch)
            {
                dustStrength *= 0.3f;
                dustOnset *= 0.3f;
            }

            Vector3 whiteBalance = Vector3.one;
            if (!torch)
            {
                float warmFeedback = VideoCameraConfig.GetEffect(VideoCameraConfig.WhiteBalanceDrift);
                if (warmFeedback > 0f)
                {
                    // At fear 0 this is (1.045, 1, 0.96) and at fear 1 (1.0, 1, 0.98), scaled
                    // toward one by warmFeedback. At 0.5 and fear 0 it gives (1.0225, 1, 0.98).
                    Vector3 warm = new Vector3(1.045f - 0.045f * fear, 1f, 0.96f + 0.02f * fear);
                    whiteBalance = Vector3.one + (warm - Vector3.one) * warmFeedback;
                }

                float exposurePump = VideoCameraConfig.GetEffect(VideoCameraConfig.ExposurePump);
                if (exposurePump > 0f && fear > 0.05f)
                {
                    // Perlin noise is roughly 0..1, so (n − 0.5)·2 is roughly −1..1 and pump
                    // swings about 1 ± 0.14·fear. It scales all three channels equally.
                    float pump = 1f + fear * 0.14f * (Mathf.PerlinNoise(Time.time * 1.7f, _glitchSeed) - 0.5f) * 2f;
                    whiteBalance *= 1f + (pump - 1f) * exposurePump;
                }
            }

            float cold = 0f;
            const float coldThreshold = 0.4f;
            float coldEffect = VideoCameraConfig.GetEffect(VideoCameraConfig.ColdDesaturation);
            if (coldEffect > 0f && fear > coldThreshold && !torch)
            {
                // Fear above 0.4 is remapped to 0..1: fear 0.7 gives t 0.5, so cold = 0.5 ×
                // coldEffect, clamped.
                float t = (fear - coldThreshold) / (1f - coldThreshold);
                cold = Mathf.Clamp01(t * coldEffect);
            }

            float breath = 0f;
            float breathEffect = VideoCameraConfig.GetEffect(VideoCameraConfig.FocusBreathing);
            if (breathEffect > 0f &&
                VideoCameraConfig.FocusMode.Value != CameraFocusMode.Off)
            {
                breath = _afBreath * breathEffect;
            }

            // When every parameter is neutral both blits are skipped. After
            // CamcorderIdleReleaseFrames such frames in a row the copy texture is freed; any
            // active frame resets the count.
            bool active = vignetteAmount != 0f || barrelAmount != 0f || chromaticPixels != 0f ||
                          grainStrength != 0f || scanlineStrength != 0f || dustStrength != 0f ||
                          cold != 0f || _glitchIntensity != 0f || breath != 0f || whiteBalance != Vector3.one;
            if (!active)
            {
                if (++_camcorderIdleFrames > Constants.Visual.CamcorderIdleReleaseFrames) ReleaseCamcorderRts();
                return;
            }
            _camcorderIdleFrames = 0;
            int width = _feedTexture.width;
            int height = _feedTexture.height;
            // The copy matches the feed's size and format and is rebuilt whenever the feed size
            // changes.
            if (_camcorderSceneCopy == null || _camcorderSceneCopy.width != width || _camcorderSceneCopy.height != height)
            {
                ReleaseCamcorderRts();
                _camcorderSceneCopy = new RenderTexture(width, height, 0, _feedTexture.format) { name = "VC_CamcorderSceneCopy" };
                _camcorderSceneCopy.wrapMode = TextureWrapMode.Clamp;
                _camcorderSceneCopy.filterMode = FilterMode.Bilinear;
                _camcorderSceneCopy.Create();
            }
            if (_camcorderSceneCopy == null) return;

            // Max(1, height) keeps the aspect ratio finite for a zero-height texture.
            _camcorderMat.SetFloat(CamAspectId, (float)width / Mathf.Max(1, height));
            _camcorderMat.SetFloat(CamTimeId, Time.time);
            _camcorderMat.SetFloat(CamVignetteId, vignetteAmount);
            _camcorderMat.SetFloat(CamBarrelId, barrelAmount);
            _camcorderMat.SetFloat(CamCaId, chromaticPixels);
            _camcorderMat.SetFloat(CamGrainId, grainStrength);
            _camcorderMat.SetFloat(CamScanId, scanlineStrength);
            _camcorderMat.SetFloat(CamDustId, dustStrength);
            _camcorderMat.SetFloat(CamDustRefId, Mathf.Max(0.0001f, dustOnset));
            _camcorderMat.SetVector(CamWbId, whiteBalance);
            _camcorderMat.SetFloat(CamColdDesatId, cold);
            _camcorderMat.SetFloat(CamGlitchId, _glitchIntensity);
            _camcorderMat.SetFloat(CamGlitchSeedId, _glitchSeed);
            _camcorderMat.SetFloat(CamBreathId, breath);

            // A texture can't be blitted onto itself, so copy first then filter back.
            Graphics.Blit(_feedTexture, _camcorderSceneCopy);
            Graphics.Blit(_camcorderSceneCopy, _feedTexture, _camcorderMat);
        }

        /// <summary>
        /// Release frees the GPU memory and Destroy removes the object. Nulling the field makes
        /// DrawCamcorderLook build a fresh copy when next active.
        /// </summary>
        private void ReleaseCamcorderRts()
        {
            if (_camcorderSceneCopy != null)
            {
                _camcorderSceneCopy.Release();
                UnityEngine.Object.Destroy(_camcorderSceneCopy);
                _camcorderSceneCopy = null;
            }
        }
    }
}
