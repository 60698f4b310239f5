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
		_crackStageFront.OnValueChanged -= OnCrackStageChanged;
		_crackStageBack.OnValueChanged -= OnCrackStageChanged;
		_zoomFov.OnValueChanged -= OnZoomFovChanged;
		_batteryLevel.OnValueChanged -= OnBatteryLevelChanged;
		base.OnNetworkDespawn();
	}

	public override void OnDestroy()
	{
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
		bool flag = playerHeldBy != null;
		if (flag != _wasHeldLastFrame)
		{
			OnHeldChanged(flag);
			_wasHeldLastFrame = flag;
		}
		bool flag2;
		bool flag3;
		bool flag4;
		bool flag5;
		if (flag)
		{
			if (isPocketed != _wasPocketedLastFrame)
			{
				PauseOnPocket(isPocketed);
				CloseOnPocket(isPocketed);
				ApplyLedVisuals();
				_wasPocketedLastFrame = isPocketed;
			}
			bool flag6 = playerHeldBy != null && !isPocketed && IsInCruiser(playerHeldBy);
			if (flag6 != _wasSeatedLastFrame)
			{
				PauseOnSeat(flag6);
				if (flag6)
				{
					Stow();
				}
				CloseOnPocket(flag6);
				ApplyLedVisuals();
				_wasSeatedLastFrame = flag6;
			}
		}
		else
		{
			_wasPocketedLastFrame = false;
			_wasSeatedLastFrame = false;
		}
		flag2 = flag && !isPocketed && !_wasSeatedLastFrame;
		flag3 = _recorder != null && _recorder.IsActive && _recorder.IsCaptureEnabled && _recorder.CurrentFinalePhase == Recorder.FinalePhase.None;
		ApplyScreenPhase(GetScreenPhase());
		flag4 = _screenPhase == ScreenPhase.Live && !isPocketed && !_wasSeatedLastFrame && IsPanelLit && IsScreenVisible();
		flag5 = flag3 || flag4;
		bool flag7 = _screenPhase != default(ScreenPhase);
		FrameCapture frameCapture = (flag3 ? GetDrivingCapture() : null);
		bool flag8 = flag5 && ((frameCapture != null) ? ShouldRenderCapture(frameCapture) : ShouldRenderFeed(!flag3 && _screenFar));
		UpdateWeatherHold(flag5);
		if (_camera != null && _camera.enabled)
		{
			_camera.enabled = false;
		}
		bool flag9 = flag7 && !isPocketed && !_wasSeatedLastFrame && ScreenOpenAmount > 0.6f;
		if (_screenGlowLight != null && _screenGlowLight.enabled != flag9)
		{
			_screenGlowLight.enabled = flag9;
		}
		if (flag9)
		{
			UpdateScreenGlow();
		}
		if (flag2)
		{
			UpdateZoom();
			UpdateHints();
			MirrorPlayerCamera(forceAll: false);
			AlignBackCamera();
			UpdateCameraBob();
			ApplyRemoteFeedViewpoint();
			UpdateCameraOcclusion(flag8);
			UpdateAutoFocus(flag8);
			UpdateExposureAdaptation();
		}
		else
		{
			StopZoomSfx();
			_afBlur = 0f;
			_afAreaError = 0f;
			_afBreath = 0f;
			ResetExposure();
			if (!flag)
			{
				UpdateCameraOcclusion(flag8);
				UpdateHoverState();
			}
		}
		if (flag8)
		{
			FeedRenderer.Request(this);
		}
		UpdateHandlingSfx(flag2);
		UpdateRecordingRunSfx();
		UpdateSfx();
		if (_recordingState.Value && _bountyTracker != null && _recorder != null && _recorder.IsActive)
		{
			_bountyTracker.Update(Time.deltaTime);
		}
	}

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
		if (this == null || playerHeldBy == null)
		{
			if (_shellOpen)
			{
				CloseShell();
			}
		}
	}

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

	private bool CanEject()
	{
		if (_recorder != null && _recorder.IsActive)
		{
			return true;
		}
		return _hasPendingCassette.Value;
	}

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
		bool value = _cameraMode.Value;
		bool flag = IsPaused() || (!recording && _hasPendingCassette.Value);
		Material ledPauseLightMaterial = AssetsLoader.LedPauseLightMaterial;
		bool flag2 = flag && ledPauseLightMaterial != null;
		Color pauseColor = GetPauseColor(ledPauseLightMaterial);
		if (_redLight != null)
		{
			_redLight.enabled = recording || flag2;
			if (_redLightCaptured)
			{
				if (flag2)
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
			_redLight2.enabled = recording && value;
		}
		Material ledRedLightMaterial = AssetsLoader.LedRedLightMaterial;
		Material ledBlackLightMaterial2 = AssetsLoader.LedBlackLightMaterial;
		if (!(ledRedLightMaterial == null) && !(ledBlackLightMaterial2 == null))
		{
			if (flag)
			{
				Material desired = ledPauseLightMaterial ?? ledBlackLightMaterial2;
				ApplyLedMaterial(_redLightRenderer, desired);
				ApplyLedMaterial(_redLight2Renderer, ledBlackLightMaterial2);
				ApplyLedMaterial(_tallyRenderer, ledBlackLightMaterial2);
			}
			else
			{
				ApplyLedMaterial(_redLightRenderer, recording ? ledRedLightMaterial : ledBlackLightMaterial2);
				ApplyLedMaterial(_redLight2Renderer, (recording && value) ? ledRedLightMaterial : ledBlackLightMaterial2);
				ApplyLedMaterial(_tallyRenderer, recording ? ledRedLightMaterial : ledBlackLightMaterial2);
			}
		}
	}

	private static void ApplyLedMaterial(Renderer renderer, Material desired)
	{
		if (!(renderer == null) && !(desired == null) && !(renderer.sharedMaterial == desired))
		{
			renderer.material = desired;
		}
	}

	private void RefreshTooltips()
	{
		if (!(itemProperties == null))
		{
			bool dead = !HasUsableBattery();
			string[] array = BuildHints(dead, CanEject());
			itemProperties.toolTips = array;
			if (IsHintHolder() && !isPocketed && !IsHintBlocked(playerHeldBy))
			{
				HUDManager.Instance.ChangeControlTipMultiple(array, true, itemProperties);
			}
		}
	}

	private string[] BuildHints(bool dead, bool eject)
	{
		string text = BindLabel(Plugin.Inputs?.EjectCassette);
		if (dead)
		{
			return new string[3]
			{
				GetRecordHint(dead),
				eject ? ("Eject : [" + text + "]") : string.Empty,
				string.Empty
			};
		}
		string text2 = BindLabel(Plugin.Inputs?.ToggleNightVision);
		return new string[3]
		{
			GetRecordHint(dead),
			"Zoom [" + BindLabel(Plugin.Inputs?.ZoomOut) + "/" + BindLabel(Plugin.Inputs?.ZoomIn) + "]  Flip [" + BindLabel(Plugin.Inputs?.FlipCamera) + "]",
			eject ? ("Night Vision [" + text2 + "]  Eject [" + text + "]") : ("Night Vision : [" + text2 + "]")
		};
	}

	private string GetRecordHint(bool dead)
	{
		string text = BindLabel(Plugin.Inputs?.ToggleRecording);
		if (_recordingState.Value)
		{
			return "Pause Recording : [" + text + "]";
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
			return "Start Recording : [" + text + "]";
		}
		return "Resume Recording : [" + text + "]";
	}

	private void HideHints()
	{
		HUDManager instance = HUDManager.Instance;
		if (!(itemProperties == null) && instance.controlTipLines.Length != 0 && instance.controlTipLines[0].text == "Drop " + itemProperties.itemName + " : [G]")
		{
			instance.ClearControlTips();
		}
	}

	private bool IsHintHolder()
	{
		PlayerControllerB localPlayerController = StartOfRound.Instance.localPlayerController;
		if (playerHeldBy != null && localPlayerController != null)
		{
			return playerHeldBy == localPlayerController;
		}
		return false;
	}

	private static string BindLabel(InputAction action)
	{
		if (action == null)
		{
			return "[unbound]";
		}
		try
		{
			string text = action.GetBindingDisplayString() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(text))
			{
				return "[unbound]";
			}
			return text.Split(' ')[0];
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
				return Mathf.Clamp01(Quaternion.Angle(Quaternion.identity, _screenHinge.localRotation) / 110f);
			}
			return _shellOpen ? 1f : 0f;
		}
	}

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
			_shellCloseCutTime = Time.unscaledTimeAsDouble + GetClipLength(_shellAnimation, "ScreenClosing") * 0.63f;
			PlayShellAnimation(opening: false);
			ApplyLensCover(open: false, animate: true);
		}
	}

	private void OnHeldChanged(bool held)
	{
		CancelShellDelay();
		if (held)
		{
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
			_equipDelayCoroutine = StartCoroutine(OpenShellAfter(Constants.Camera.ShellOpenDelay));
		}
		else
		{
			UnsubscribeInput();
			if (!_recordingState.Value)
			{
				CloseShell();
			}
			OnDropped(_lastHolder != null && _lastHolder.isPlayerDead);
		}
		ApplyLedVisuals();
		RefreshTooltips();
	}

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

	private IEnumerator OpenShellAfter(float delay)
	{
		yield return new WaitForSecondsRealtime(delay);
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

	private void ApplyClosedShellPose()
	{
		_shellOpen = false;
		_shellCloseCutTime = 0.0;
		StowWebcam();
		SampleClipEnd(_shellAnimation, "ScreenClosing");
		ApplyLensCover(open: false, animate: false);
		if (_redLight != null)
		{
			_redLight.enabled = false;
		}
	}

	private void ApplyOpenShellPose()
	{
		_shellOpen = true;
		_shellCloseCutTime = 0.0;
		CancelWebcamRaise();
		SampleClipEnd(_shellAnimation, "ScreenOpening");
		ApplyLensCover(open: true, animate: false);
		ApplyWebcamPose(_cameraMode.Value);
	}

	private void PlayShellAnimation(bool opening)
	{
		PlayClip(_shellAnimation, opening ? "ScreenOpening" : "ScreenClosing", reverseOfCurrent: true);
	}

	private void PlayCirclesAnimation(bool playing)
	{
		AnimationState animationState = ((_circlesAnimation != null) ? _circlesAnimation["FilmSpin"] : null);
		if (!(animationState == null))
		{
			if (!playing)
			{
				animationState.speed = 0f;
				return;
			}
			animationState.speed = 1f;
			if (!animationState.enabled)
			{
				animationState.wrapMode = WrapMode.Loop;
				animationState.weight = 1f;
				_circlesAnimation.Play(animationState.name);
			}
		}
	}

	private void PlayWalletAnimation(bool opening, bool eject = false)
	{
		if (_walletOpen != opening || eject)
		{
			_walletOpen = opening;
			if (opening)
			{
				_walletOpenedAt = Time.unscaledTimeAsDouble;
			}
			string text = (opening ? "PocketOpen" : (eject ? "PocketEject" : "PocketClose"));
			if (eject)
			{
				CrossFadeClip(_walletAnimation, text, 0.06f);
				_walletBusyUntil = Time.unscaledTimeAsDouble + GetClipLength(_walletAnimation, text);
				StartDecorLift();
			}
			else
			{
				PlayClip(_walletAnimation, text);
			}
		}
	}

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

	private void UpdateDecorLift()
	{
		if (!(_liftStart < 0.0) && !(_walletDecor == null))
		{
			Transform transform = _walletDecor.transform;
			double num = Time.unscaledTimeAsDouble;
			if (num >= _walletBusyUntil)
			{
				_liftStart = -1.0;
				transform.localPosition = _decorBase;
				if (_decorHidden)
				{
					_decorHidden = false;
					UpdateWalletDecorVisibility();
				}
			}
			else
			{
				float num2 = Mathf.Clamp01((float)((num - _liftStart) / 0.10000000149011612));
				float num3 = 0.06f * (1f - (1f - num2) * (1f - num2));
				Transform parent = transform.parent;
				Vector3 val = ((parent != null) ? parent.InverseTransformVector(parent.up * num3) : (Vector3.up * num3));
				transform.localPosition = _decorBase + val;
			}
		}
	}

	internal bool TryGetEjectPose(out Vector3 position, out Quaternion rotation)
	{
		FindWalletDecor();
		if (_walletDecor == null)
		{
			position = default(Vector3);
			rotation = Quaternion.identity;
			return false;
		}
		Transform transform = _walletDecor.transform;
		position = transform.position;
		rotation = transform.rotation * Quaternion.Euler(Constants.Camera.DecorTurn);
		return true;
	}

	internal void HideEjectDecor()
	{
		if (!(_liftStart < 0.0) && !_decorHidden)
		{
			_decorHidden = true;
			UpdateWalletDecorVisibility();
		}
	}

	private static void CrossFadeClip(Animation animation, string clipName, float fade)
	{
		AnimationState animationState = ((animation != null) ? animation[clipName] : null);
		if (!(animationState == null))
		{
			animationState.wrapMode = WrapMode.ClampForever;
			animationState.speed = 1f;
			animationState.time = 0f;
			animation.CrossFade(clipName, fade);
		}
	}

	private void PlayWebcamAnimation(bool back)
	{
		PlayClip(_webcamAnimation, back ? "WebcamOpen" : "WebcamClose", reverseOfCurrent: true);
	}

	private void ApplyWebcamPose(bool back)
	{
		SampleClipEnd(_webcamAnimation, back ? "WebcamOpen" : "WebcamClose");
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
		yield return new WaitForSecondsRealtime(GetClipLength(_shellAnimation, "ScreenOpening"));
		_webcamRaiseCoroutine = null;
		if (this != null && _shellOpen && _cameraMode.Value)
		{
			PlayWebcamAnimation(back: true);
		}
	}

	private void PressButton(CameraButton button)
	{
		if (!HasStateClips(button))
		{
			PlayButtonClip(button, "Press");
		}
	}

	private void UpdateZoomButtons(int previous, int current)
	{
		if (previous < 0)
		{
			PlayButtonClip(CameraButton.ZoomIn, "Up");
		}
		else if (previous > 0)
		{
			PlayButtonClip(CameraButton.ZoomOut, "Up");
		}
		if (current < 0)
		{
			PlayButtonClip(CameraButton.ZoomIn, "Down");
		}
		else if (current > 0)
		{
			PlayButtonClip(CameraButton.ZoomOut, "Down");
		}
	}

	private void PlayButtonClip(CameraButton button, string suffix)
	{
		Animation animation = _buttonAnimations[(int)button];
		string text = FindClip(animation, suffix);
		if (text != null)
		{
			PlayClip(animation, text);
		}
	}

	private static string FindClip(Animation animation, string suffix)
	{
		if (animation == null)
		{
			return null;
		}
		foreach (AnimationState animationState in animation)
		{
			if (animationState.name.EndsWith(suffix, StringComparison.Ordinal))
			{
				return animationState.name;
			}
		}
		return null;
	}

	private static void PlayClip(Animation animation, string clipName, bool reverseOfCurrent = false)
	{
		AnimationState animationState = ((animation != null) ? animation[clipName] : null);
		if (animationState == null)
		{
			return;
		}
		Transform transform = animation.transform;
		bool flag = false;
		Vector3 val = default(Vector3);
		Quaternion val2 = default(Quaternion);
		Transform[] array = null;
		Vector3[] array2 = null;
		Quaternion[] array3 = null;
		if (reverseOfCurrent && animationState.length > 0f)
		{
			foreach (AnimationState item in animation)
			{
				if (!(item.length <= 0f) && animation.IsPlaying(item.name) && !(item.time >= item.length))
				{
					flag = true;
					break;
				}
			}
			if (flag)
			{
				val = transform.localPosition;
				val2 = transform.localRotation;
				array = animation.GetComponentsInChildren<Transform>(true);
				array2 = new Vector3[array.Length];
				array3 = new Quaternion[array.Length];
				for (int i = 0; i < array.Length; i++)
				{
					array2[i] = array[i].localPosition;
					array3[i] = array[i].localRotation;
				}
			}
		}
		animation.Stop();
		animationState.wrapMode = WrapMode.ClampForever;
		animationState.speed = 1f;
		animationState.weight = 1f;
		animationState.time = 0f;
		animation.Play(clipName);
		animationState.time = ((flag && array != null) ? MatchClipTime(animation, animationState, array, array2, array3) : 0f);
	}

	private static float MatchClipTime(Animation animation, AnimationState state, Transform[] parts, Vector3[] poses, Quaternion[] twists)
	{
		state.enabled = true;
		state.weight = 1f;
		float time = 0f;
		float num = float.MaxValue;
		float num2 = 0f;
		float num3 = state.length;
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j <= 12; j++)
			{
				float num4 = Mathf.Lerp(num2, num3, j / 12f);
				state.time = num4;
				animation.Sample();
				float num5 = 0f;
				for (int k = 0; k < parts.Length; k++)
				{
					num5 += (parts[k].localPosition - poses[k]).sqrMagnitude + Quaternion.Angle(parts[k].localRotation, twists[k]) * 0.0002f;
				}
				if (num5 < num)
				{
					num = num5;
					time = num4;
				}
			}
			float num6 = (num3 - num2) / 12f;
			num2 = Mathf.Max(0f, time - num6);
			num3 = Mathf.Min(state.length, time + num6);
		}
		state.time = time;
		return time;
	}

	private static void SampleClipEnd(Animation animation, string clipName)
	{
		AnimationState animationState = ((animation != null) ? animation[clipName] : null);
		if (!(animationState == null))
		{
			animation.Stop();
			animationState.wrapMode = WrapMode.ClampForever;
			animationState.time = animationState.length;
			animationState.speed = 0f;
			animationState.weight = 1f;
			animationState.enabled = true;
			animation.Sample();
		}
	}
}
