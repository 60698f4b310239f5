/*
 * Handles the held video camera's controls and networked state. Input callbacks check CanUse,
 * pulse the matching button, then either call server-side setters directly or go through server
 * RPCs, while owner-side setters write zoom, camera mode, fear and inside state. Each Try-setter
 * writes only when this peer is the server (or owner) and the network object is spawned, and it
 * catches and ignores any exception from the write. Change handlers then drive local effects such
 * as recording start, pause or stop, LEDs, tooltips and reels. The tape clock packs paused length
 * and running start into one double, and the night-vision code animates a transition and places an
 * exposure volume on a layer the local player's camera does not include.
 */
using System;
using GameNetcodeStuff;
using Operator.Cassette;
using Operator.Recording;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace Operator
{
    internal sealed partial class VideoCameraItem : GrabbableObject
    {
        /// <summary>
        /// True only when the local player holds this exact item in hand and is free to act: alive,
        /// not at the terminal, not typing, not in a special interact animation and with no quick
        /// menu open. Every input handler and UpdateZoom is gated on it.
        /// </summary>
        private bool CanUse()
        {
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            if (player == null) return false;
            if (this == null || playerHeldBy != player) return false;
            if (player.isPlayerDead) return false;
            if (player.inTerminalMenu) return false;
            if (player.isTypingChat) return false;
            if (player.inSpecialInteractAnimation) return false;
            if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) return false;
            if (player.currentlyHeldObjectServer != this) return false;
            return true;
        }

        private static bool IsHintBlocked(PlayerControllerB player)
        {
            return player.inTerminalMenu || player.inSpecialInteractAnimation;
        }

        /// <summary>
        /// Runs only for the local holder and acts only when the blocked state changes, so hints
        /// are hidden or refreshed once per transition rather than on every call; the cached
        /// _hintsBlocked makes it edge-triggered.
        /// </summary>
        private void UpdateHints()
        {
            if (playerHeldBy == null || playerHeldBy != StartOfRound.Instance.localPlayerController) return;

            bool blocked = IsHintBlocked(playerHeldBy);
            if (blocked == _hintsBlocked) return;

            _hintsBlocked = blocked;
            if (blocked)
                HideHints();
            else
                RefreshTooltips();
        }

        /// <summary>
        /// True only when the player is in a vehicle animation whose trigger sits under a
        /// VehicleController, so other vehicle-animation triggers do not count.
        /// </summary>
        private static bool IsInCruiser(PlayerControllerB player)
        {
            if (!player.inVehicleAnimation) return false;
            InteractTrigger trigger = player.currentTriggerInAnimationWith;
            return trigger != null && trigger.GetComponentInParent<VehicleController>() != null;
        }

        private void OnToggleRecordingInput(InputAction.CallbackContext _)
        {
            if (!CanUse()) return;
            // The press is pulsed before any request, so the button still animates when the
            // request is later refused.
            PulseButtonPress(CameraButton.Record);
            RequestToggleRecording();
        }

        private void OnFlipCameraInput(InputAction.CallbackContext _)
        {
            if (!CanUse()) return;
            PulseButtonPress(CameraButton.Flip);
            // The flip button animates even on an empty battery, but the mode changes only with
            // usable charge.
            if (!HasUsableBattery()) return;
            RequestToggleCameraMode();
        }

        private void OnToggleNightVisionInput(InputAction.CallbackContext _)
        {
            if (!CanUse()) return;
            PulseButtonPress(CameraButton.NightVision);
            RequestToggleNightVision();
        }

        /// <summary>
        /// Runs per frame for the holder. ZoomIn narrows the field of view and ZoomOut widens it.
        /// Every early exit stops the zoom sound, so it cannot keep looping once the camera becomes
        /// unusable.
        /// </summary>
        private void UpdateZoom()
        {
            if (Plugin.Inputs == null)
            {
                StopZoomSfx();
                return;
            }

            if (!CanUse() || !HasUsableBattery())
            {
                StopZoomSfx();
                return;
            }

            Camera camera = ActiveCamera;
            if (camera == null)
            {
                StopZoomSfx();
                return;
            }

            bool zoomIn = Plugin.Inputs.ZoomIn.IsPressed();
            bool zoomOut = Plugin.Inputs.ZoomOut.IsPressed();

            float min = VideoCameraConfig.MinFov.Value;
            float max = VideoCameraConfig.MaxFov.Value;
            float speed = VideoCameraConfig.ZoomSpeed.Value;
            // A config with min above max is swapped rather than rejected, so MinFov 60 and MaxFov
            // 20 behave as a 20..60 range.
            if (min > max)
            {
                float tmp = max;
                max = min;
                min = tmp;
            }

            // The 0.001 margin treats a field of view at a limit as finished, so holding a key
            // there gives direction 0 and silences the zoom sound; pressing both keys also gives
            // 0.
            int dir = 0;
            if (zoomIn && !zoomOut && camera.fieldOfView > min + 0.001f) dir = -1;
            else if (zoomOut && !zoomIn && camera.fieldOfView < max - 0.001f) dir = 1;
            SetZoomSfxDir(dir);
            if (dir == 0) return;

            // Example: speed 30, deltaTime 0.02 and zooming in from 45 gives delta -0.6 and a new
            // field of view of 44.4; the clamp stops it exactly at a limit. The value goes to the
            // active camera, to _camera and to the synced zoom for other peers.
            float delta = dir * speed * Time.deltaTime;
            _currentFov = Mathf.Clamp(camera.fieldOfView + delta, min, max);
            camera.fieldOfView = _currentFov;
            if (_camera != null) _camera.fieldOfView = _currentFov;
            TrySetZoomFov(_currentFov);
        }

        /// <summary>
        /// Client-side precheck before asking the server, which repeats the battery and cassette
        /// checks in ToggleRecordingServer using its own pending-cassette flag. Starting needs
        /// charge, a blank or pending cassette and no recording block; stopping skips all of these.
        /// </summary>
        private void RequestToggleRecording()
        {
            if (!_networkReady) return;
            if (!_recordingState.Value && !HasUsableBattery()) return;
            if (!_recordingState.Value && _blanksRemaining.Value <= 0 && !_hasPendingCassette.Value)
            {
                HUDManager.Instance.DisplayTip("No cassettes", "You are out of blank cassettes. More arrive next orbit.");
                return;
            }

            if (!_recordingState.Value)
            {
                RecordingBlock block = GetRecordingBlock(_camera);
                if (block != RecordingBlock.None)
                {
                    ShowRecordingBlockTip(block);
                    return;
                }
                ResetRecordingBlockTip();
            }

            // Stopping while the local recorder is active marks the stop as a pause, so
            // OnRecordingStateChanged pauses the take instead of finishing it. The flag is set
            // only on the peer that pressed the button.
            if (_recordingState.Value && _recorder != null && _recorder.IsActive)
                _pauseOnStop = true;

            if (IsServer) ToggleRecordingServer();
            else RequestToggleRecordingServerRpc();
        }

        /// <summary>
        /// Unlike the toggle, this never sets _pauseOnStop, so the resulting state change takes the
        /// dead-man or full stop path.
        /// </summary>
        private void RequestStopRecording()
        {
            if (!_networkReady) return;
            if (IsServer)
            {
                if (_recordingState.Value) TrySetRecordingState(false);
            }
            else
            {
                RequestStopRecordingServerRpc();
            }
        }

        /// <summary>
        /// RequireOwnership = false lets any client invoke this, not only the network object's
        /// owner.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void RequestToggleRecordingServerRpc()
        {
            ToggleRecordingServer();
        }

        [ServerRpc(RequireOwnership = false)]
        private void RequestStopRecordingServerRpc()
        {
            if (_recordingState.Value) TrySetRecordingState(false);
        }

        /// <summary>
        /// Server-side toggle: rechecks the battery, syncs the blank count before the cassette
        /// check so it reads a current value, then refuses to start with no blank and no pending
        /// cassette.
        /// </summary>
        private void ToggleRecordingServer()
        {
            if (!IsSpawned || !_networkReady) return;
            bool next = !_recordingState.Value;
            if (next && !HasUsableBattery()) return;
            ServerSyncBlanks();
            if (next && _blanksRemaining.Value <= 0 && !_serverHasPendingCassette) return;
            TrySetRecordingState(next);
        }

        /// <summary>
        /// The tape clock is flipped before the state is written, because GetTapeTime interprets
        /// _tapeClockBase according to _recordingState. An unchanged value returns early, so a
        /// repeated stop cannot flip the clock twice. Starting without a pending cassette opens a
        /// new take.
        /// </summary>
        private void TrySetRecordingState(bool value)
        {
            if (!IsServer || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) return;
            if (_recordingState.Value == value) return;
            ServerFlipTapeClock();
            if (value && !_serverHasPendingCassette) _serverTakeOpen = true;
            try
            {
                _recordingState.Value = value;
            }
            catch (Exception)
            {
            }

            ServerSyncBlanks();
        }

        /// <summary>
        /// Only the owner writes the camera mode; on other peers the call does nothing.
        /// </summary>
        private void TrySetCameraMode(bool back)
        {
            if (!IsOwner || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) return;
            try
            {
                _cameraMode.Value = back;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// While the local player holds the unpocketed camera, the HUD's near depth of field is
        /// switched off if its near focus end exceeds HeldNearBlurEnd. _nearBlurShort records that
        /// a restore is owed once the camera leaves the hand. The DepthOfField override is looked
        /// up from the shared profile once and cached.
        /// </summary>
        private void UpdateNearBlur()
        {
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            bool heldByLocal = player != null && playerHeldBy == player && !isPocketed && !player.isPlayerDead;
            if (!heldByLocal)
            {
                if (_nearBlurShort) RestoreNearBlur();
                return;
            }

            HUDManager hud = HUDManager.Instance;
            if (hud.playerGraphicsVolume == null) return;

            if (_nearBlur == null)
            {
                VolumeProfile profile = hud.playerGraphicsVolume.sharedProfile;
                if (profile == null) return;
                DepthOfField dof;
                if (!profile.TryGet(out dof)) return;
                _nearBlur = dof;
            }

            _nearBlurShort = true;

            if (_nearBlur.nearFocusEnd.value > Constants.Camera.HeldNearBlurEnd)
                hud.SetNearDepthOfFieldEnabled(false);
        }

        /// <summary>
        /// The owed restore is dropped without re-enabling near blur if the local player is
        /// inspecting an item at that moment.
        /// </summary>
        private void RestoreNearBlur()
        {
            _nearBlurShort = false;
            PlayerControllerB player = StartOfRound.Instance.localPlayerController;
            if (player != null && player.IsInspectingItem) return;
            HUDManager.Instance.SetNearDepthOfFieldEnabled(true);
        }

        /// <summary>
        /// The local holder already applies its own zoom each frame in UpdateZoom, so it ignores
        /// the echo of its synced value; every other peer applies it.
        /// </summary>
        private void OnZoomFovChanged(float _, float current)
        {
            PlayerControllerB local = StartOfRound.Instance.localPlayerController;
            if (playerHeldBy != null && playerHeldBy == local) return;
            ApplyFov(current);
        }

        private void ApplySyncedZoom()
        {
            ApplyFov(_zoomFov.Value);
        }

        private void ApplyFov(float fov)
        {
            // Example: a synced 5 becomes 10 and a synced 120 becomes 90.
            _currentFov = Mathf.Clamp(fov, 10f, 90f);
            if (_camera != null) _camera.fieldOfView = _currentFov;
        }

        private void TrySetZoomFov(float fov)
        {
            if (!IsOwner || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) return;
            try
            {
                _zoomFov.Value = fov;
            }
            catch (Exception)
            {
            }
        }

        private void TrySetOperatorFear(float fear)
        {
            if (!IsOwner || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) return;
            try
            {
                _operatorFear.Value = fear;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A tick rate of 0 means network time is not running yet; returning 0 lets
        /// ServerFlipTapeClock detect that and skip.
        /// </summary>
        private static double GetServerTime()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm.ServerTime.TickRate == 0) return 0d;
            return nm.ServerTime.Time;
        }

        /// <summary>
        /// While paused the base holds the recorded length; while recording it holds server time
        /// minus that length, so elapsed tape time is now minus base. Example: 12 s recorded,
        /// resumed at server time 100, gives base 88, and at 130 the tape reads 42. Negative
        /// results are clamped to 0.
        /// </summary>
        private double GetTapeTime()
        {
            double @base = _tapeClockBase.Value;

            if (!_recordingState.Value)
                return @base > 0d ? @base : 0d;

            double accrued = GetServerTime() - @base;
            return accrued > 0d ? accrued : 0d;
        }

        /// <summary>Server only: changes the RECORD/PAUSED state of the current tape.</summary>
        private void ServerFlipTapeClock()
        {
            // The flip is skipped until server time is available. Example: paused at 12 s,
            // starting at server time 100 sets the base to 88; pausing at 130 sets it to 130 - 88
            // = 42, the total recorded.
            double server = GetServerTime();
            if (server <= 0d) return;
            try
            {
                // Record <-> pause is a sign flip of the running tape-clock; see GetTapeTime.
                _tapeClockBase.Value = server - _tapeClockBase.Value;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Server only: a new session starts flagged worthless in TrySetSessionOpen, and the flag
        /// is cleared the first time this runs while recording and CompanyMoon no longer reports
        /// the footage worthless. Nothing here sets it back.
        /// </summary>
        private void CheckWorthless()
        {
            if (!IsServer || !_serverSessionWorthless) return;
            if (!_recordingState.Value) return;
            if (CompanyMoon.IsFootageWorthless()) return;
            _serverSessionWorthless = false;
        }

        /// <summary>
        /// Zeroes the tape clock only while paused, when it is not already zero and when no stored
        /// tape exists, so a stored tape keeps its recorded length.
        /// </summary>
        private void ServerResetTapeClock()
        {
            if (!IsServer || !IsSpawned) return;
            if (_recordingState.Value) return;
            if (_tapeClockBase.Value == 0d) return;

            if (HasStoredTape()) return;
            try
            {
                _tapeClockBase.Value = 0d;
            }
            catch (Exception)
            {
            }
        }

        private void OnCameraModeChanged(bool previous, bool back)
        {
            // _flipApplied lets the first call apply even when previous equals back, as on an
            // initial sync; later calls with an unchanged value do nothing.
            if (previous == back && _flipApplied) return;
            _flipApplied = true;

            CancelWebcamRaise();
            // The webcam animates only when the shell is open; otherwise it snaps to its pose.
            if (_shellOpen) PlayWebcamAnimation(back);
            else ApplyWebcamPose(false);

            ApplyToggle(CameraButton.Flip, back, true);
            ApplyCameraFlip();
            MirrorPlayerCamera(true);
            DisableCameras();
            ApplyLedVisuals();
        }

        private void RequestToggleCameraMode()
        {
            if (!_networkReady) return;
            // Non-owners return here, so only the owner can flip the camera mode.
            if (!IsOwner) return;
            TrySetCameraMode(!_cameraMode.Value);
        }

        private void RequestToggleNightVision()
        {
            if (!_networkReady) return;
            // Turning night vision off is allowed on an empty battery; only turning it on needs
            // charge.
            if (!_nightVisionOn.Value && !HasUsableBattery()) return;
            if (IsServer)
            {
                ToggleNightVisionServer();
            }
            else
            {
                RequestToggleNightVisionServerRpc();
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void RequestToggleNightVisionServerRpc()
        {
            ToggleNightVisionServer();
        }

        private void ToggleNightVisionServer()
        {
            if (!IsSpawned || !_networkReady) return;
            TrySetNightVision(!_nightVisionOn.Value);
        }

        private void TrySetNightVision(bool on)
        {
            if (!IsServer || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) return;
            try
            {
                _nightVisionOn.Value = on;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Holder-owned: mirrors the carrier's inside state to the networked mirror.</summary>
        private void SyncInside()
        {
            if (!IsOwner || !_networkReady || playerHeldBy == null) return;
            bool inside = playerHeldBy.isInsideFactory;
            // Written only when the value differs, so the holder does not write every call.
            if (_cameraInFactory.Value == inside) return;
            try
            {
                _cameraInFactory.Value = inside;
            }
            catch (Exception)
            {
            }
        }

        private void OnSessionOpenChanged(bool _, bool __)
        {
            RefreshTapeReels();
            ApplyLedVisuals();
            RefreshTooltips();
        }

        private void OnTapeClockChanged(double _, double __)
        {
            ApplyLedVisuals();
            RefreshTooltips();
        }

        private void ReportSessionOpen(bool open, bool handoff = false)
        {
            if (!_networkReady) return;
            // On the server the local client id is passed as sender, so the host's own close goes
            // through the same ownership check as a remote one.
            if (IsServer) TrySetSessionOpen(open, handoff, NetworkManager.LocalClientId);
            else ReportSessionOpenServerRpc(open, handoff);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ReportSessionOpenServerRpc(bool open, bool handoff, ServerRpcParams rpcParams = default)
        {
            // A peer may only close the session it opened.
            TrySetSessionOpen(open, handoff, sender: rpcParams.Receive.SenderClientId);
        }

        private void TrySetSessionOpen(bool open, bool handoff = false, ulong? sender = null)
        {
            if (!IsServer || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) return;

            // The holder owns the session; reject a close reported by anyone else.
            if (sender.HasValue)
            {
                // Opening records the sender as session owner; closing an open session is ignored
                // unless it comes from that owner. A call with no sender skips this check.
                if (open) _serverSessionOwner = sender.Value;
                else if (_sessionOpen.Value && sender.Value != _serverSessionOwner) return;
            }

            if (open)
            {
                if (!_serverHasPendingCassette) _serverTakeOpen = true;

                // Taking the live cassette out to dock and putting it back is the same tape and the
                // same session, so neither closing the lid to hand it off nor reopening it starts a
                // new one.
                bool resuming = _serverHandoffTime >= 0d
                                && Time.realtimeSinceStartupAsDouble - _serverHandoffTime < 5d;
                // Example: a handoff at 100.0 s and a reopen at 103.2 s is within 5 s, so the
                // worthless flag is left unchanged; a reopen at 106 s starts a fresh session
                // flagged worthless until CheckWorthless clears it. The handoff time is consumed
                // either way.
                if (!resuming) _serverSessionWorthless = true;
                _serverHandoffTime = -1d;
            }
            else if (handoff)
            {
                // A handoff ends the take and starts the 5 s resume window, but leaves the tape
                // clock alone.
                _serverTakeEnd = Time.realtimeSinceStartup;
                _serverHandoffTime = Time.realtimeSinceStartupAsDouble;
            }
            else
            {
                // A normal close ends the take, cancels any resume window and may zero the tape
                // clock.
                _serverTakeEnd = Time.realtimeSinceStartup;
                _serverHandoffTime = -1d;
                ServerResetTapeClock();
            }

            try
            {
                _sessionOpen.Value = open;
            }
            catch (Exception)
            {
            }

            ServerSyncBlanks();
        }

        private void OnRecordingStateChanged(bool previous, bool current)
        {
            // Order matters: a start wins, then a dead-man session end, then a requested pause,
            // and only otherwise a full stop. Each path clears _pauseOnStop, so a stale request
            // cannot turn a later stop into a pause.
            if (current)
            {
                _pauseOnStop = false;
                ResetRecordingBlockTip();
                TryStartRecording(false);
            }
            else if (_deadManActive)
            {
                _pauseOnStop = false;
                EndDeadManSession();
            }
            else if (_pauseOnStop)
            {
                _pauseOnStop = false;
                PauseRecording();
            }
            else
            {
                TryStopRecording(false);
            }

            // Visuals read the current networked value rather than the callback argument.
            ApplyRecordingVisuals(_recordingState.Value);
            ApplyRecordButton(current, true);
            RefreshTapeReels();
            RefreshTooltips();
        }

        private void OnNightVisionChanged(bool _, bool on)
        {
            ApplyToggle(CameraButton.NightVision, on, true);
            ApplyIrLamp(on);
            RefreshTooltips();
        }

        private void PlayNvOffClick()
        {
            AudioClip clip = AssetsLoader.GetNightVisionOffClip();
            if (clip == null) return;

            CreateSfxSources();
            if (_nvClickAudioSource == null) return;
            if (_nvClickAudioSource.clip != clip) _nvClickAudioSource.clip = clip;
            _nvClickAudioSource.volume = Constants.NightVision.OffClickVolume;
            // The start offset is capped just before the clip's end; with a 0.3 s clip and an
            // offset of 0.5 s, playback starts at 0.29 s.
            _nvClickAudioSource.time = Mathf.Min(Constants.NightVision.OffClickStart, Mathf.Max(0f, clip.length - 0.01f));
            _nvClickAudioSource.Play();
        }

        /// <summary>
        /// Per-frame driver for the night-vision blend: a change of target restarts the phase
        /// timer, and the values it sets (amount, edge, bloom, shake) then feed gain and volume
        /// updates.
        /// </summary>
        private void UpdateNightVisionTransition()
        {
            bool target = _nightVisionOn.Value;
            if (target != _nvTargetPrev)
            {
                _nvTargetPrev = target;
                _nvPhaseTime = 0f;
                _nvAnimating = true;
                _nvOffClickPending = !target;
            }

            // The Max guards keep divisors positive and holds non-negative, so zero constants give
            // instant steps rather than a division by zero.
            float onClip = Mathf.Max(0.001f, Constants.NightVision.SwitchTime);
            float jitterOn = Mathf.Max(0f, Constants.NightVision.HoldTime);
            float offClip = Mathf.Max(0.001f, Constants.NightVision.SettleTime);
            float offHold = Mathf.Max(0f, Constants.NightVision.DisableDelay);

            if (_nvAnimating)
            {
                _nvPhaseTime += Time.deltaTime;
                float t = _nvPhaseTime;

                if (target)
                {
                    // Turning on: amount ramps over SwitchTime; during HoldTime the edge stays at
                    // 0 and bloom at 1; then over SettleTime the edge rises to 1 while bloom
                    // falls, and the animation ends.
                    _nvAmount = Mathf.Clamp01(t / onClip);
                    if (t < jitterOn)
                    {
                        _nvEdge = 0f;
                        _nvBloom = 1f;
                    }
                    else
                    {
                        float r = Mathf.Clamp01((t - jitterOn) / offClip);
                        _nvEdge = r;
                        _nvBloom = 1f - r;
                        if (r >= 1f) _nvAnimating = false;
                    }
                }
                else if (t < offClip)
                {
                    // Turning off: over SettleTime the edge falls while bloom rises with the
                    // effect fully on; it then holds at full bloom for DisableDelay; finally
                    // amount and bloom fade over SwitchTime, after which the off click plays once.
                    _nvAmount = 1f;
                    float r = Mathf.Clamp01(t / offClip);
                    _nvEdge = 1f - r;
                    _nvBloom = r;
                }
                else if (t < offClip + offHold)
                {
                    _nvAmount = 1f;
                    _nvEdge = 0f;
                    _nvBloom = 1f;
                }
                else
                {
                    float fade = Mathf.Clamp01((t - offClip - offHold) / onClip);
                    _nvAmount = 1f - fade;
                    _nvEdge = 0f;
                    _nvBloom = 1f - fade;
                    if (fade >= 1f)
                    {
                        _nvAnimating = false;
                        if (_nvOffClickPending)
                        {
                            _nvOffClickPending = false;
                            PlayNvOffClick();
                        }
                    }
                }

                // Shake is scaled by bloom, so it dies away as bloom reaches 0.
                _nvShake = Mathf.Sin(Time.time * Constants.NightVision.ShakeFrequency) * Constants.NightVision.ShakeAmplitude * Mathf.Clamp01(_nvBloom);
            }
            else
            {
                // Outside a transition the values rest at the target's end state with no bloom or
                // shake.
                _nvAmount = target ? 1f : 0f;
                _nvEdge = target ? 1f : 0f;
                _nvBloom = 0f;
                _nvShake = 0f;
            }

            UpdateNightVisionGain();
            UpdateNightVisionVolume();
        }

        private void UpdateNightVisionGain()
        {
            // With auto gain off or the effect nearly gone, the adapted level is reset to -1, so
            // the next activation seeds it from the raw reading instead of sliding from a stale
            // value.
            if (!Constants.NightVision.AutoGain || _nvAmount <= 0.01f)
            {
                _nvAdaptedLuma = -1f;
                _nvRawSceneLuma = Constants.NightVision.AgcTargetLuma;
                return;
            }

            // deltaTime is capped at 0.1 so a frame hitch cannot jump the gain in one step.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            float raw = _nvRawSceneLuma;
            if (_nvAdaptedLuma < 0f) _nvAdaptedLuma = raw;

            float speed = raw > _nvAdaptedLuma ? Constants.NightVision.AgcAttackTime : Constants.NightVision.AgcReleaseTime;
            // Exponential smoothing toward the raw luma, using the attack time when the scene is
            // brighter and the release time otherwise. Example: dt 0.02 and a time of 0.5 gives k
            // = 1 - e^-0.04 ≈ 0.039 per frame.
            float k = 1f - Mathf.Exp(-dt / Mathf.Max(0.02f, speed));
            _nvAdaptedLuma = Mathf.Lerp(_nvAdaptedLuma, raw, k);
        }

        /// <summary>
        /// Picks a layer that is neither in the local player's camera mask nor claimed, so the
        /// night-vision volume stays off the player's own view. Returns -1 when none is free.
        /// </summary>
        private int FindVolumeLayer()
        {
            TryGetLocalMask(out int local);

            int used = local | _claimedVolumeLayers;
            // Scene volumes are scanned only while the mask and claims still leave one of bits
            // 0..30 free.
            if ((used & int.MaxValue) != int.MaxValue) used |= VolumeLayersInUse();
            // The search runs from 30 down, so the highest free layer wins and bit 31 is never
            // used. Example: a local mask of 0x0000FFFF with nothing else in use gives layer 30.
            for (int layer = 30; layer >= 0; layer--)
                if ((used & (1 << layer)) == 0) return layer;

            Plugin.Log.LogDebug("No free volume layer for night mode, its gain is off.");
            return -1;
        }

        /// <summary>
        /// Reads the local player's camera volume-layer mask. This is the render camera's
        /// <b>own</b> mask, which is exactly what decides whose volumes it sees.
        /// </summary>
        private static bool TryGetLocalMask(out int mask)
        {
            mask = 0;
            PlayerControllerB lp = GameNetworkManager.Instance.localPlayerController;
            Camera cam = lp != null ? lp.gameplayCamera : null;
            if (cam == null) return false;

            // The HD camera data is looked up again only when the gameplay camera object changes.
            if (cam != _maskCamera)
            {
                _maskCamera = cam;
                _maskHd = cam.GetComponent<HDAdditionalCameraData>();
            }

            if (_maskHd == null) return false;
            mask = _maskHd.volumeLayerMask.value;
            return true;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns assets and prefabs; the scene validity check keeps
        /// only volumes in loaded scenes.
        /// </summary>
        private static int VolumeLayersInUse()
        {
            int used = 0;
            foreach (Volume v in Resources.FindObjectsOfTypeAll<Volume>())
            {
                if (v == null) continue;
                if (!v.gameObject.scene.IsValid()) continue;
                used |= 1 << v.gameObject.layer;
            }

            return used;
        }

        /// <summary>
        /// If the local camera's mask has come to include the volume's layer, the volume is moved
        /// to a new free layer, or released with a timed retry when none is left.
        /// </summary>
        private void CheckVolumeLayer()
        {
            if (_nvVolumeLayer < 0 || _nvVolumeGo == null) return;
            if (!TryGetLocalMask(out int local)) return;
            if ((local & (1 << _nvVolumeLayer)) == 0) return;

            int old = _nvVolumeLayer;
            // The old claim is dropped first; the old layer stays excluded through the local mask
            // anyway.
            _claimedVolumeLayers &= ~(1 << old);

            int layer = FindVolumeLayer();
            if (layer < 0)
            {
                ReleaseNightVisionVolume();
                _nvLayerRetryAt = Time.time + Constants.NightVision.LayerRetryInterval;
                return;
            }

            bool wasEnabled = _nvVolume != null && _nvVolume.enabled;
            // Disabling and re-enabling around the layer change sends the volume through its
            // enable path on the new layer, and keeps whatever enabled state it had.
            if (_nvVolume != null) _nvVolume.enabled = false;
            _nvVolumeGo.layer = layer;
            if (_nvVolume != null) _nvVolume.enabled = wasEnabled;

            _nvVolumeLayer = layer;
            _claimedVolumeLayers |= 1 << layer;
            Plugin.Log.LogDebug($"Moved night mode volume from layer {old} to {layer}.");
        }

        private void ApplyVolumeLayer()
        {
            // Adds the volume's layer to the item camera's mask, assigning only when the bit is
            // missing.
            if (_nvVolumeLayer < 0 || _camera == null) return;
            HDAdditionalCameraData hd = _camera.GetComponent<HDAdditionalCameraData>();
            if (hd == null) return;
            int mask = hd.volumeLayerMask.value;
            int wanted = mask | (1 << _nvVolumeLayer);
            if (mask != wanted) hd.volumeLayerMask = wanted;
        }

        private void CreateNightVisionVolume()
        {
            // Creation waits until the camera and a holder exist and any retry interval has
            // passed; a failed layer search schedules the next try.
            if (_nvVolume != null) return;
            if (!Constants.NightVision.UseFeedVolume) return;
            if (_camera == null || playerHeldBy == null) return;
            if (Time.time < _nvLayerRetryAt) return;

            int layer = FindVolumeLayer();
            if (layer < 0)
            {
                _nvLayerRetryAt = Time.time + Constants.NightVision.LayerRetryInterval;
                return;
            }

            _nvVolumeProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _nvVolumeProfile.name = "VC_NightVisionProfile";
            _nvVolumeProfile.hideFlags = HideFlags.HideAndDontSave;

            // The fixed-exposure override with zero compensation replaces auto exposure on cameras
            // that see this volume.
            Exposure exposure = _nvVolumeProfile.Add<Exposure>(false);
            exposure.hideFlags = HideFlags.HideAndDontSave;
            exposure.active = true;
            exposure.mode.overrideState = true;
            exposure.mode.value = ExposureMode.Fixed;
            exposure.fixedExposure.overrideState = true;
            exposure.fixedExposure.value = Constants.NightVision.FixedExposure;
            exposure.compensation.overrideState = true;
            exposure.compensation.value = 0f;

            _nvVolumeGo = new GameObject("VC_NightVisionVolume") { hideFlags = HideFlags.HideInHierarchy };
            _nvVolumeGo.transform.SetParent(transform, false);
            _nvVolumeGo.layer = layer;

            _nvVolume = _nvVolumeGo.AddComponent<Volume>();
            _nvVolume.isGlobal = true;
            _nvVolume.blendDistance = 0f;
            _nvVolume.priority = Constants.NightVision.VolumePriority;
            _nvVolume.sharedProfile = _nvVolumeProfile;
            // Starting at weight 0 means creating the volume does not change the image by itself.
            _nvVolume.weight = 0f;

            _nvExposure = exposure;
            _nvVolumeLayer = layer;
            // The layer is claimed so other night-vision volumes pick different layers, and then
            // added to this camera's mask.
            _claimedVolumeLayers |= 1 << layer;
            ApplyVolumeLayer();
        }
    }
}
