/*
 * Gives the handheld camera item its sound, arm steadying and glare effect, and wires up its
 * lifecycle. Each sound gets its own 3D audio source, created lazily, so the cues never cut each
 * other off. Zoom direction, button pulses, crack stages and recording state are network
 * variables, and their change callbacks play the sounds on every client. The holder hears
 * different volumes from bystanders. The Update* methods and SteadyArms poll state, so they only
 * behave when called every frame. OnNetworkSpawn hooks the network callbacks and re-applies the
 * synced values that Awake could only guess at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Operator.Cassette;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject
{
    /// <summary>
    /// backed by a network variable, so this is whatever value was last synced rather than anything
    /// worked out locally
    /// </summary>
    internal bool IsInside => _cameraInFactory.Value;

    /// <summary>
    /// safe to call repeatedly since each source is only added while its field is still null, which
    /// is why every play path calls this first. only the handling source loops
    /// </summary>
    private void CreateSfxSources()
    {
        if (_handlingAudioSource == null)
        {
            _handlingAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_handlingAudioSource, true);
        }

        if (_zoomAudioSource == null)
        {
            _zoomAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_zoomAudioSource, false);
        }

        if (_recordingRunAudioSource == null)
        {
            _recordingRunAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_recordingRunAudioSource, false);
        }

        if (_buttonPressAudioSource == null)
        {
            _buttonPressAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_buttonPressAudioSource, false);
        }

        if (_buttonHoldAudioSource == null)
        {
            _buttonHoldAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_buttonHoldAudioSource, false);
        }

        if (_cassetteEjectAudioSource == null)
        {
            _cassetteEjectAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_cassetteEjectAudioSource, false);
        }

        if (_crackAudioSource == null)
        {
            _crackAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_crackAudioSource, false);
        }

        if (_nvClickAudioSource == null)
        {
            _nvClickAudioSource = gameObject.AddComponent<AudioSource>();
            ConfigureSfxSource(_nvClickAudioSource, false);
        }
    }

    /// <summary>
    /// fully 3D with linear rolloff, so loudest within 1 unit and silent past 18. the mixer group
    /// is borrowed from the main source so these cues follow the same mixer settings; without it
    /// they stay on the default output
    /// </summary>
    private void ConfigureSfxSource(AudioSource src, bool loop)
    {
        src.playOnAwake = false;
        src.loop = loop;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 1f;
        src.maxDistance = 18f;

        if (_audioSource != null) src.outputAudioMixerGroup = _audioSource.outputAudioMixerGroup;
    }

    /// <summary>
    /// the player holding the camera gets ownVolume, everyone else (including when there's no local
    /// player yet) gets bystanderVolume
    /// </summary>
    private float GetSfxVolume(float ownVolume, float bystanderVolume)
    {
        var local = StartOfRound.Instance.localPlayerController;
        var isHoldingMe = local != null && playerHeldBy == local;
        return isHoldingMe ? ownVolume : bystanderVolume;
    }

    private void UpdateHandlingSfx(bool isEquipped)
    {
        // pause instead of stop so the loop picks up where it left off, and drop the last position
        // so the jump between unequip and re-equip isn't read as a fast swing
        if (!isEquipped)
        {
            if (_handlingAudioSource != null && _handlingAudioSource.isPlaying)
                _handlingAudioSource.Pause();
            _lastHandlingPosValid = false;
            return;
        }

        CreateSfxSources();
        if (_handlingAudioSource == null) return;

        var clip = AssetsLoader.GetCameraHandlingClip();
        if (clip == null) return;

        // infer the hold's motion from how fast the camera's moving. anything under
        // a small constant drift counts as resting in the hand
        var pos = transform.position;
        // e.g. moving 0.05 units in a 0.02s frame gives 2.5 units/s. on the first frame after the
        // position was invalidated speed stays 0, so that frame is treated as resting
        var speed = 0f;
        if (_lastHandlingPosValid && Time.deltaTime > 0f)
            speed = (pos - _lastHandlingPos).magnitude / Time.deltaTime;
        _lastHandlingPos = pos;
        _lastHandlingPosValid = true;

        var moving = speed > Constants.Sfx.HandlingMoveSpeedThreshold;

        if (moving)
        {
            // only reassigning a changed clip, since setting clip on a playing source restarts it
            if (_handlingAudioSource.clip != clip) _handlingAudioSource.clip = clip;
            _handlingAudioSource.volume = GetSfxVolume(Constants.Sfx.HandlingOwnVolume, Constants.Sfx.HandlingBystanderVolume);
            if (!_handlingAudioSource.isPlaying) _handlingAudioSource.Play();
        }
        else if (_handlingAudioSource.isPlaying)
        {
            _handlingAudioSource.Pause();
        }
    }

    /// <summary>
    /// only the owner writes. the change callback then plays the sound on every client, owner
    /// included. the equality check skips writes that wouldn't change anything, and write failures
    /// are swallowed
    /// </summary>
    private void SetZoomSfxDir(int dir)
    {
        if (!IsOwner || !IsSpawned) return;
        if (_zoomDir.Value == dir) return;

        try { _zoomDir.Value = dir; }
        catch (Exception) { }
    }

    /// <summary>
    /// one synced value drives three things. the hold sound needs previous to tell press and
    /// release edges apart
    /// </summary>
    private void OnZoomDirChanged(int previous, int current)
    {
        UpdateZoomSfx(current);
        UpdateButtonHoldSfx(previous, current);
        UpdateZoomButtons(previous, current);
    }

    private void UpdateZoomSfx(int desiredDir)
    {
        // local cache so repeated calls with the same direction don't restart the clip. negative
        // plays the zoom clip, positive the reversed one, 0 just stops
        if (desiredDir == _zoomSfxDir) return;
        _zoomSfxDir = desiredDir;
        CreateSfxSources();
        if (_zoomAudioSource == null) return;

        _zoomAudioSource.Stop();
        if (desiredDir == 0) return;

        var clip = desiredDir < 0 ? AssetsLoader.GetZoomClip() : AssetsLoader.GetZoomReversedClip();
        if (clip == null) return;

        _zoomAudioSource.clip = clip;
        _zoomAudioSource.volume = GetSfxVolume(Constants.Sfx.ZoomOwnVolume, Constants.Sfx.ZoomBystanderVolume);
        _zoomAudioSource.Play();
    }

    /// <summary>
    /// goes through the network variable so the stop is heard everywhere; does nothing on
    /// non-owners
    /// </summary>
    private void StopZoomSfx() => SetZoomSfxDir(0);

    private void PlaySpinDown()
    {
        // _batterySpinDown keeps two fades from overlapping, and also keeps UpdateRecordingRunSfx
        // from restarting the loop while this plays out
        if (_batterySpinDown) return;

        CreateSfxSources();

        var clip = AssetsLoader.GetRecordingRunClip();
        if (_recordingRunAudioSource == null || clip == null) return;

        _recordingRunAudioSource.clip = clip;
        _recordingRunAudioSource.volume = GetSfxVolume(Constants.Sfx.RecordingRunOwnVolume, Constants.Sfx.RecordingRunBystanderVolume);
        _recordingRunAudioSource.time = Constants.Sfx.RecordingRunStart;
        _recordingRunAudioSource.pitch = 1f;
        if (!_recordingRunAudioSource.isPlaying) _recordingRunAudioSource.Play();

        _batterySpinDown = true;
        StartCoroutine(SpinDownRecordingRun());
    }

    /// <summary>
    /// over 0.9s the pitch slides from 1 to BatteryDeathEndPitch while the volume fades linearly to
    /// 0, e.g. at 0.45s progress is 0.5 and volume is half the start. unscaled time keeps it
    /// running if timeScale is 0, and the Max keeps the division away from zero if Span is edited
    /// down
    /// </summary>
    private IEnumerator SpinDownRecordingRun()
    {
        const float Span = 0.9f;
        var span = Mathf.Max(0.05f, Span);
        var startVolume = _recordingRunAudioSource != null ? _recordingRunAudioSource.volume : 0f;
        var elapsed = 0f;

        while (elapsed < span && _recordingRunAudioSource != null)
        {
            elapsed += Time.unscaledDeltaTime;
            var progress = Mathf.Clamp01(elapsed / span);
            _recordingRunAudioSource.pitch = Mathf.Lerp(1f, Constants.Sfx.BatteryDeathEndPitch, progress);
            _recordingRunAudioSource.volume = startVolume * (1f - progress);
            yield return null;
        }

        // put pitch and volume back so the next normal recording doesn't start slow or silent.
        // this still runs if the source vanished mid-fade, and the flag is always cleared
        if (_recordingRunAudioSource != null)
        {
            _recordingRunAudioSource.Stop();
            _recordingRunAudioSource.pitch = 1f;
            _recordingRunAudioSource.volume = startVolume;
        }

        _batterySpinDown = false;
    }

    /// <summary>
    /// loops just the RecordingRunStart..RecordingRunEnd section of the run clip by jumping back
    /// once playback passes the end. it can overshoot by up to a frame since it's only checked when
    /// called
    /// </summary>
    private void UpdateRecordingRunSfx()
    {
        if (_batterySpinDown) return;

        var isRecording = _networkReady && _recordingState.Value;

        if (!isRecording)
        {
            if (_recordingRunAudioSource != null && _recordingRunAudioSource.isPlaying)
                _recordingRunAudioSource.Stop();
            return;
        }

        CreateSfxSources();
        var clip = AssetsLoader.GetRecordingRunClip();
        if (_recordingRunAudioSource == null || clip == null) return;

        if (_recordingRunAudioSource.clip != clip) _recordingRunAudioSource.clip = clip;
        _recordingRunAudioSource.pitch = 1f;
        // reapplied every call so a change of holder switches between own and bystander volume
        // right away
        _recordingRunAudioSource.volume = GetSfxVolume(Constants.Sfx.RecordingRunOwnVolume, Constants.Sfx.RecordingRunBystanderVolume);

        if (!_recordingRunAudioSource.isPlaying)
        {
            _recordingRunAudioSource.time = Constants.Sfx.RecordingRunStart;
            _recordingRunAudioSource.Play();
        }
        else if (_recordingRunAudioSource.time >= Constants.Sfx.RecordingRunEnd)
        {
            _recordingRunAudioSource.time = Constants.Sfx.RecordingRunStart;
        }
    }

    private void OnButtonPressPulseChanged(int previous, int pulse)
    {
        // the pulse is counter*5 + button, so % 5 recovers the button. the counter keeps the value
        // changing when the same button is pressed twice, so the callback still fires. this only
        // round trips for button values 0..4. only flip and night vision click here; other buttons
        // handle their own sound
        var button = (CameraButton)(Mathf.Abs(pulse) % 5);
        PressButton(button);

        if (button == CameraButton.Flip || button == CameraButton.NightVision)
            PlayButtonPressSfx();
    }

    private void PulseButtonPress(CameraButton button)
    {
        if (!IsOwner || !IsSpawned || NetworkObject == null || !NetworkObject.IsSpawned) return;
        // e.g. value 10 (counter 2, button 0). pressing button 3 gives (10/5+1)*5+3 = 18 and 18%5
        // = 3. pressing 3 again gives (18/5+1)*5+3 = 23 and still %5 = 3. integer division drops
        // the old button and bumps the counter by one
        try { _buttonPressPulse.Value = (_buttonPressPulse.Value / 5 + 1) * 5 + (int)button; }
        catch (Exception) { }
    }

    private void PlayButtonPressSfx()
    {
        CreateSfxSources();
        var clip = AssetsLoader.GetButtonPressClip();
        if (_buttonPressAudioSource == null || clip == null) return;

        if (_buttonPressAudioSource.clip != clip) _buttonPressAudioSource.clip = clip;
        _buttonPressAudioSource.volume = GetSfxVolume(Constants.Sfx.ButtonPressOwnVolume, Constants.Sfx.ButtonPressBystanderVolume);
        // restarts from 0 on every press. UpdateSfx cuts it off at ButtonPressEnd
        _buttonPressAudioSource.time = 0f;
        _buttonPressAudioSource.Play();
    }

    private void UpdateButtonHoldSfx(int previous, int current)
    {
        // only the edges between idle (0) and some direction count. going straight from -1 to 1
        // plays neither the press nor the release
        if (previous == 0 && current != 0) TriggerButtonHoldPress();
        else if (previous != 0 && current == 0) TriggerButtonHoldRelease();
    }

    /// <summary>
    /// the hold clip holds the press and the release back to back. press plays from 0, and
    /// UpdateSfx pauses it at ButtonHoldPressEnd while the button stays down
    /// </summary>
    private void TriggerButtonHoldPress()
    {
        CreateSfxSources();
        var clip = AssetsLoader.GetButtonHoldClip();
        if (_buttonHoldAudioSource == null || clip == null) return;

        if (_buttonHoldAudioSource.clip != clip) _buttonHoldAudioSource.clip = clip;
        _buttonHoldAudioSource.volume = GetSfxVolume(Constants.Sfx.ButtonHoldOwnVolume, Constants.Sfx.ButtonHoldBystanderVolume);
        _buttonHoldAudioSource.time = 0f;
        _buttonHoldAudioSource.Play();
        _buttonHoldPhase = ButtonHoldPhase.Press;
    }

    /// <summary>
    /// release jumps to ButtonHoldPressEnd and plays the tail until UpdateSfx stops it at
    /// ButtonHoldReleaseEnd
    /// </summary>
    private void TriggerButtonHoldRelease()
    {
        CreateSfxSources();
        var clip = AssetsLoader.GetButtonHoldClip();
        if (_buttonHoldAudioSource == null || clip == null) return;

        if (_buttonHoldAudioSource.clip != clip) _buttonHoldAudioSource.clip = clip;
        _buttonHoldAudioSource.volume = GetSfxVolume(Constants.Sfx.ButtonHoldOwnVolume, Constants.Sfx.ButtonHoldBystanderVolume);
        _buttonHoldAudioSource.time = Constants.Sfx.ButtonHoldPressEnd;
        _buttonHoldAudioSource.Play();
        _buttonHoldPhase = ButtonHoldPhase.Release;
    }

    /// <summary>
    /// prefers the dedicated eject clip, trimmed at CassetteEjectEnd by UpdateSfx. if that clip or
    /// its source is missing it falls back to the cassette item's drop sound
    /// </summary>
    private void PlayCassetteEjectSfx()
    {
        CreateSfxSources();

        var clip = AssetsLoader.GetCassetteEjectClip();
        if (clip != null && _cassetteEjectAudioSource != null)
        {
            if (_cassetteEjectAudioSource.clip != clip) _cassetteEjectAudioSource.clip = clip;
            _cassetteEjectAudioSource.volume = GetSfxVolume(Constants.Sfx.CassetteEjectOwnVolume, Constants.Sfx.CassetteEjectBystanderVolume);
            _cassetteEjectAudioSource.time = 0f;
            _cassetteEjectAudioSource.Play();
            return;
        }

        var fallbackClip = CassetteRegistrar.CassetteItemSO != null ? CassetteRegistrar.CassetteItemSO.dropSFX : null;
        if (fallbackClip == null) return;

        // PlayClipAtPoint leaves a temporary source at the current spot, so unlike the main source
        // the sound won't follow the camera
        if (_audioSource != null) _audioSource.PlayOneShot(fallbackClip);
        else AudioSource.PlayClipAtPoint(fallbackClip, transform.position);
    }

    /// <summary>
    /// shared by the front and back crack stages. only an increase plays the break, so a stage
    /// going down stays silent
    /// </summary>
    private void OnCrackStageChanged(int previous, int current)
    {
        if (current > previous) PlayLensBreakSfx();
    }

    private void PlayLensBreakSfx()
    {
        CreateSfxSources();
        var clip = AssetsLoader.GetLensBreakClip();
        if (_crackAudioSource == null || clip == null) return;

        _crackAudioSource.volume = GetSfxVolume(Constants.Sfx.LensBreakOwnVolume, Constants.Sfx.LensBreakBystanderVolume);
        // one-shot so two quick breaks layer on top of each other instead of cutting
        _crackAudioSource.PlayOneShot(clip);
    }

    /// <summary>
    /// the clips run past the part that's wanted, so this polls playback time and cuts each one at
    /// its end marker. it can overshoot by up to a frame
    /// </summary>
    private void UpdateSfx()
    {
        if (_buttonPressAudioSource != null && _buttonPressAudioSource.isPlaying && _buttonPressAudioSource.time >= Constants.Sfx.ButtonPressEnd)
            _buttonPressAudioSource.Stop();

        if (_cassetteEjectAudioSource != null && _cassetteEjectAudioSource.isPlaying && _cassetteEjectAudioSource.time >= Constants.Sfx.CassetteEjectEnd)
            _cassetteEjectAudioSource.Stop();

        if (_buttonHoldAudioSource != null)
        {
            // pausing instead of stopping leaves the source in HeldPaused until the release edge;
            // the release jumps to its own start time anyway
            if (_buttonHoldPhase == ButtonHoldPhase.Press && _buttonHoldAudioSource.time >= Constants.Sfx.ButtonHoldPressEnd)
            {
                _buttonHoldAudioSource.Pause();
                _buttonHoldPhase = ButtonHoldPhase.HeldPaused;
            }
            else if (_buttonHoldPhase == ButtonHoldPhase.Release && _buttonHoldAudioSource.time >= Constants.Sfx.ButtonHoldReleaseEnd)
            {
                _buttonHoldAudioSource.Stop();
                _buttonHoldPhase = ButtonHoldPhase.Idle;
            }
        }
    }


    /// <summary>
    /// counters hand sway by nudging the local arms toward a remembered rest hand pose. whenever a
    /// reference is missing or the game is driving the arms (special animations, arms matching
    /// camera, inspecting), it bails out and zeroes the weight and rest timer
    /// </summary>
    internal void SteadyArms(PlayerControllerB player)
    {
        var leftArm = player.localArmsTransform;
        var itemHolder = player.localItemHolder;
        var metarig = player.playerModelArmsMetarig;
        var rotationTarget = player.localArmsRotationTarget;
        var playerCamera = player.gameplayCamera;
        if (leftArm == null || itemHolder == null || metarig == null ||
            rotationTarget == null || playerCamera == null ||
            player.inSpecialInteractAnimation || player.localArmsMatchCamera ||
            IsInspecting(player))
        {
            _steadyWeight = 0f;
            _restTime = 0f;
            return;
        }

        // if a frame was skipped, the weight restarts from 0 so the correction fades back in
        // instead of snapping on
        if (_steadyFrame != Time.frameCount - 1) _steadyWeight = 0f;
        _steadyFrame = Time.frameCount;

        var canSteady = CanSteady(player);
        // the step is deltaTime / HoldSteadyFade, so a full 0..1 fade takes HoldSteadyFade seconds
        // either way
        _steadyWeight = Mathf.MoveTowards(_steadyWeight, canSteady ? 1f : 0f, Time.deltaTime / Constants.Camera.HoldSteadyFade);
        // rest time only builds while fully steadied and standing still. any movement resets it to
        // 0
        _restTime = canSteady && _steadyWeight >= 1f && IsResting(player)
            ? _restTime + Time.deltaTime
            : 0f;

        if (_steadyWeight <= 0f) return;

        // localArmsTransform has the camera pitch removed. get back to the vanilla
        // rotation before moving it or the iron sights get parallax when looking up/down
        var frame = metarig.rotation * Quaternion.Inverse(rotationTarget.localRotation);
        // the hand offset from the camera in that pitch-free frame. only height (y) and depth (z)
        // are kept, and sideways sway isn't corrected
        var hand = Quaternion.Inverse(frame) * (itemHolder.position - playerCamera.transform.position);
        var handPose = new Vector2(hand.y, hand.z);

        const float Blend = 0.8f;
        // after HoldRestDelay seconds at rest the remembered pose drifts toward the current one at
        // 0.2 units/s, so a new grip held long enough becomes the reference. until then _restHand
        // stays put
        if (_restTime >= Constants.Camera.HoldRestDelay)
            _restHand = Vector2.MoveTowards(_restHand, handPose, Blend / 4f * Time.deltaTime);

        var maxCorrection = Constants.Camera.HoldSteadyReach;
        // offset back toward rest, capped at HoldSteadyReach and scaled by 0.8 * weight. e.g. an
        // offset of 0.1 with a reach of 0.05 clamps to 0.05, so full weight applies 0.04. it's
        // rotated back into world space before being added to the arms
        var corrected = Vector2.ClampMagnitude(_restHand - handPose, maxCorrection) * (Blend * _steadyWeight);
        leftArm.position += frame * new Vector3(0f, corrected.x, corrected.y);

        // the game snapped us to our old hand pose before this ran. put the item
        // back on the offsets it authored for this grip or we're stuck with the
        // previous item's grip until the arms finish easing over.
        if (parentObject == itemHolder)
        {
            transform.rotation = itemHolder.rotation * Quaternion.Euler(itemProperties.rotationOffset);
            transform.position = itemHolder.position + itemHolder.rotation * itemProperties.positionOffset;
        }
    }

    private bool CanSteady(PlayerControllerB player)
    {
        // every condition has to hold, so any busy state (ladder, emote, terminal, vehicle,
        // grabbing, seated last frame) fades the steadying out
        return isHeld &&
               !isPocketed &&
               playerHeldBy == player &&
               !_wasSeatedLastFrame &&
               !player.isPlayerDead &&
               !player.isClimbingLadder &&
               !player.inVehicleAnimation &&
               !player.performingEmote &&
               !player.isGrabbingObjectAnimation &&
               !player.inTerminalMenu;
    }

    private static bool IsInspecting(PlayerControllerB player)
    {
        // any right arm rig weight above 0.01 counts, so an inspect that is still easing out keeps
        // blocking
        return player.IsInspectingItem ||
               player.rightArmProceduralRig != null && player.rightArmProceduralRig.weight > 0.01f;
    }

    private static bool IsResting(PlayerControllerB player)
    {
        var controller = player.thisController;
        // only horizontal speed counts, so falling or landing doesn't break rest. comparing
        // squares skips the sqrt, e.g. a limit of 0.5 with vx = vz = 0.3 gives 0.18 < 0.25, which
        // is resting
        if (player.isWalking || controller == null || !controller.isGrounded)
            return false;

        var velocity = controller.velocity;
        var speed = Constants.Camera.HoldRestSpeed;
        return velocity.x * velocity.x + velocity.z * velocity.z < speed * speed;
    }

    private bool LoadVeilMaterial()
    {
        // the lookup runs once. a missing shader is remembered too, so it isn't searched for again
        // every frame
        if (_veilChecked) return _veilMat != null;

        _veilChecked = true;
        var shader = AssetsLoader.LoadOptionalAsset<Shader>("VeilGlare");
        if (shader == null) return false;

        _veilMat = new Material(shader) { name = "VC_VeilGlare" };
        return true;
    }

    /// <summary>
    /// glare pass over the feed. it downsamples to 1/4, 1/8 and 1/16 with a separable blur at each
    /// level, smears the 1/16 level vertically, reduces to an 8x8 veil, then composites everything
    /// back onto the feed with pass 2. fear moves threshold, halo, veil and smear between their
    /// calm and afraid values, and the config strength scales the last three
    /// </summary>
    internal void DrawVeilingGlare()
    {
        var feedTexture = _feedTexture;
        if (feedTexture == null) return;

        var mod = VideoCameraConfig.GetEffect(VideoCameraConfig.VeilingGlare);
        if (mod <= Constants.Visual.GlareSkipBelow) return;
        if (!LoadVeilMaterial() || _veilMat == null) return;

        var fear = _fear;
        _veilMat.SetFloat("_Thresh", Mathf.Lerp(Constants.Visual.GlareThresholdCalm, Constants.Visual.GlareThresholdAfraid, fear));
        _veilMat.SetFloat("_Knee", Constants.Visual.GlareKnee);
        _veilMat.SetFloat("_OverRange", Constants.Visual.GlareOverRange);
        _veilMat.SetFloat("_Halo", Mathf.Lerp(Constants.Visual.GlareHaloCalm, Constants.Visual.GlareHaloAfraid, fear) * mod);
        _veilMat.SetFloat("_Veil", Mathf.Lerp(Constants.Visual.GlareVeilCalm, Constants.Visual.GlareVeilAfraid, fear) * mod);
        _veilMat.SetFloat("_Smear", Mathf.Lerp(Constants.Visual.GlareSmearCalm, Constants.Visual.GlareSmearAfraid, fear) * mod);

        var w = feedTexture.width;
        var h = feedTexture.height;
        // Max(2) keeps tiny feeds from producing empty targets. e.g. 640x480 gives 160x120, 80x60
        // and 40x30
        int hw = Mathf.Max(2, w / 4), hh = Mathf.Max(2, h / 4);
        int qw = Mathf.Max(2, w / 8), qh = Mathf.Max(2, h / 8);
        int ew = Mathf.Max(2, w / 16), eh = Mathf.Max(2, h / 16);

        var hA = Temp(hw, hh, feedTexture.format);
        var hB = Temp(hw, hh, feedTexture.format);
        var qA = Temp(qw, qh, feedTexture.format);
        var qB = Temp(qw, qh, feedTexture.format);
        var eA = Temp(ew, eh, feedTexture.format);
        var eB = Temp(ew, eh, feedTexture.format);
        var eC = Temp(ew, eh, feedTexture.format);
        var veilTex = Temp(8, 8, feedTexture.format);
        var copyTex = Temp(w, h, feedTexture.format);

        // pass 0 fills the quarter level from the feed. pass 1 is the directional blur steered by
        // _BlurDir, run horizontally then vertically so each level ends back in its A target
        Graphics.Blit(feedTexture, hA, _veilMat, 0);
        _veilMat.SetVector("_BlurDir", new Vector4(Constants.Visual.GlareNearStep, 0f, 0f, 0f));
        Graphics.Blit(hA, hB, _veilMat, 1);
        _veilMat.SetVector("_BlurDir", new Vector4(0f, Constants.Visual.GlareNearStep, 0f, 0f));
        Graphics.Blit(hB, hA, _veilMat, 1);

        Graphics.Blit(hA, qA);
        _veilMat.SetVector("_BlurDir", new Vector4(Constants.Visual.GlareMidStep, 0f, 0f, 0f));
        Graphics.Blit(qA, qB, _veilMat, 1);
        _veilMat.SetVector("_BlurDir", new Vector4(0f, Constants.Visual.GlareMidStep, 0f, 0f));
        Graphics.Blit(qB, qA, _veilMat, 1);

        Graphics.Blit(qA, eA);
        _veilMat.SetVector("_BlurDir", new Vector4(Constants.Visual.GlareFarStep, 0f, 0f, 0f));
        Graphics.Blit(eA, eB, _veilMat, 1);
        _veilMat.SetVector("_BlurDir", new Vector4(0f, Constants.Visual.GlareFarStep, 0f, 0f));
        Graphics.Blit(eB, eA, _veilMat, 1);

        // reads eB, which still holds the horizontal-only far blur, and blurs it vertically twice
        // through eC, so the smear stays vertical and ends in eB
        _veilMat.SetVector("_BlurDir", new Vector4(0f, Constants.Visual.GlareSmearStep, 0f, 0f));
        Graphics.Blit(eB, eC, _veilMat, 1);
        Graphics.Blit(eC, eB, _veilMat, 1);

        // an 8x8 reduction of the far glow as a coarse overall level for the veil
        Graphics.Blit(eA, veilTex);
        // the composite reads this copy and writes the feed, since a blit can't read and write the
        // same texture
        Graphics.Blit(feedTexture, copyTex);

        _veilMat.SetTexture("_GlowTex", hA);
        _veilMat.SetTexture("_GlowFar", eA);
        _veilMat.SetTexture("_VeilTex", veilTex);
        _veilMat.SetTexture("_SmearTex", eB);
        Graphics.Blit(copyTex, feedTexture, _veilMat, 2);

        // each of the nine temporaries goes back to the pool. missing one would leak a texture on
        // every draw
        RenderTexture.ReleaseTemporary(hA);
        RenderTexture.ReleaseTemporary(hB);
        RenderTexture.ReleaseTemporary(qA);
        RenderTexture.ReleaseTemporary(qB);
        RenderTexture.ReleaseTemporary(eA);
        RenderTexture.ReleaseTemporary(eB);
        RenderTexture.ReleaseTemporary(eC);
        RenderTexture.ReleaseTemporary(veilTex);
        RenderTexture.ReleaseTemporary(copyTex);
    }

    private static RenderTexture Temp(int width, int height, RenderTextureFormat format)
    {
        // no depth buffer. bilinear filtering lets downsampling average pixels, and clamp keeps
        // blur taps at the edges from wrapping to the other side
        var rt = RenderTexture.GetTemporary(width, height, 0, format);
        rt.filterMode = FilterMode.Bilinear;
        rt.wrapMode = TextureWrapMode.Clamp;
        return rt;
    }

    /// <summary>
    /// starts closed and not recording before any network state exists. OnNetworkSpawn re-applies
    /// the synced values
    /// </summary>
    private void Awake()
    {
        CacheVisualReferences();
        SetupCameraTarget();
        ApplyClosedShellPose();
        ApplyRecordingVisuals(false);
    }

    private void OnEnable()
    {
        // eject input is hooked on every enable and unhooked on every disable, while the render
        // callbacks are guarded by _renderSubscribed so they never get added twice
        SubscribeEjectInput();

        if (_renderSubscribed) return;
        RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering += OnEndCameraRendering;
        _renderSubscribed = true;
    }

    private void OnDisable()
    {
        UnsubscribeEjectInput();
        // clears the coroutine handles so nothing later treats routines from before the disable as
        // still running
        _serverEjectCoroutine = null;
        _walletEjectCoroutine = null;

        if (!_renderSubscribed) return;
        RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
        RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
        _renderSubscribed = false;
        // occlusion, night vision lights and bob are only reset when the render hooks were live
        ResetOcclusion();
        SetNightVisionLights(false);
        ResetCameraBob();
        _wasGroundedLastFrame = true;
    }

    /// <summary>
    /// _networkReady is set first because UpdateRecordingRunSfx reads synced state only after that.
    /// handlers are hooked before the Apply* calls, and those calls push the values already synced
    /// at spawn through the same visuals by hand. the server also tracks disconnects and runs the
    /// blank sync loop. non-owners take the battery level from the synced value
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _networkReady = true;

        ApplyLoaded();

        _recordingState.OnValueChanged += OnRecordingStateChanged;
        _cameraMode.OnValueChanged += OnCameraModeChanged;
        _nightVisionOn.OnValueChanged += OnNightVisionChanged;
        _blanksRemaining.OnValueChanged += OnBlanksRemainingChanged;
        Spawned.Add(this);
        _hasPendingCassette.OnValueChanged += OnHasPendingCassetteChanged;
        _sessionOpen.OnValueChanged += OnSessionOpenChanged;
        _tapeClockBase.OnValueChanged += OnTapeClockChanged;
        _zoomDir.OnValueChanged += OnZoomDirChanged;
        _buttonPressPulse.OnValueChanged += OnButtonPressPulseChanged;
        _crackStageFront.OnValueChanged += OnCrackStageChanged;
        // front and back share one handler, so either lens cracking further plays the break
        _crackStageBack.OnValueChanged += OnCrackStageChanged;
        _zoomFov.OnValueChanged += OnZoomFovChanged;
        _batteryLevel.OnValueChanged += OnBatteryLevelChanged;

        if (IsServer)
        {
            NetworkManager.OnClientDisconnectCallback += OnClientGone;
            StartCoroutine(SyncBlanksLoop());
            ServerRestockBlanks(false);
        }

        if (!IsOwner)
            ApplyBatteryLevel(_batteryLevel.Value);

        RefreshBlanks();
        ApplyRecordingVisuals(_recordingState.Value);
        ApplyCameraFlip();
        ApplyWebcamPose(_cameraMode.Value);
        ApplyToggle(CameraButton.Flip, _cameraMode.Value, animate: false);
        ApplyToggle(CameraButton.NightVision, _nightVisionOn.Value, animate: false);
        ApplyRecordButton(_recordingState.Value, animate: false);
        ApplyIrLamp(_nightVisionOn.Value);
        RefreshTapeReels();
        DisableCameras();
        ApplySyncedZoom();

        StartCoroutine(DrainBattery());

        SyncPendingTint();
    }
}
