/*
 * Runs the camcorder's per-frame update, releases its resources when it despawns or is destroyed,
 * and drives its shell, webcam, wallet, button and LED visuals and HUD hints. LateUpdate calls a
 * fixed chain of updaters. It then finds held, pocketed and seated transitions by comparing
 * against last-frame flags, and decides whether the feed is rendered through FeedRenderer. Those
 * transitions feed OnHeldChanged and CloseOnPocket, which schedule OpenShell through a coroutine
 * kept in _equipDelayCoroutine; any pending one is cancelled before a new one starts. Clips go
 * through PlayClip, which can start a new clip at the time that best matches the current pose.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Operator.Recording;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject
{
	/// <summary>
	/// Clears the ready flag and leaves the Spawned set first. On the server it also drops the
	/// disconnect callback and calls ServerSyncBlanks, then detaches every value-change handler
	/// that OnDestroy also detaches.
	/// </summary>
	public override void OnNetworkDespawn()
	{
		_networkReady = false;
		Spawned.Remove(this);
		if (IsServer)
		{
			if (base.NetworkManager != null)
			{
				base.NetworkManager.OnClientDisconnectCallback -= OnClientGone;
			}
			ServerSyncBlanks();
		}
		_recordingState.OnValueChanged -= OnRecordingStateChanged;
		_cameraMode.OnValueChanged -= OnCameraModeChanged;
		_nightVisionOn.OnValueChanged -= OnNightVisionChanged;
		_blanksRemaining.OnValueChanged -= OnBlanksRemainingChanged;
		_hasPendingCassette.OnValueChanged -= OnHasPendingCassetteChanged;
		_sessionOpen.OnValueChanged -= OnSessionOpenChanged;
		_tapeClockBase.OnValueChanged -= OnTapeClockChanged;
		_zoomDir.OnValueChanged -= OnZoomDirChanged;
		_buttonPressPulse.OnValueChanged -= OnButtonPressPulseChanged;
		// Both crack stages share one handler, so it is removed from each variable separately.
		_crackStageFront.OnValueChanged -= OnCrackStageChanged;
		_crackStageBack.OnValueChanged -= OnCrackStageChanged;
		_zoomFov.OnValueChanged -= OnZoomFovChanged;
		_batteryLevel.OnValueChanged -= OnBatteryLevelChanged;
		base.OnNetworkDespawn();
	}

	public override void OnDestroy()
	{
		// Removing a delegate that is not subscribed is a no-op in C#, so repeating the removals
		// after OnNetworkDespawn does no harm.
		if (base.IsSpawned)
		{
			_recordingState.OnValueChanged -= OnRecordingStateChanged;
			_cameraMode.OnValueChanged -= OnCameraModeChanged;
			_nightVisionOn.OnValueChanged -= OnNightVisionChanged;
			_blanksRemaining.OnValueChanged -= OnBlanksRemainingChanged;
			_hasPendingCassette.OnValueChanged -= OnHasPendingCassetteChanged;
			_sessionOpen.OnValueChanged -= OnSessionOpenChanged;
			_tapeClockBase.OnValueChanged -= OnTapeClockChanged;
			_zoomDir.OnValueChanged -= OnZoomDirChanged;
			_buttonPressPulse.OnValueChanged -= OnButtonPressPulseChanged;
			_crackStageFront.OnValueChanged -= OnCrackStageChanged;
			_crackStageBack.OnValueChanged -= OnCrackStageChanged;
			_zoomFov.OnValueChanged -= OnZoomFovChanged;
			_batteryLevel.OnValueChanged -= OnBatteryLevelChanged;
		}
		UnsubscribeInput();
		TryStopRecording(false);
		if (_nearBlurShort)
		{
			RestoreNearBlur();
		}
		// Both cameras drop their target texture before the feed texture is released, so neither
		// camera is left pointing at a destroyed RenderTexture.
		if (_camera != null)
		{
			_camera.targetTexture = null;
		}
		if (_backCamera != null)
		{
			_backCamera.targetTexture = null;
		}
		if (_feedTexture != null)
		{
			_feedTexture.Release();
			Object.Destroy(_feedTexture);
			_feedTexture = null;
		}
		if (_ambientProbeRt != null)
		{
			_ambientProbeRt.Release();
			Object.Destroy(_ambientProbeRt);
			_ambientProbeRt = null;
		}
		if (_rawProbeRt != null)
		{
			_rawProbeRt.Release();
			Object.Destroy(_rawProbeRt);
			_rawProbeRt = null;
		}
		if (_occlusionBlurTempA != null)
		{
			_occlusionBlurTempA.Release();
			Object.Destroy(_occlusionBlurTempA);
			_occlusionBlurTempA = null;
		}
		if (_occlusionBlurTempB != null)
		{
			_occlusionBlurTempB.Release();
			Object.Destroy(_occlusionBlurTempB);
			_occlusionBlurTempB = null;
		}
		if (_occlusionBlackTexture != null)
		{
			Object.Destroy(_occlusionBlackTexture);
			_occlusionBlackTexture = null;
		}
		_occlusionVignetteTexture = null;
		if (_occlusionOverlayMaterial != null)
		{
			Object.Destroy(_occlusionOverlayMaterial);
			_occlusionOverlayMaterial = null;
		}
		if (_focusBlend != null)
		{
			Object.Destroy(_focusBlend);
			_focusBlend = null;
		}
		ReleaseExposureResources();
		ReleaseRainRts();
		ReleaseCrackRts();
		if (_crackBakeMat != null)
		{
			Object.Destroy(_crackBakeMat);
			_crackBakeMat = null;
		}
		if (_glassApplyMat != null)
		{
			Object.Destroy(_glassApplyMat);
			_glassApplyMat = null;
		}
		ReleaseNightVision();
		if (_nvMat != null)
		{
			Object.Destroy(_nvMat);
			_nvMat = null;
		}
		ReleaseWeatherHold();
		ReleaseCamcorderRts();
		if (_camcorderMat != null)
		{
			Object.Destroy(_camcorderMat);
			_camcorderMat = null;
		}
		if (_screenMaterial != null)
		{
			Object.Destroy(_screenMaterial);
			_screenMaterial = null;
		}
		if (_veilMat != null)
		{
			Object.Destroy(_veilMat);
			_veilMat = null;
		}
		base.OnDestroy();
	}

	public override void LateUpdate()
	{
		base.LateUpdate();
		// Unity's overloaded equality makes this true once the object is destroyed, so the frame
		// stops if base.LateUpdate destroyed it.
		if (this == null)
		{
			return;
		}
		UpdateDecorLift();
		SyncInside();
		UpdateUnderwater();
		UpdateChainClose();
		CheckWorthless();
		UpdateAudioDuckGain();
		UpdateCrackDetection();
		UpdateNightVisionTransition();
		UpdateFear();
		UpdateFilmingVisuals();
		UpdateParts();
		UpdateNearBlur();
		bool held = playerHeldBy != null;
		// Edge detection: OnHeldChanged runs only on the frame the held state flips.
		if (held != _wasHeldLastFrame)
		{
			OnHeldChanged(held);
			_wasHeldLastFrame = held;
		}
		bool equipped;
		bool capturing;
		bool screenLive;
		bool feedWanted;
		if (held)
		{
			// Pocket and seat changes are tracked only while held. Each transition reapplies the
			// LEDs and either closes the shell or schedules it to reopen.
			if (isPocketed != _wasPocketedLastFrame)
			{
				PauseOnPocket(isPocketed);
				CloseOnPocket(isPocketed);
				ApplyLedVisuals();
				_wasPocketedLastFrame = isPocketed;
			}
			bool seated = playerHeldBy != null && !isPocketed && IsInCruiser(playerHeldBy);
			if (seated != _wasSeatedLastFrame)
			{
				PauseOnSeat(seated);
				if (seated)
				{
					Stow();
				}
				CloseOnPocket(seated);
				ApplyLedVisuals();
				_wasSeatedLastFrame = seated;
			}
		}
		else
		{
			// When not held, both flags reset, so the next pickup compares against an unpocketed,
			// unseated baseline.
			_wasPocketedLastFrame = false;
			_wasSeatedLastFrame = false;
		}
		// _wasSeatedLastFrame was already updated above, so here it holds this frame's seated
		// state.
		equipped = held && !isPocketed && !_wasSeatedLastFrame;
		// Capturing needs an active recorder with capture enabled and no finale phase running.
		capturing = _recorder != null && _recorder.IsActive && _recorder.IsCaptureEnabled && _recorder.CurrentFinalePhase == Recorder.FinalePhase.None;
		ApplyScreenPhase(GetScreenPhase());
		screenLive = _screenPhase == ScreenPhase.Live && !isPocketed && !_wasSeatedLastFrame && IsPanelLit && IsScreenVisible();
		feedWanted = capturing || screenLive;
		bool screenOn = _screenPhase != default(ScreenPhase);
		FrameCapture drivingCapture = (capturing ? GetDrivingCapture() : null);
		// A driving capture decides through ShouldRenderCapture. Otherwise ShouldRenderFeed gets
		// true only when not capturing and _screenFar is set. For example, capturing with no
		// driving capture calls ShouldRenderFeed(false).
		bool renderFeed = feedWanted && ((drivingCapture != null) ? ShouldRenderCapture(drivingCapture) : ShouldRenderFeed(!capturing && _screenFar));
		UpdateWeatherHold(feedWanted);
		// The feed camera is kept disabled here; frames are produced only through
		// FeedRenderer.Request below.
		if (_camera != null && _camera.enabled)
		{
			_camera.enabled = false;
		}
		// Glow needs a non-default screen phase and the item not pocketed or seated. The screen
		// must also be opened past ScreenGlowOpenStart on the 0..1 ScreenOpenAmount scale.
		bool glowOn = screenOn && !isPocketed && !_wasSeatedLastFrame && ScreenOpenAmount > Constants.Visual.ScreenGlowOpenStart;
		if (_screenGlowLight != null && _screenGlowLight.enabled != glowOn)
		{
			_screenGlowLight.enabled = glowOn;
		}
		if (glowOn)
		{
			UpdateScreenGlow();
		}
		// Only an equipped camera runs zoom, hints, viewpoint, occlusion, focus and exposure.
		// Otherwise the autofocus values are zeroed and exposure is reset.
		if (equipped)
		{
			UpdateZoom();
			UpdateHints();
			MirrorPlayerCamera(forceAll: false);
			AlignBackCamera();
			UpdateCameraBob();
			ApplyRemoteFeedViewpoint();
			UpdateCameraOcclusion(renderFeed);
			UpdateAutoFocus(renderFeed);
			UpdateExposureAdaptation();
		}
		else
		{
			StopZoomSfx();
			_afBlur = 0f;
			_afAreaError = 0f;
			_afBreath = 0f;
			ResetExposure();
			// Occlusion and hover keep updating for a dropped camera, but not for one that is
			// pocketed or seated.
			if (!held)
			{
				UpdateCameraOcclusion(renderFeed);
				UpdateHoverState();
			}
		}
		if (renderFeed)
		{
			FeedRenderer.Request(this);
		}
		UpdateHandlingSfx(equipped);
		UpdateRecordingRunSfx();
		UpdateSfx();
		// The bounty tracker advances only while the recording flag is set and the recorder is
		// active.
		if (_recordingState.Value && _bountyTracker != null && _recorder != null && _recorder.IsActive)
		{
			_bountyTracker.Update(Time.deltaTime);
		}
	}

	/// <summary>
	/// Refreshes cached references, the camera target and the LEDs, then starts or pauses the
	/// film-spin clip.
	/// </summary>
	private void ApplyRecordingVisuals(bool recording)
	{
		CacheVisualReferences();
		SetupCameraTarget();
		ApplyLedVisuals();
		if (recording)
		{
			PlayCirclesAnimation(playing: true);
			return;
		}
		PlayCirclesAnimation(playing: false);
		// When recording stops on a destroyed or unheld camera, an open shell is closed.
		if (this == null || playerHeldBy == null)
		{
			if (_shellOpen)
			{
				CloseShell();
			}
		}
	}

	/// <summary>
	/// Returns false while recording. When not recording, it returns true if a session is open or
	/// the recorder is active; otherwise it returns true only when the tape clock base is above
	/// zero. For example, with no session, no active recorder and a clock base of 12.5, it returns
	/// true.
	/// </summary>
	private bool IsPaused()
	{
		if (!_recordingState.Value)
		{
			if (!_sessionOpen.Value)
			{
				if (_recorder == null || !_recorder.IsActive)
				{
					return _tapeClockBase.Value > 0.0;
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Ejecting is possible with an active recorder or a pending cassette.
	/// </summary>
	private bool CanEject()
	{
		if (_recorder != null && _recorder.IsActive)
		{
			return true;
		}
		return _hasPendingCassette.Value;
	}

	/// <summary>
	/// Prefers the material's base-color property, then its color property, and falls back to
	/// DefaultPauseColor when the material is null or has neither.
	/// </summary>
	private static Color GetPauseColor(Material pauseMaterial)
	{
		if (pauseMaterial != null)
		{
			if (pauseMaterial.HasProperty(PauseMaterialBaseColorId))
			{
				return pauseMaterial.GetColor(PauseMaterialBaseColorId);
			}
			if (pauseMaterial.HasProperty(PauseMaterialColorId))
			{
				return pauseMaterial.GetColor(PauseMaterialColorId);
			}
		}
		return DefaultPauseColor;
	}

	/// <summary>
	/// A pocketed camera turns off both lights and blacks out all three LED renderers. Otherwise,
	/// paused also covers a pending cassette while not recording.
	/// </summary>
	private void ApplyLedVisuals()
	{
		if (isPocketed)
		{
			if (_redLight != null)
			{
				_redLight.enabled = false;
			}
			if (_redLight2 != null)
			{
				_redLight2.enabled = false;
			}
			Material ledBlackLightMaterial = AssetsLoader.LedBlackLightMaterial;
			if (ledBlackLightMaterial != null)
			{
				ApplyLedMaterial(_redLightRenderer, ledBlackLightMaterial);
				ApplyLedMaterial(_redLight2Renderer, ledBlackLightMaterial);
				ApplyLedMaterial(_tallyRenderer, ledBlackLightMaterial);
			}
			return;
		}
		bool recording = _recordingState.Value;
		bool back = _cameraMode.Value;
		bool paused = IsPaused() || (!recording && _hasPendingCassette.Value);
		Material pauseMaterial = AssetsLoader.LedPauseLightMaterial;
		bool showPauseLight = paused && pauseMaterial != null;
		Color pauseColor = GetPauseColor(pauseMaterial);
		if (_redLight != null)
		{
			_redLight.enabled = recording || showPauseLight;
			// The light's own temperature and colour are restored only when they were captured
			// earlier. Otherwise only the pause colour is ever written.
			if (_redLightCaptured)
			{
				if (showPauseLight)
				{
					_redLight.useColorTemperature = false;
					_redLight.color = pauseColor;
				}
				else
				{
					_redLight.useColorTemperature = _redLightUseTemperature;
					_redLight.colorTemperature = _redLightTemperature;
					_redLight.color = _redLightColor;
				}
			}
		}
		if (_redLight2 != null)
		{
			// The second light is on only when recording in back-camera mode.
			_redLight2.enabled = recording && back;
		}
		Material redMaterial = AssetsLoader.LedRedLightMaterial;
		Material blackMaterial = AssetsLoader.LedBlackLightMaterial;
		// Renderer materials change only when both the red and black materials are loaded. While
		// paused, only the main LED shows the pause material.
		if (!(redMaterial == null) && !(blackMaterial == null))
		{
			if (paused)
			{
				ApplyLedMaterial(_redLightRenderer, pauseMaterial ?? blackMaterial);
				ApplyLedMaterial(_redLight2Renderer, blackMaterial);
				ApplyLedMaterial(_tallyRenderer, blackMaterial);
			}
			else
			{
				ApplyLedMaterial(_redLightRenderer, recording ? redMaterial : blackMaterial);
				ApplyLedMaterial(_redLight2Renderer, (recording && back) ? redMaterial : blackMaterial);
				ApplyLedMaterial(_tallyRenderer, recording ? redMaterial : blackMaterial);
			}
		}
	}

	/// <summary>
	/// Skips the assignment when the renderer already shows the desired material, or when either
	/// argument is null.
	/// </summary>
	private static void ApplyLedMaterial(Renderer renderer, Material desired)
	{
		if (!(renderer == null) && !(desired == null) && !(renderer.sharedMaterial == desired))
		{
			renderer.material = desired;
		}
	}

	/// <summary>
	/// The hint set is always stored on the item properties. It is pushed to the HUD only for the
	/// local holder, when not pocketed and not blocked.
	/// </summary>
	private void RefreshTooltips()
	{
		if (!(itemProperties == null))
		{
			string[] hints = BuildHints(!HasUsableBattery(), CanEject());
			itemProperties.toolTips = hints;
			if (IsHintHolder() && !isPocketed && !IsHintBlocked(playerHeldBy))
			{
				HUDManager.Instance.ChangeControlTipMultiple(hints, true, itemProperties);
			}
		}
	}

	/// <summary>
	/// Always returns three lines. A dead battery gives the record hint, an optional eject line and
	/// a blank line. Otherwise the lines are record, zoom/flip, and night vision with eject added
	/// when ejecting is possible.
	/// </summary>
	private string[] BuildHints(bool dead, bool eject)
	{
		string ejectKey = BindLabel(Plugin.Inputs?.EjectCassette);
		if (dead)
		{
			return new string[3]
			{
				GetRecordHint(dead),
				eject ? ("Eject : [" + ejectKey + "]") : string.Empty,
				string.Empty
			};
		}
		string nightVisionKey = BindLabel(Plugin.Inputs?.ToggleNightVision);
		return new string[3]
		{
			GetRecordHint(dead),
			"Zoom [" + BindLabel(Plugin.Inputs?.ZoomOut) + "/" + BindLabel(Plugin.Inputs?.ZoomIn) + "]  Flip [" + BindLabel(Plugin.Inputs?.FlipCamera) + "]",
			eject ? ("Night Vision [" + nightVisionKey + "]  Eject [" + ejectKey + "]") : ("Night Vision : [" + nightVisionKey + "]")
		};
	}

	/// <summary>
	/// Checked in priority order: recording, dead battery, no blanks and no pending cassette,
	/// recorder disabled or unavailable, then Start or Resume depending on IsPaused.
	/// </summary>
	private string GetRecordHint(bool dead)
	{
		string recordKey = BindLabel(Plugin.Inputs?.ToggleRecording);
		if (_recordingState.Value)
		{
			return "Pause Recording : [" + recordKey + "]";
		}
		if (dead)
		{
			return "Battery empty";
		}
		if (_blanksRemaining.Value <= 0 && !_hasPendingCassette.Value)
		{
			return "No blank cassettes";
		}
		RecordingBlock recordingBlock = GetRecordingBlock(_camera);
		if (recordingBlock == RecordingBlock.Disabled || recordingBlock == RecordingBlock.Unavailable)
		{
			return "Recorder offline";
		}
		if (!IsPaused())
		{
			return "Start Recording : [" + recordKey + "]";
		}
		return "Resume Recording : [" + recordKey + "]";
	}

	/// <summary>
	/// Clears the tips only when the first line is this item's drop hint, so another item's tips
	/// are left alone.
	/// </summary>
	private void HideHints()
	{
		HUDManager hud = HUDManager.Instance;
		if (!(itemProperties == null) && hud.controlTipLines.Length != 0 && hud.controlTipLines[0].text == "Drop " + itemProperties.itemName + " : [G]")
		{
			hud.ClearControlTips();
		}
	}

	private bool IsHintHolder()
	{
		PlayerControllerB localPlayer = StartOfRound.Instance.localPlayerController;
		if (playerHeldBy != null && localPlayer != null)
		{
			return playerHeldBy == localPlayer;
		}
		return false;
	}

	/// <summary>
	/// Returns the first space-separated token of the binding display string. A display string "Q
	/// (hold)" yields "Q". A null action, a blank string or an exception yields "[unbound]".
	/// </summary>
	private static string BindLabel(InputAction action)
	{
		if (action == null)
		{
			return "[unbound]";
		}
		try
		{
			string display = action.GetBindingDisplayString() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(display))
			{
				return "[unbound]";
			}
			return display.Split(' ')[0];
		}
		catch (Exception)
		{
			return "[unbound]";
		}
	}

	internal float ScreenOpenAmount
	{
		get
		{
			if (_screenHinge != null)
			{
				// Hinge angle from identity divided by ScreenOpenAngle, clamped to 0..1; a hinge
				// at half the open angle gives 0.5. Without a hinge, the value is 1 or 0 from
				// _shellOpen.
				return Mathf.Clamp01(Quaternion.Angle(Quaternion.identity, _screenHinge.localRotation) / Constants.Camera.ScreenOpenAngle);
			}
			return _shellOpen ? 1f : 0f;
		}
	}

	/// <summary>
	/// Does nothing if already open. The webcam is stowed first and raised again only after the
	/// shell clip finishes.
	/// </summary>
	private void OpenShell()
	{
		if (!_shellOpen)
		{
			_shellOpen = true;
			StowWebcam();
			PlayShellAnimation(opening: true);
			ApplyLensCover(open: true, animate: true);
			RaiseWebcamWithShell();
		}
	}

	private void CloseShell()
	{
		if (_shellOpen)
		{
			_shellOpen = false;
			StowWebcam();
			// The cut time is now plus the close clip's length times ShellCloseCut.
			_shellCloseCutTime = Time.unscaledTimeAsDouble + GetClipLength(_shellAnimation, Constants.Assets.ScreenShellCloseAnimationName) * Constants.Camera.ShellCloseCut;
			PlayShellAnimation(opening: false);
			ApplyLensCover(open: false, animate: true);
		}
	}

	/// <summary>
	/// Any pending delayed open is cancelled first, so a stale coroutine cannot open the shell
	/// after the state changes.
	/// </summary>
	private void OnHeldChanged(bool held)
	{
		CancelShellDelay();
		if (held)
		{
			// Read before _lastHolder is overwritten, because it describes the previous holder.
			bool fromDeadHolder = _lastHolder != null && _lastHolder.isPlayerDead;
			_lastHolder = playerHeldBy;
			if (_deadManActive)
			{
				FinalizeHandoffSession();
			}
			if (IsHeldLocally())
			{
				SubscribeInput();
				// The new holder's machine carries on the dead holder's take as its continuation.
				if (fromDeadHolder && _recordingState.Value)
				{
					TryStartRecording(continuation: true);
				}
			}
			else
			{
				UnsubscribeInput();
			}
			// The delayed open is scheduled for every holder, local or remote.
			_equipDelayCoroutine = StartCoroutine(OpenShellAfter(Constants.Camera.ShellOpenDelay));
		}
		else
		{
			UnsubscribeInput();
			// On drop, the shell closes only when not recording. OnDropped is told whether the
			// last holder died.
			if (!_recordingState.Value)
			{
				CloseShell();
			}
			OnDropped(_lastHolder != null && _lastHolder.isPlayerDead);
		}
		ApplyLedVisuals();
		RefreshTooltips();
	}

	/// <summary>
	/// Stowing closes the shell at once; unstowing schedules it to open after SlotOpenDelay.
	/// </summary>
	private void CloseOnPocket(bool stowed)
	{
		CancelShellDelay();
		if (stowed)
		{
			CloseShell();
		}
		else
		{
			_equipDelayCoroutine = StartCoroutine(OpenShellAfter(Constants.Camera.SlotOpenDelay));
		}
	}

	private void Stow() => PlayWalletAnimation(opening: false);

	/// <summary>
	/// Waits in real time, then checks again that the camera still exists and is held, unpocketed
	/// and unseated before opening.
	/// </summary>
	private IEnumerator OpenShellAfter(float delay)
	{
		yield return new WaitForSecondsRealtime(delay);
		// The handle is cleared first so CancelShellDelay will not stop a coroutine that has
		// already finished.
		_equipDelayCoroutine = null;
		if (this != null && playerHeldBy != null && !isPocketed && !_wasSeatedLastFrame)
		{
			OpenShell();
		}
	}

	private void CancelShellDelay()
	{
		if (_equipDelayCoroutine != null)
		{
			StopCoroutine(_equipDelayCoroutine);
			_equipDelayCoroutine = null;
		}
	}

	/// <summary>
	/// Snaps to the closed pose without animation by sampling the close clip's last frame. It also
	/// turns off the main light.
	/// </summary>
	private void ApplyClosedShellPose()
	{
		_shellOpen = false;
		_shellCloseCutTime = 0.0;
		StowWebcam();
		SampleClipEnd(_shellAnimation, Constants.Assets.ScreenShellCloseAnimationName);
		ApplyLensCover(open: false, animate: false);
		if (_redLight != null)
		{
			_redLight.enabled = false;
		}
	}

	/// <summary>
	/// Snaps to the open pose and sets the webcam pose for the current camera mode.
	/// </summary>
	private void ApplyOpenShellPose()
	{
		_shellOpen = true;
		_shellCloseCutTime = 0.0;
		CancelWebcamRaise();
		SampleClipEnd(_shellAnimation, Constants.Assets.ScreenShellAnimationName);
		ApplyLensCover(open: true, animate: false);
		ApplyWebcamPose(_cameraMode.Value);
	}

	private void PlayShellAnimation(bool opening)
	{
		PlayClip(_shellAnimation, opening ? Constants.Assets.ScreenShellAnimationName : Constants.Assets.ScreenShellCloseAnimationName, reverseOfCurrent: true);
	}

	/// <summary>
	/// Pausing sets speed to 0 and keeps the time, so playing again resumes from the same frame.
	/// Play is called only when the state is not already enabled.
	/// </summary>
	private void PlayCirclesAnimation(bool playing)
	{
		AnimationState spinState = ((_circlesAnimation != null) ? _circlesAnimation[Constants.Assets.FilmSpinAnimationName] : null);
		if (!(spinState == null))
		{
			if (!playing)
			{
				spinState.speed = 0f;
				return;
			}
			spinState.speed = 1f;
			if (!spinState.enabled)
			{
				spinState.wrapMode = WrapMode.Loop;
				spinState.weight = 1f;
				_circlesAnimation.Play(spinState.name);
			}
		}
	}

	/// <summary>
	/// Runs only when the target state changes or an eject is forced. Eject crossfades, records
	/// when the wallet is busy until, and starts the decor lift.
	/// </summary>
	private void PlayWalletAnimation(bool opening, bool eject = false)
	{
		if (_walletOpen != opening || eject)
		{
			_walletOpen = opening;
			if (opening)
			{
				_walletOpenedAt = Time.unscaledTimeAsDouble;
			}
			string clipName = (opening ? Constants.Assets.PocketOpenAnimationName : (eject ? Constants.Assets.PocketEjectAnimationName : Constants.Assets.PocketCloseAnimationName));
			if (eject)
			{
				CrossFadeClip(_walletAnimation, clipName, Constants.Camera.EjectCrossfade);
				_walletBusyUntil = Time.unscaledTimeAsDouble + GetClipLength(_walletAnimation, clipName);
				StartDecorLift();
			}
			else
			{
				PlayClip(_walletAnimation, clipName);
			}
		}
	}

	/// <summary>
	/// Restarts the lift from the decor's base position and unhides the decor if it was hidden.
	/// </summary>
	private void StartDecorLift()
	{
		FindWalletDecor();
		if (!(_walletDecor == null))
		{
			_liftStart = Time.unscaledTimeAsDouble;
			_walletDecor.transform.localPosition = _decorBase;
			if (_decorHidden)
			{
				_decorHidden = false;
				UpdateWalletDecorVisibility();
			}
		}
	}

	/// <summary>
	/// A negative _liftStart means no lift is running. At _walletBusyUntil the decor returns to its
	/// base and is unhidden.
	/// </summary>
	private void UpdateDecorLift()
	{
		if (!(_liftStart < 0.0) && !(_walletDecor == null))
		{
			Transform decor = _walletDecor.transform;
			double now = Time.unscaledTimeAsDouble;
			if (now >= _walletBusyUntil)
			{
				_liftStart = -1.0;
				decor.localPosition = _decorBase;
				if (_decorHidden)
				{
					_decorHidden = false;
					UpdateWalletDecorVisibility();
				}
			}
			else
			{
				float progress = Mathf.Clamp01((float)((now - _liftStart) / Constants.Camera.EjectLiftTime));
				// Ease-out curve: lift = EjectLift × (1 − (1 − p)²). At p = 0.5 this gives 0.75 ×
				// EjectLift.
				float lift = Constants.Camera.EjectLift * (1f - (1f - progress) * (1f - progress));
				Transform parent = decor.parent;
				// The offset follows the parent's up axis, converted into parent-local space so it
				// can be added to the local base.
				Vector3 offset = ((parent != null) ? parent.InverseTransformVector(parent.up * lift) : (Vector3.up * lift));
				decor.localPosition = _decorBase + offset;
			}
		}
	}

	/// <summary>
	/// Returns the decor's world position, with its rotation turned by DecorTurn. Returns false
	/// with default values when the decor is missing.
	/// </summary>
	internal bool TryGetEjectPose(out Vector3 position, out Quaternion rotation)
	{
		FindWalletDecor();
		if (_walletDecor == null)
		{
			position = default(Vector3);
			rotation = Quaternion.identity;
			return false;
		}
		Transform decor = _walletDecor.transform;
		position = decor.position;
		rotation = decor.rotation * Quaternion.Euler(Constants.Camera.DecorTurn);
		return true;
	}

	/// <summary>
	/// Hides the decor only while a lift is running; the lift's end shows it again.
	/// </summary>
	internal void HideEjectDecor()
	{
		if (!(_liftStart < 0.0) && !_decorHidden)
		{
			_decorHidden = true;
			UpdateWalletDecorVisibility();
		}
	}

	/// <summary>
	/// Restarts the clip from time 0, clamped at its end, and blends in over the fade time.
	/// </summary>
	private static void CrossFadeClip(Animation animation, string clipName, float fade)
	{
		AnimationState state = ((animation != null) ? animation[clipName] : null);
		if (!(state == null))
		{
			state.wrapMode = WrapMode.ClampForever;
			state.speed = 1f;
			state.time = 0f;
			animation.CrossFade(clipName, fade);
		}
	}

	private void PlayWebcamAnimation(bool back)
	{
		PlayClip(_webcamAnimation, back ? Constants.Assets.WebcamOpenAnimationName : Constants.Assets.WebcamCloseAnimationName, reverseOfCurrent: true);
	}

	private void ApplyWebcamPose(bool back)
	{
		SampleClipEnd(_webcamAnimation, back ? Constants.Assets.WebcamOpenAnimationName : Constants.Assets.WebcamCloseAnimationName);
	}

	private void StowWebcam()
	{
		CancelWebcamRaise();
		ApplyWebcamPose(back: false);
	}

	private void CancelWebcamRaise()
	{
		if (_webcamRaiseCoroutine != null)
		{
			StopCoroutine(_webcamRaiseCoroutine);
			_webcamRaiseCoroutine = null;
		}
	}

	/// <summary>
	/// The webcam is raised only in back-camera mode, after waiting for the shell clip's length.
	/// </summary>
	private void RaiseWebcamWithShell()
	{
		CancelWebcamRaise();
		if (_cameraMode.Value)
		{
			_webcamRaiseCoroutine = StartCoroutine(RaiseWebcamAfterShell());
		}
	}

	private IEnumerator RaiseWebcamAfterShell()
	{
		yield return new WaitForSecondsRealtime(GetClipLength(_shellAnimation, Constants.Assets.ScreenShellAnimationName));
		_webcamRaiseCoroutine = null;
		// Rechecks that the shell is still open and the mode is still back, since either may have
		// changed during the wait.
		if (this != null && _shellOpen && _cameraMode.Value)
		{
			PlayWebcamAnimation(back: true);
		}
	}

	/// <summary>
	/// Buttons that have their own state clips get no generic press clip.
	/// </summary>
	private void PressButton(CameraButton button)
	{
		if (!HasStateClips(button))
		{
			PlayButtonClip(button, Constants.Assets.ButtonPressClipSuffix);
		}
	}

	/// <summary>
	/// A negative direction maps to ZoomIn and a positive one to ZoomOut. The previous button is
	/// released and then the current one pressed. From -1 to 1, ZoomIn plays up and ZoomOut plays
	/// down.
	/// </summary>
	private void UpdateZoomButtons(int previous, int current)
	{
		if (previous < 0)
		{
			PlayButtonClip(CameraButton.ZoomIn, Constants.Assets.ButtonUpClipSuffix);
		}
		else if (previous > 0)
		{
			PlayButtonClip(CameraButton.ZoomOut, Constants.Assets.ButtonUpClipSuffix);
		}
		if (current < 0)
		{
			PlayButtonClip(CameraButton.ZoomIn, Constants.Assets.ButtonDownClipSuffix);
		}
		else if (current > 0)
		{
			PlayButtonClip(CameraButton.ZoomOut, Constants.Assets.ButtonDownClipSuffix);
		}
	}

	private void PlayButtonClip(CameraButton button, string suffix)
	{
		// Indexed by the enum value, so the array needs a slot for each CameraButton value.
		Animation animation = _buttonAnimations[(int)button];
		string clipName = FindClip(animation, suffix);
		if (clipName != null)
		{
			PlayClip(animation, clipName);
		}
	}

	/// <summary>
	/// Returns the first state, in the Animation's enumeration order, whose name ends with the
	/// suffix, or null.
	/// </summary>
	private static string FindClip(Animation animation, string suffix)
	{
		if (animation == null)
		{
			return null;
		}
		foreach (AnimationState state in animation)
		{
			if (state.name.EndsWith(suffix, StringComparison.Ordinal))
			{
				return state.name;
			}
		}
		return null;
	}

	/// <summary>
	/// With reverseOfCurrent, if any clip is still mid-play, the local pose of every child is
	/// saved. The new clip then starts at the time whose pose best matches it.
	/// </summary>
	private static void PlayClip(Animation animation, string clipName, bool reverseOfCurrent = false)
	{
		AnimationState state = ((animation != null) ? animation[clipName] : null);
		if (state == null)
		{
			return;
		}
		Transform root = animation.transform;
		bool midPlay = false;
		Vector3 rootPosition = default(Vector3);
		Quaternion rootRotation = default(Quaternion);
		Transform[] parts = null;
		Vector3[] poses = null;
		Quaternion[] twists = null;
		if (reverseOfCurrent && state.length > 0f)
		{
			foreach (AnimationState other in animation)
			{
				// The clip being started counts too, so reversing it partway through also keeps
				// its pose.
				if (!(other.length <= 0f) && animation.IsPlaying(other.name) && !(other.time >= other.length))
				{
					midPlay = true;
					break;
				}
			}
			if (midPlay)
			{
				rootPosition = root.localPosition;
				rootRotation = root.localRotation;
				parts = animation.GetComponentsInChildren<Transform>(true);
				poses = new Vector3[parts.Length];
				twists = new Quaternion[parts.Length];
				for (int i = 0; i < parts.Length; i++)
				{
					poses[i] = parts[i].localPosition;
					twists[i] = parts[i].localRotation;
				}
			}
		}
		animation.Stop();
		state.wrapMode = WrapMode.ClampForever;
		state.speed = 1f;
		state.weight = 1f;
		state.time = 0f;
		animation.Play(clipName);
		// Time is set after Play, because Play follows the reset to 0 above.
		state.time = ((midPlay && parts != null) ? MatchClipTime(animation, state, parts, poses, twists) : 0f);
	}

	/// <summary>
	/// Coarse-to-fine search. Each pass samples ClipMatchSteps + 1 evenly spaced times, scoring
	/// squared position error plus weighted angle error. The window then narrows to the best time ±
	/// one step. With length 1 and 10 steps, a best time of 0.3 narrows the next pass to 0.2..0.4.
	/// </summary>
	private static float MatchClipTime(Animation animation, AnimationState state, Transform[] parts, Vector3[] poses, Quaternion[] twists)
	{
		state.enabled = true;
		state.weight = 1f;
		float bestTime = 0f;
		float bestError = float.MaxValue;
		float start = 0f;
		float end = state.length;
		for (int i = 0; i < Constants.Camera.ClipMatchPasses; i++)
		{
			for (int j = 0; j <= Constants.Camera.ClipMatchSteps; j++)
			{
				float sampleTime = Mathf.Lerp(start, end, j / (float)Constants.Camera.ClipMatchSteps);
				state.time = sampleTime;
				animation.Sample();
				float error = 0f;
				for (int k = 0; k < parts.Length; k++)
				{
					error += (parts[k].localPosition - poses[k]).sqrMagnitude + Quaternion.Angle(parts[k].localRotation, twists[k]) * Constants.Camera.ClipMatchAngleWeight;
				}
				if (error < bestError)
				{
					bestError = error;
					bestTime = sampleTime;
				}
			}
			float step = (end - start) / Constants.Camera.ClipMatchSteps;
			start = Mathf.Max(0f, bestTime - step);
			end = Mathf.Min(state.length, bestTime + step);
		}
		state.time = bestTime;
		return bestTime;
	}

	/// <summary>
	/// Freezes the clip on its last frame at zero speed and samples it at once, so the pose applies
	/// without playback.
	/// </summary>
	private static void SampleClipEnd(Animation animation, string clipName)
	{
		AnimationState state = ((animation != null) ? animation[clipName] : null);
		if (!(state == null))
		{
			animation.Stop();
			state.wrapMode = WrapMode.ClampForever;
			state.time = state.length;
			state.speed = 0f;
			state.weight = 1f;
			state.enabled = true;
			animation.Sample();
		}
	}
}
