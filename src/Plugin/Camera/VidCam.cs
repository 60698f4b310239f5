/*
 * Simulates the camcorder's lens, exposure and battery. UpdateAutoFocus casts five rays per
 * sample, takes a three-frame median per zone and the middle zone as subject distance, then moves
 * a lens position in diopters toward it and turns the defocus into _afBlur, which
 * DrawAutoFocusBlur renders as a blur over _feedTexture. UpdateExposureAdaptation turns the luma
 * of _rawAmbient into an EV, lets an adapted EV chase it and stores the difference as
 * _expMultiplier, which DrawExposureAdaptation applies to the same feed. Focus and exposure both
 * read _rawAmbient and _nvAmount. DrainBattery runs on every instance, but only the owner drains
 * charge; it publishes it through _batteryLevel as thousandths, and other instances apply it in
 * OnBatteryLevelChanged.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using Operator;
using Operator.Cassette;
using Operator.Compat;
using Operator.Recording;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Operator {
	[DisallowMultipleComponent]
	internal sealed partial class VideoCameraItem : GrabbableObject {
		// Lens state. Diopters mean one divided by the in-world focus distance.
		float _afReactTimer;
		/// <summary>
		/// Signed hunt amplitude in diopters; StartFocusHunt picks its sign at random.
		/// </summary>
		float _afHuntAmp;
		/// <summary>
		/// Seconds the field of view has held still since the last zoom change; _afZoomDirty stays
		/// true until this reaches the settle time.
		/// </summary>
		float _afZoomStableTimer;
		bool _afZoomDirty;
		/// <summary>
		/// Blur strength from 0 to 1, read by DrawAutoFocusBlur; at or below 0.002 nothing is
		/// drawn.
		/// </summary>
		float _afBlur;
		/// <summary>
		/// Lens speed scaled and clamped for the OSD, smoothed with a first-order lag.
		/// </summary>
		float _afBreath;
		/// <summary>
		/// Displayed lens position from the previous update, used to compute lens speed.
		/// </summary>
		float _afLastDiopter;
		/// <summary>
		/// Smoothed mean defocus of the five ray zones beyond the sharpness tolerance; used only in
		/// Auto mode.
		/// </summary>
		float _afAreaError;

		// Keep recent scene samples in time-major order so the per-ray temporal median stays cheap.
		int _afRecentIndex;
		/// <summary>
		/// Stays null when RGB111110Float is unsupported or the sprite shader is missing; the blur
		/// is then copied over the feed without a crossfade.
		/// </summary>
		Material _focusBlend;
		/// <summary>
		/// Set on the first attempt, so a failed material lookup is never retried.
		/// </summary>
		bool _focusBlendChecked;
		Material _camcorderMat;
		bool _camcorderChecked;
		RenderTexture _camcorderSceneCopy;
		float _fearSmoothed;
		float _fear;
		float _fearPrev;
		float _glitchIntensity;
		float _glitchSeed;
		int _camcorderIdleFrames;

		static int _shipBlanks;
		static StartOfRound _blanksRound;
		Material _crackBakeMat;
		Material _glassApplyMat;
		bool _glassShadersChecked;
		bool _glassShadersAvailable;

		const int LinePass = 0;
		const int FacePass = 1;

		RenderTexture _crackMaskRt;
		RenderTexture _crackFaceRt;
		RenderTexture _crackRoughRt;
		RenderTexture _glassSceneCopy;
		bool _bakedBack;
		int _bakedWidth;
		int _bakedHeight;
		float _expAdaptedEv;
		bool _expAdaptedValid;
		float _expSettle;
		Material _exposureMaterial;
		RenderTexture _exposureTemp;
		bool _screenFar;
		double _lastInterval;
		double _gapAllowance;
		Renderer _scanEffectRenderer;

		HDAdditionalLightData _sunIndirectData;
		HDAdditionalLightData _sunDirectData;
		bool _renderFeedFailureLogged;
		double _lastFeedTime;
		HDAdditionalCameraData _feedHd;
		bool _frameSettingsCopied;
		DepthOfField _nearBlur;
		bool _nearBlurShort;

		Material _nvMat;
		bool _nvShaderChecked;
		RenderTexture _nvSceneCopy;
		RenderTexture _nvHistory;
		int _nvSceneTopMip;
		Light _nvNear;
		HDAdditionalLightData _nvNearData;
		bool _nvEmitterBuilt;
		Light _suppressedRadarNv;
		Light _suppressedVanillaNv;
		bool _nvOffClickPending;
		float _nvPhaseTime;
		bool _nvAnimating;
		bool _nvTargetPrev;
		float _nvAmount;
		float _nvBloom;
		float _nvShake;
		float _nvRawSceneLuma;
		bool _nvLumaReadbackPending;
		bool _nvWasDrawing;
		GameObject _nvVolumeGo;
		Volume _nvVolume;
		VolumeProfile _nvVolumeProfile;
		Exposure _nvExposure;
		double _nvNextLumaTime;

		static int _claimedVolumeLayers;
		static Camera _maskCamera;
		static HDAdditionalCameraData _maskHd;
		float _nvLayerRetryAt;
		float _occlusionRawTarget;
		bool _nearPlaneHeld;
		bool _occlusionMaterialMissLogged;
		internal const string OsdGlyphOrder = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ:./-+% ";
		static Texture2D _osdAtlas;
		static float _osdAtlasW;
		double _osdLastDrawTime;
		float _osdCh1;
		float _osdCh2;
		float _osdTargetH;
		double _osdZoomShowUntil;
		float _osdLastFov;
		bool _afSoft;
		Animation _lensCoverAnimation;

		Transform _focusRing;
		Transform _focusWheel;
		Transform _zoomRing;
		Transform _needle;
		Renderer _ringRenderer;
		Renderer _irLamp;
		Renderer[] _decorRenderers;
		bool _partsCached;
		static Material _rainPrepMaterial;
		static bool _rainPrepChecked;
		static GameObject _rainAmbience;
		static bool _rainAmbienceSearched;
		RenderTexture _rainRtA;
		RenderTexture _rainRtB;
		RenderTexture _rainDropRt;
		GraphicsBuffer _rainDropBuffer;
		float _rainCeilingTimer;
		bool _rainOccluded;
		float _rainWetness;
		float _rainWindX;
		Vector3 _rainPrevFwd;
		bool _rainHasPrev;
		bool _chainOpen;
		float _chainLastActivityTime;
		bool _chainClosePending;
		float _chainCloseDeadline;
		float _chainCloseHardDeadline;
		float _chainHeldUntil;
		ulong _serverStoredAwaitOwner;

		const float StitchSilenceTimeout = 120f;
		/// <summary>
		/// 24 * 60 * 60 = 86400 seconds.
		/// </summary>
		const float MaxSegmentAge = 24 * 60 * 60f;
		const float StitchPollInterval = 1.0f;
		/// <summary>
		/// 10 * 60 = 600 seconds.
		/// </summary>
		const float ChainIdleTimeout = 10f * 60f;
		const float ChainCloseGrace = 15f;
		const float ChainCloseTimeout = 30f;
		const float ChainReopenGrace = 300f;
		const float HandoffWindow = 5f;
		RecordingBlock _blockTipShown;
		bool _lastRecordingVisual;
		static StartOfRound _warnedRound;
		internal int SaveHandle;
		Cassette.CameraSaveData _loaded;
		float _steadyWeight;
		float _restTime;
		Material _veilMat;
		bool _veilChecked;
		const int ButtonCount = 5;
		Camera _camera;
		Camera _backCamera;
		Transform _frontCameraParent;
		Vector3 _frontCameraLocalPos;
		Transform _backCameraAnchor;
		bool _cameraAnchorsCaptured;
		Renderer _screenRenderer;
		Material _screenMaterial;
		RenderTexture _feedTexture;
		Animation _walletAnimation;
		Animation _circlesAnimation;
		Animation _shellAnimation;
		Transform _screenHinge;
		Animation _webcamAnimation;
		Light _redLight;
		Light _redLight2;
		bool _redLightCaptured;
		bool _redLightUseTemperature;
		float _redLightTemperature;
		Renderer _redLightRenderer;
		Renderer _redLight2Renderer;
		Renderer _tallyRenderer;
		AudioSource _audioSource;
		Light _screenGlowLight;
		HDAdditionalLightData _screenGlowHdLight;
		RenderTexture _ambientProbeRt;
		int _ambientProbeTopMip;
		bool _ambientReadbackPending;
		double _nextAmbientSampleTime;
		bool _feedFresh;
		Action<AsyncGPUReadbackRequest> _ambientCallback;
		RenderTexture _rawProbeRt;
		int _rawProbeTopMip;
		bool _rawReadbackPending;
		bool _rawAmbientReady;
		bool _hintsBlocked;
		double _nextRawSampleTime;
		double _rawAmbientTime;
		bool _screenGlowMissLogged;
		bool _readbackUnsupportedLogged;
		AudioSource _handlingAudioSource;
		AudioSource _zoomAudioSource;
		AudioSource _recordingRunAudioSource;
		AudioSource _buttonPressAudioSource;
		AudioSource _buttonHoldAudioSource;
		AudioSource _cassetteEjectAudioSource;
		AudioSource _crackAudioSource;
		AudioSource _nvClickAudioSource;
		ButtonHoldPhase _buttonHoldPhase;
		Vector3 _lastHandlingPos;
		bool _lastHandlingPosValid;
		int _zoomSfxDir;
		int _lastCullingMask;
		bool _excludeMaskParsed;
		int _excludeMask;
		bool _networkReady;
		bool _wasHeldLastFrame;
		bool _wasPocketedLastFrame;
		bool _pausedByPocket;
		bool _wasSeatedLastFrame;
		bool _pausedBySeat;
		bool _isHovered;
		bool _inputSubscribed;
		bool _shellOpen;
		ScreenPhase _screenPhase;
		ScreenPhase _appliedScreenPhase;
		double _shellCloseCutTime;
		bool _screenInitialized;
		bool _walletOpen;
		double _walletBusyUntil;
		Coroutine _equipDelayCoroutine;
		Coroutine _webcamRaiseCoroutine;
		bool _flipApplied;
		bool _batterySpinDown;
		bool _renderSubscribed;
		bool _occlusionMaskParsed;
		int _occlusionMask;
		float _occlusionProximity;
		Material _occlusionOverlayMaterial;
		Texture2D _occlusionBlackTexture;
		Texture2D _occlusionVignetteTexture;
		RenderTexture _occlusionBlurTempA;
		RenderTexture _occlusionBlurTempB;
		float _bobPitch;
		float _bobRoll;
		float _lastBobPitch;
		float _lastBobRoll;
		bool _cameraRestCaptured;
		float _bobPhase;
		float _jumpPitchKick;
		float _smoothSpeed;
		Recorder _recorder;
		ClipBroadcaster _broadcaster;
		EnemyBountyTracker _bountyTracker;
		DateTime _recordingStartTime;
		bool _pauseOnStop;
		bool _deadManActive;
		PlayerControllerB _lastHolder;
		bool _serverHasPendingCassette;
		bool _serverTakeOpen;
		float _serverTakeEnd;
		bool _serverSessionWorthless;
		ulong _serverSessionOwner;
		float _serverPendingDuration;
		int _serverPendingValue;
		bool _serverPendingEncoding;
		ulong _serverPendingOwner;
		StoredTake? _serverShadowTake;
		Coroutine _serverEjectCoroutine;
		Coroutine _walletEjectCoroutine;
		double _walletOpenedAt;
		double _nextEjectTime;
		double _nextFeedRenderTime;
		ScanNodeProperties _cameraScanNode;
		bool _cameraScanNodeSearched;
		Transform _walletTransform;
		Transform _ejectAnchor;
		bool _ejectInputSubscribed;
		GameObject _walletDecor;
		ScanNodeProperties _walletDecorScan;
		Vector3 _decorBase;
		bool _decorHidden;
		static Texture2D _darkPanelTexture;
		bool _cameraSubmerged;
		float _underwaterWeight;
		bool _cameraCovered;
		float _weatherScanNextTime;
		bool _weatherScanned;
		bool _weatherHoldActive;
		float _weatherHoldRetryTime;

		// ---- AUTO FOCUS + blur veil ----
		void UpdateAutoFocus(bool sampleScene) {
			// Off clears blur, area error and breath, so nothing is drawn and the OSD shows no
			// lens motion; the lens position itself is left as it is.
			CameraFocusMode fmode = VideoCameraConfig.FocusMode.Value;
			if (fmode == CameraFocusMode.Off) {
				_afBlur = 0f;
				_afAreaError = 0f;
				_afBreath = 0f;
				return;
			}
			// Without a camera, blur and area error are cleared but breath keeps its last value.
			Camera feed = ActiveCamera;
			if (feed == null) {
				_afBlur = 0f;
				_afAreaError = 0f;
				return;
			}
			float now = Time.time;
			float dt = Time.deltaTime;
			// When sampleScene is false the previous distance is reused, so the raycasts can run
			// less often than this update.
			if (sampleScene) {
				_afSampledDistance = SampleSubjectDistance(feed);
			}
			float dist = _afSampledDistance;
			// Target in diopters: a subject 2 m away gives 0.5. CastSubject returns at least 0.3 m
			// and 60 m on a miss, so targets from it lie between about 0.0167 and 3.33.
			float rawTarget = 1f / dist;

			// Defocus in diopters that a zone may have and still count as sharp in the area error.
			const float cal = 0.18f;
			const float fovBreathFullFov = 65f;
			const float fovBreathMaxGain = 4f;
			float fovNow = Mathf.Max(1f, feed.fieldOfView);
			// Narrow zoom magnifies focus effects: at 30° the gain is 65 / 30 ≈ 2.17, and at 65°
			// or wider it stays 1.
			float fovGain = Mathf.Max(1f, fovBreathFullFov / fovNow);
			float errorGain = 1f;
			float liveHunt = 0f;

			if (fmode == CameraFocusMode.Auto) {
				// Rec. 709 luma weights applied to the raw probe colour.
				float sceneLuma = 0.2126f * _rawAmbient.r + 0.7152f * _rawAmbient.g + 0.0722f * _rawAmbient.b;
				// 0 at or above the dark threshold, 1 at black; a luma of half the threshold gives
				// 0.5.
				float darkness = 1f - Mathf.Clamp01(sceneLuma / Constants.Focus.DarkLumaThreshold);
				// Night vision is sensor-lit, so darkness does not slow focusing.
				if (_nvAmount > 0.5f) {
					darkness = 0f;
				}

				// Any field-of-view change above 0.01° marks a zoom and restarts the settle timer.
				// Once the view holds for ZoomSettleTime, a single hunt runs, scaled by the square
				// root of the gain, so a gain of 4 doubles it. A _afLastFov of 0 or less is not
				// compared, which skips a false zoom on the first sample.
				if (_afLastFov > 0f && Mathf.Abs(fovNow - _afLastFov) > 0.01f) {
					_afZoomDirty = true;
					_afZoomStableTimer = 0f;
				} else if (_afZoomDirty) {
					_afZoomStableTimer += dt;
					if (_afZoomStableTimer >= Constants.Focus.ZoomSettleTime) {
						_afZoomDirty = false;
						StartFocusHunt(Constants.Focus.HuntAmplitude * Mathf.Sqrt(fovGain));
					}
				}

				// Idle hunts every 20-50 s, sooner in darkness.
				if (_afNextIdleHunt < 0f) {
					ScheduleIdleHunt(now, darkness);
				}
				if (now >= _afNextIdleHunt) {
					// Idle hunts range from 0.6 times the base amplitude in light to 1.4 times in
					// full darkness.
					StartFocusHunt(Constants.Focus.HuntAmplitude * Mathf.Lerp(0.6f, 1.4f, darkness));
					ScheduleIdleHunt(now, darkness);
				}

				// A large target change first passes through a 220 ms reaction, then moves the lens.
				if (Mathf.Abs(rawTarget - _afTargetDiopter) > Constants.Focus.RetargetThreshold) {
					_afReactTimer += dt;
					if (_afReactTimer >= Constants.Focus.ReactionDelay) {
						_afTargetDiopter = rawTarget;
						_afReactTimer = 0f;
					}
				} else {
					_afTargetDiopter = Mathf.MoveTowards(_afTargetDiopter, rawTarget, Constants.Focus.DriftSpeed * dt);
					_afReactTimer = 0f;
				}
				// The lens racks at RackSpeed in light, blending toward DarkRackMultiplier times
				// that speed as darkness rises.
				float actuator = Constants.Focus.RackSpeed * errorGain * Mathf.Lerp(1f, Constants.Focus.DarkRackMultiplier, darkness);
				_afLensDiopter = Mathf.MoveTowards(_afLensDiopter, _afTargetDiopter, actuator * dt);
				// A hunt time of 0 or more means a hunt is running. It lasts 0.9 s and traces
				// HuntCycles sine periods under a quadratic decay: halfway through, the swing is a
				// quarter of the amplitude.
				if (_afHuntTime >= 0f) {
					_afHuntTime += dt;
					const float totalDuration = 0.9f;
					if (_afHuntTime >= totalDuration) {
						_afHuntTime = -1f;
					} else {
						float progress = _afHuntTime / totalDuration;
						float decay = (1f - progress) * (1f - progress);
						liveHunt = _afHuntAmp * Mathf.Sin(progress * Mathf.PI * 2f * Constants.Focus.HuntCycles) * decay;
					}
				}
			} else {
				// In manual mode the target still follows the scene so the blur can measure the
				// error, but the lens moves only with input.
				_afTargetDiopter = rawTarget;
				_afHuntTime = -1f;
				_afReactTimer = 0f;
				_afZoomDirty = false;
				_afNextIdleHunt = -1f;
				// FocusNear raises diopters (closer focus), FocusFar lowers them, and pressing
				// both cancels out. The upper clamp 10/3 ≈ 3.33 diopters equals the 0.3 m minimum
				// distance of CastSubject.
				if (Plugin.Inputs != null && CanUse()) {
					float adjust = 0f;
					if (Plugin.Inputs.FocusNear.IsPressed()) {
						adjust += 1f;
					}
					if (Plugin.Inputs.FocusFar.IsPressed()) {
						adjust -= 1f;
					}
					if (adjust != 0f) {
						const float manualSensitivity = 1.4f;
						_afLensDiopter = Mathf.Clamp(_afLensDiopter + adjust * manualSensitivity * errorGain * dt, 1f / Constants.Focus.ManualFarLimit, 10f / 3f);
					}
				} else {
					// When the camera can't be used, the lens snaps to the target, so the feed
					// stays sharp.
					_afLensDiopter = rawTarget;
				}
			}
			// Stored after both branches so the next update's zoom check compares against this
			// frame.
			_afLastFov = fovNow;
			if (fmode == CameraFocusMode.Auto) {
				// Each zone adds its defocus beyond the sharpness tolerance: a lens at 0.5
				// diopters with a zone at 1 m gives 0.5 − 0.18 = 0.32. The mean is smoothed with a
				// different time constant while the lens is still racking.
				float areaError = 0f;
				float padding;
				for (int i = 0; i < _afRays.Length; i++) {
					float areaClearance = Mathf.Abs(_afLensDiopter - 1f / _afRays[i]);
					areaError += Mathf.Max(0f, areaClearance - cal);
				}
				areaError /= _afRays.Length;
				padding = Mathf.Abs(_afLensDiopter - _afTargetDiopter) > 0.001f ? Constants.Focus.AreaRackSmoothing : Constants.Focus.AreaSmoothing;
				// 1 − exp(−dt/τ) makes the smoothing independent of frame rate.
				_afAreaError = Mathf.Lerp(_afAreaError, areaError, 1f - Mathf.Exp(-dt / padding));
				// From here on, rawTarget holds the defocus amount, no longer a focus target; the
				// magnitude of any running hunt is added to it.
				rawTarget = _afAreaError + Mathf.Abs(liveHunt);
			} else {
				_afAreaError = 0f;
				rawTarget = Mathf.Abs(_afLensDiopter + liveHunt - _afTargetDiopter);
			}
			// The gain is capped at 4 and square-rooted, so zoom at most doubles the blur: a
			// defocus of 0.4 at full gain gives 0.4 × 0.75 × 2 = 0.6.
			float gain = Mathf.Min(fovGain, fovBreathMaxGain);
			const float pix = 0.75f;
			const float r0 = 0.5f;
			float rawBlur = Mathf.Clamp01(rawTarget * pix * Mathf.Pow(gain, r0));
			// Blur changes by at most dt / 0.1 per update, so going from 0 to 1 takes 0.1 s.
			_afBlur = Mathf.MoveTowards(_afBlur, rawBlur, dt / 0.10f);
			float displayedDiopter = _afLensDiopter + liveHunt;

			// Skips the speed calculation on frames with almost no time step, which would divide
			// by near zero; the last diopter is still updated below.
			if (dt > 0.0001f) {
				// OSD breath follows lens speed with a first-order lag.
				float k = (displayedDiopter - _afLastDiopter) / dt;
				float rawBreath = Mathf.Clamp(k * Constants.Focus.BreathScale, -Constants.Focus.BreathMax, Constants.Focus.BreathMax);
				const float breathLag = 6f;
				_afBreath = Mathf.Lerp(_afBreath, rawBreath, 1f - Mathf.Exp(-dt * breathLag));
			}
			_afLastDiopter = displayedDiopter;
		}

		/// <summary>
		/// Casts one centre ray and four at ±0.1 viewport around it. _afRayHistory holds three
		/// samples of five zones, with the slot at sample index × 5, so each zone's median over the
		/// last three samples drops a single spike. The sorted middle of the five zone medians is
		/// returned.
		/// </summary>
		float SampleSubjectDistance(Camera cam) {
			const float rayOffset = 0.1f;
			int slot = _afRecentIndex * 5;
			_afRayHistory[slot] = CastSubject(cam, 0.5f, 0.5f);
			_afRayHistory[slot + 1] = CastSubject(cam, 0.5f - rayOffset, 0.5f - rayOffset);
			_afRayHistory[slot + 2] = CastSubject(cam, 0.5f + rayOffset, 0.5f - rayOffset);
			_afRayHistory[slot + 3] = CastSubject(cam, 0.5f - rayOffset, 0.5f + rayOffset);
			_afRayHistory[slot + 4] = CastSubject(cam, 0.5f + rayOffset, 0.5f + rayOffset);
			_afRecentIndex = (_afRecentIndex + 1) % 3;
			for (int zone = 0; zone < 5; zone++) {
				_afRays[zone] = Median(_afRayHistory[zone], _afRayHistory[5 + zone], _afRayHistory[10 + zone]);
				_afSorted[zone] = _afRays[zone];
			}
			Array.Sort(_afSorted);
			// The median zone is taken as the subject distance.
			return _afSorted[2];
		}

		/// <summary>
		/// Returns a new array of the given length with every element set to value.
		/// </summary>
		static float[] Filled(int count, float value) {
			float[] result = new float[count];
			for (int i = 0; i < count; i++) {
				result[i] = value;
			}

			return result;
		}

		static float CastSubject(Camera cam, float x, float y) {
			Vector3 dir = cam.ViewportPointToRay(new Vector3(x, y, 0f)).direction;
			RaycastHit hit;
			// Layer 2 (Unity's Ignore Raycast layer) and trigger colliders are excluded. Nothing
			// hit within 120 m counts as 60 m, and closer hits are floored at 0.3 m.
			if (!Physics.Raycast(cam.transform.position, dir, out hit, 120f, ~(1 << 2), QueryTriggerInteraction.Ignore)) {
				return 60f;
			}

			return Mathf.Max(0.3f, hit.distance);
		}

		/// <summary>
		/// Middle of three values: for 1, 5, 3 it computes max(min(1,5)=1, min(5,3)=3) = 3.
		/// </summary>
		static float Median(float a, float b, float c) {
			return Mathf.Max(Mathf.Min(a, b), Mathf.Min(Mathf.Max(a, b), c));
		}

		/// <summary>
		/// Restarts any running hunt from zero; the random sign sends half of all hunts toward near
		/// and half toward far.
		/// </summary>
		void StartFocusHunt(float amplitude) {
			_afHuntTime = 0f;
			_afHuntAmp = amplitude * (Random.value > 0.5f ? 1f : -1f);
		}

		/// <summary>
		/// Waits 20–50 s in light; full darkness multiplies that by 0.4, giving 8–20 s.
		/// </summary>
		void ScheduleIdleHunt(float now, float dark) {
			const float minInterval = 20f;
			const float maxInterval = 50f;
			const float darknessReduction = 0.6f;
			float shortened = Mathf.Lerp(1f, 1f - darknessReduction, dark);
			_afNextIdleHunt = now + Random.Range(minInterval, maxInterval) * shortened;
		}

		// Blur veil: a Gaussian blur over the whole image.
		internal void DrawAutoFocusBlur() {
			if (_afBlur <= 0.002f) {
				return;
			}
			RenderTexture target = _feedTexture;
			if (target == null) {
				return;
			}
			// Without the veil material there is no blur pass, and the feed stays sharp.
			if (!LoadVeilMaterial() || _veilMat == null) {
				return;
			}
			CreateFocusBlend();

			// Blurs at half resolution, never below 2 pixels on a side.
			int w = Mathf.Max(2, target.width / 2);
			int h = Mathf.Max(2, target.height / 2);
			// The float format is used only once CreateFocusBlend has confirmed it is supported;
			// otherwise the feed's own format is used.
			RenderTextureFormat fmt = _focusBlend != null
				? RenderTextureFormat.RGB111110Float
				: target.format;
			RenderTexture blurA = FocusTemp(w, h, fmt);
			RenderTexture blurB = FocusTemp(w, h, fmt);

			float spread = _afBlur * Constants.Focus.BlurStepMax;
			// Downsample, then blur horizontally and vertically.
			Graphics.Blit(target, blurA);
			_veilMat.SetVector("_BlurDir", new Vector4(spread, 0f, 0f, 0f));
			Graphics.Blit(blurA, blurB, _veilMat, 1);
			_veilMat.SetVector("_BlurDir", new Vector4(0f, spread, 0f, 0f));
			Graphics.Blit(blurB, blurA, _veilMat, 1);

			// Below BlurFade the blurred image is mixed in through the sprite alpha; at or above
			// it, or without the blend material, the blur replaces the feed.
			float blend = Mathf.Clamp01(_afBlur / Constants.Focus.BlurFade);
			if (_focusBlend != null && blend < 1f) {
				_focusBlend.color = new Color(1f, 1f, 1f, blend);
				Graphics.Blit(blurA, target, _focusBlend);
			} else {
				Graphics.Blit(blurA, target);
			}

			// The temporaries are returned on every call, so none carry over between frames.
			RenderTexture.ReleaseTemporary(blurA);
			RenderTexture.ReleaseTemporary(blurB);
		}

		void CreateFocusBlend() {
			if (_focusBlendChecked) {
				return;
			}
			_focusBlendChecked = true;
			if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)) {
				return;
			}
			var sh = Shader.Find("Sprites/Default");
			if (sh == null) {
				return;
			}
			_focusBlend = new Material(sh) { name = "VideoCamFocusBlend" };
		}

		static RenderTexture FocusTemp(int width, int height, RenderTextureFormat format) {
			// Bilinear filtering and clamped edges keep the offset blur taps from wrapping across
			// the border.
			var rt = RenderTexture.GetTemporary(width, height, 0, format);
			rt.filterMode = FilterMode.Bilinear;
			rt.wrapMode = TextureWrapMode.Clamp;
			return rt;
		}

		// ---- EXPOSURE ----
		// The feed's exposure catches up with the scene as a camcorder's does: the adapted EV chases the metered one
		// (the raw feed probe), and the error past a dead band, up to a few stops, shows as over- or underexposure.
		void UpdateExposureAdaptation() {
			// dt is capped so a long hitch can't jump the adaptation in one step.
			float dt = Mathf.Min(Time.deltaTime, Constants.Exposure.MaxDeltaTime);
			// Night vision sets its own gain, and an unread probe meters nothing.
			if (!_rawAmbientReady || _nvAmount > 0.5f) {
				_expAdaptedValid = false;
				_expMultiplier = Mathf.MoveTowards(_expMultiplier, 1f, Constants.Exposure.RelaxSpeed * dt);
				return;
			}
			float luma = 0.2126f * _rawAmbient.r + 0.7152f * _rawAmbient.g + 0.0722f * _rawAmbient.b;
			// EV is log2 of luma with a floor: a luma of 0.25 gives −2.
			float ev = Mathf.Log(Mathf.Max(luma, Constants.Exposure.EvFloor), 2f);
			if (!_expAdaptedValid) {
				_expAdaptedValid = true;
				_expSettle = Constants.Exposure.SettleTime;
			}
			// A fresh meter holds on the scene until it settles.
			if (_expSettle > 0f) {
				_expSettle -= dt;
				_expAdaptedEv = ev;
			}
			bool real = VideoCameraConfig.FeedExposure.Value == FeedExposureMode.Real;
			bool brighter = ev > _expAdaptedEv;
			// Real and casual modes each have separate time constants for brightening and
			// darkening scenes.
			float tau = real
				? (brighter ? Constants.Exposure.RealTauRise : Constants.Exposure.RealTauFall)
				: (brighter ? Constants.Exposure.CasualTauRise : Constants.Exposure.CasualTauFall);
			_expAdaptedEv = Mathf.Lerp(_expAdaptedEv, ev, 1f - Mathf.Exp(-dt / tau));
			// A positive error means the scene is brighter than the adapted level, so the image is
			// overexposed. With a dead band of 0.5 and a cap of 2, an error of 1.5 gives 1 stop.
			float error = ev - _expAdaptedEv;
			float stops = error >= 0f
				? Mathf.Clamp(error - (real ? Constants.Exposure.RealDeadOver : Constants.Exposure.CasualDeadOver),
					0f, real ? Constants.Exposure.RealMaxOver : Constants.Exposure.CasualMaxOver)
				: -Mathf.Clamp(-error - (real ? Constants.Exposure.RealDeadUnder : Constants.Exposure.CasualDeadUnder),
					0f, real ? Constants.Exposure.RealMaxUnder : Constants.Exposure.CasualMaxUnder);
			// The shown exposure moves in stops at MaxSlewRate per second; one stop over gives a
			// multiplier of 2.
			float shown = Mathf.MoveTowards(Mathf.Log(_expMultiplier, 2f), stops, Constants.Exposure.MaxSlewRate * dt);
			_expMultiplier = Mathf.Pow(2f, shown);
		}

		void ResetExposure() {
			// The next update starts a new settle period from an unscaled image.
			_expAdaptedValid = false;
			_expMultiplier = 1f;
		}

		// Scales the feed by the exposure error through the tint of a sprite material.
		internal void DrawExposureAdaptation() {
			RenderTexture target = _feedTexture;
			// Skips when the multiplier is within ApplyEpsilon of 1.
			if (target == null || Mathf.Abs(_expMultiplier - 1f) < Constants.Exposure.ApplyEpsilon) {
				return;
			}
			if (_exposureMaterial == null) {
				var sh = Shader.Find("Sprites/Default");
				if (sh == null) {
					return;
				}
				_exposureMaterial = new Material(sh) { name = "VideoCamExposure" };
			}
			// The temporary copy is rebuilt whenever the feed size changes.
			if (_exposureTemp == null || _exposureTemp.width != target.width || _exposureTemp.height != target.height) {
				ReleaseExposureTemp();
				_exposureTemp = new RenderTexture(target.width, target.height, 0, target.format) { name = "VC_ExposureTemp" };
				_exposureTemp.Create();
			}
			float m = _expMultiplier;
			_exposureMaterial.SetColor(ExposureTintId, new Color(m, m, m, 1f));
			// The feed is copied out first because it can't be both source and target; the tinted
			// copy-back multiplies each colour by m.
			Graphics.Blit(target, _exposureTemp);
			Graphics.Blit(_exposureTemp, target, _exposureMaterial);
		}

		void ReleaseExposureTemp() {
			if (_exposureTemp != null) {
				_exposureTemp.Release();
				// Release frees the GPU memory; Destroy removes the texture object.
				Object.Destroy(_exposureTemp);
				_exposureTemp = null;
			}
		}

		void ReleaseExposureResources() {
			ReleaseExposureTemp();
			if (_exposureMaterial != null) {
				Object.Destroy(_exposureMaterial);
				_exposureMaterial = null;
			}
		}

		bool HasUsableBattery() {
			// Items that need no battery always count as charged; otherwise charge must exceed
			// 0.001.
			if (itemProperties == null || !itemProperties.requiresBattery) {
				return true;
			}
			return insertedBattery != null && !insertedBattery.empty && insertedBattery.charge > 0.001f;
		}
		float CurrentCharge() {
			return insertedBattery?.charge ?? 0f;
		}
		// Powered while held, not pocketed, not seated and with a usable battery.
		internal bool IsPowered => playerHeldBy != null && !isPocketed && !_wasSeatedLastFrame && HasUsableBattery();
		int GetBatteryLevel() {
			if (!HasUsableBattery()) {
				return 0;
			}
			// Charge as thousandths rounded up: 0.4567 gives 457. Usable charge is above 0.001, so
			// any live battery reports at least 2, and 0 means dead.
			return Mathf.CeilToInt(CurrentCharge() * 1000f);
		}
		void TrySetBatteryLevel(int level) {
			// Local charge remains a prediction. Only the owner replicates it.
			if (!IsOwner || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) {
				return;
			}
			// An unchanged level is not written again, so the network value isn't touched every
			// tick.
			if (_batteryLevel.Value == level) {
				return;
			}
			try {
				_batteryLevel.Value = level;
			} catch (Exception) {
			}
		}

		/// <summary>
		/// The owner plays the spin-down itself in DrainBattery, so only other instances copy the
		/// level and play it here on a live-to-dead change. Tooltips refresh only when the level
		/// crosses zero.
		/// </summary>
		void OnBatteryLevelChanged(int previous, int current) {
			if (!IsOwner) {
				ApplyBatteryLevel(current);
				if (previous > 0 && current == 0) {
					PlaySpinDown();
				}
			}
			if ((previous == 0) != (current == 0)) {
				RefreshTooltips();
			}
		}

		void ApplyBatteryLevel(int level) {
			// A negative level or a missing battery is ignored; 457 becomes a charge of 0.457.
			if (level < 0 || insertedBattery == null) {
				return;
			}

			if (itemProperties == null || !itemProperties.requiresBattery) {
				return;
			}
			insertedBattery.charge = level / 1000f;
			insertedBattery.empty = level == 0;
		}

		// Twice the item's battery usage.
		float GetBatteryLife() {
			const float lifeScale = 2f;
			float lifeUsage = itemProperties != null ? itemProperties.batteryUsage : 0f;
			// batteryUsage is floored at 1: a usage of 300 gives 600 seconds at a drain multiplier
			// of 1.
			return Mathf.Max(1f, lifeUsage) * lifeScale;
		}

		// Each active effect adds to the same drain.
		float CurrentDrainMultiplier() {
			float multiplier = 0f;
			bool recording = _recordingState.Value;
			// Recording adds idle drain even when the camera isn't powered; a negative config
			// value adds nothing.
			if (IsPowered || recording) {
				multiplier += Mathf.Max(0f, VideoCameraConfig.IdleBatteryDrain.Value);
			}
			if (recording) {
				multiplier += Constants.Battery.RecordDrainMultiplier;
			}
			if (_nightVisionOn.Value) {
				multiplier += Constants.NightVision.BatteryDrainMultiplier;
			}

			return multiplier;
		}

		// This is a naive projection: it assumes the current multiplier never changes from now on, since it sums
		// every drain source in CurrentDrainMultiplier (idle display + recording + night vision) without knowing how
		// long each will stay on.
		// Deliberately a coarse estimate, not a schedule-based prediction.
		int BatteryMinutesRemaining() {
			// −1 means no estimate: no battery is needed or nothing is draining. A charge of 0
			// reports 0 minutes.
			if (itemProperties == null || !itemProperties.requiresBattery) {
				return -1;
			}

			float charge = CurrentCharge();
			if (charge <= 0f) {
				return 0;
			}

			float multiplier = CurrentDrainMultiplier();
			if (multiplier <= 0f) {
				return -1;
			}

			float chargePerSecond = ApplyLithiumBatteriesRate(multiplier / GetBatteryLife());
			if (chargePerSecond <= 0f) {
				return -1;
			}

			// Charge 0.5, multiplier 1 and a life of 600 s give 1/600 per second, so 300 s, or 5
			// minutes, capped at BatteryMinutesRemaining's OSD limit.
			int minutes = Mathf.CeilToInt(charge / chargePerSecond / 60f);
			return Mathf.Clamp(minutes, 0, Constants.Osd.BatteryMinutesCap);
		}

		IEnumerator DrainBattery() {
			float interval = Constants.Battery.DrainInterval;
			WaitForSeconds wait = new WaitForSeconds(interval);

			while (true) {
				yield return wait;
				// Ticks before the object is spawned and network-ready, or without a battery, are
				// skipped, but the loop keeps running.
				if (!IsSpawned || !_networkReady || NetworkObject == null || !NetworkObject.IsSpawned || itemProperties == null || !itemProperties.requiresBattery || insertedBattery == null) {
					continue;
				}

				bool recording = _recordingState.Value;
				bool nightVision = _nightVisionOn.Value;
				// Cleared on every tick, on every instance.
				isBeingUsed = false;

				if (IsOwner) {
					if (!insertedBattery.empty) {
						try {
							// Each tick removes interval / life × multiplier: with a 1 s interval,
							// a 600 s life and a multiplier of 1, that is 1/600 of a charge.
							float totalDrain = CurrentDrainMultiplier();
							if (totalDrain > 0f) {
								float chargePerSecond = ApplyLithiumBatteriesRate(interval / GetBatteryLife() * totalDrain);
								insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - chargePerSecond);
							}

							if (!HasUsableBattery()) {
								insertedBattery.charge = 0f;
								insertedBattery.empty = true;
							}
						} catch (Exception) {
						}
					}
					int liveLevel = GetBatteryLevel();
					// Only a transition from live to dead plays the shutdown.
					if (liveLevel == 0 && _batteryLevel.Value > 0) {
						PlaySpinDown();
						if (recording) {
							RequestStopRecording();
						}
						if (nightVision) {
							RequestLightsOff();
						}
					}
					TrySetBatteryLevel(liveLevel);
				}
			}
		}

		// Loss of power turns night vision off.
		void RequestLightsOff() {
			// The server switches night vision off directly; clients ask the server through the
			// RPC, and a failed send is only logged.
			if (IsServer) {
				if (_nightVisionOn.Value) {
					TrySetNightVision(false);
				}
				return;
			}

			if (!IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) {
				return;
			}

			try {
				RequestLightsOffServerRpc();
			} catch (Exception ex) {
				Plugin.Log.LogDebug("Failed to request lights off: " + ex.Message);
			}
		}

		// Battery death requests shutdown of the camera-owned night-vision state.
		[ServerRpc(RequireOwnership = false)]
		void RequestLightsOffServerRpc() {
			// Anyone may call this; it only acts when night vision is on.
			if (_nightVisionOn.Value) {
				TrySetNightVision(false);
			}
		}

		static float ApplyLithiumBatteriesRate(float drain) {
			// Passes the drain through MoreShipUpgradesCompat, whose result replaces the drain
			// value in both the estimate and the drain coroutine.
			return MoreShipUpgradesCompat.ApplyLithiumBatteriesRate(drain);
		}
	}
}
