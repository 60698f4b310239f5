using System;
using System.Collections.Generic;
using Operator.Cassette;
using Operator.Recording;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace Operator;

internal sealed partial class VideoCameraItem : GrabbableObject
{
    private float _afLensDiopter = 0.125f;  // focal-distance estimation
    private float _afTargetDiopter = 0.125f;
    private float _afHuntTime = -1f;
    private float _afNextIdleHunt = -1f;
    private float _afLastFov = -1f;
    // Measured range in metres and lens focus target: the centre reference ray plus four laser rays
    // aimed at the rule-of-thirds points.
    private float _afSampledDistance = 60f;
    /// <summary>
    /// Pre-filled with 60, the same as the _afSampledDistance default, so early readings average
    /// against a consistent far value.
    /// </summary>
    private readonly float[] _afRayHistory = Filled(15, 60f);
    /// <summary>
    /// Five slots: the centre reference ray and the four rule-of-thirds rays.
    /// </summary>
    private readonly float[] _afRays = Filled(5, 60f);
    /// <summary>
    /// Scratch buffer the same length as _afRays.
    /// </summary>
    private readonly float[] _afSorted = new float[5];
    private readonly FeedLamps _lamps = new();
    private int _bakedStage = -1;
    private int _bakedStar = -1;
    private ulong _lastHolderId = ulong.MaxValue;
    private float _lastHeldAt = -100f;
    private float _crackHitAt = -100f;          // time of the most recent faller impact
    private bool _crackWasOnGround = true;      // faller grounded state last tick (landing detect)
    private float _expMultiplier = 1f;
    private FeedRenderQuality _appliedFeedQuality = (FeedRenderQuality)(-1);
    private readonly List<Light> _nvSlabs = new();
    private readonly List<HDAdditionalLightData> _nvSlabData = new();
    private float _nvEdge = 1f;
    private float _nvAdaptedLuma = -1f;
    private int _nvVolumeLayer = -1;
    private float _afSharpSince = -1f;
    private Renderer[] _lensCoverRenderers = Array.Empty<Renderer>();
    private readonly List<Renderer> _hiddenLensCover = new();
    private Renderer[] _tapeReels = Array.Empty<Renderer>();
    // Resting poses of the handheld's hand-cranked parts, for the focus/zoom linkage.
    private Quaternion _focusRingRest = Quaternion.identity;
    private Quaternion _focusWheelRest = Quaternion.identity;
    private Quaternion _zoomRingRest = Quaternion.identity;
    private Quaternion _needleRest = Quaternion.identity;
    private float _needleAngle = Constants.Parts.NeedleEmptyAngle;  // smoothed needle rotation about local z
    private readonly FeedRainSim _rainSim = new();
    private float _rainRampLastTime = -1f;
    // Fall-rate multiplier on the tape rain.
    private float _rainFallMul = 1f;
    // Current feed-audio duck gain.
    private float _audioDuckGain = 1f;
    private readonly ShadowAudio _shadowAudio = new();
    private readonly ShadowVoiceChat _shadowVoices = new();
    // The taped-together chain of sessions, oldest first: the running take (last) plus every sealed
    // one.
    private readonly List<ChainSegment> _chainSegments = new();
    // Segments held over from a previous hand-over of this camera; each new session index continues the
    // count so numbering never restarts on a drop.
    private readonly List<ChainSegment> _chainHeld = new();
    // Sealed sessions that still own an unwritten part — held across hand-overs and drops so a take's
    // earlier parts can never be lost.
    private readonly List<ChainSegment> _serverStored = new();
    private string _serverStoredAwait = string.Empty;            // a part is still awaited by the current holder
    // One session per job, ticked by the server.
    private readonly Dictionary<string, (int Value, float Duration, string Breakdown)> _serverClosingByJob = new();

    // Resting hand point, as a unit-square uv point.
    private Vector2 _restHand = new(Constants.Camera.HoldRestHeight, Constants.Camera.HoldRestDepth);
    private int _steadyFrame = -1;

    // ===== Networked state =====
    private readonly NetworkVariable<bool> _recordingState = new(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Written by the owning client, not the server.
    /// </summary>
    private readonly NetworkVariable<bool> _cameraMode = new(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    // Whether the camera is inside the facility.
    private readonly NetworkVariable<bool> _cameraInFactory = new(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    private readonly NetworkVariable<bool> _nightVisionOn = new(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    // Night-vision blanks left (starts at one).
    private readonly NetworkVariable<int> _blanksRemaining = new(1,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<bool> _hasPendingCassette = new(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<bool> _sessionOpen = new(false,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Which crack sprite the owner sees, mirrored to viewers (0 intact, 1..5, 6 blacked) so
    // everyone watching the held camera sees the same damage.
    private readonly NetworkVariable<int> _crackStageFront = new(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // One bit per star — which stars are out, mirrored so held cameras stay in step.
    private readonly NetworkVariable<int> _crackStarMask = new(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<int> _crackStageBack = new(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<int> _zoomDir = new(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<int> _buttonPressPulse = new(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    // The server-published shared tape clock base.
    private readonly NetworkVariable<double> _tapeClockBase = new(0.0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Zoom field of view, synced so held cameras zoom together.
    private readonly NetworkVariable<float> _zoomFov = new(Constants.Camera.DefaultFov,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    private readonly NetworkVariable<float> _operatorFear = new(0f,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    // The holder's live charge, or -1 when unknown — the feed's battery display builds bars from it.
    private readonly NetworkVariable<int> _batteryLevel = new(-1,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    // The model's authored camera-child rotation; gameplay recentres localEulerAngles to zero each
    // frame, so the model's straight-on frame comes from this.
    private Quaternion _frontCameraLocalRot = Quaternion.identity;
    // Model's authored camera-child scale.
    private Vector3 _frontCameraLocalScale = Vector3.one;

    // Cached Animation components on the buttons, for click playback.
    private readonly Animation?[] _buttonAnimations = new Animation?[5];

    private Color _redLightColor = Color.red;
    private Color _feedAmbientTarget = Color.black;
    private Color _feedAmbient = Color.black;
    private Color _rawAmbientTarget = Color.black;
    private Color _rawAmbient = Color.black;

    // Camera rig.
    private float _currentFov = Constants.Camera.DefaultFov;
    private Quaternion _cameraRestLocalRot = Quaternion.identity;
    private bool _wasGroundedLastFrame = true;

    // The signature + filename this client produced for each job it ejected.
    private readonly Dictionary<string, (string Signature, string FileName)> _ejectedTakes =
        new(StringComparer.OrdinalIgnoreCase);

    // Trackers of stopped takes, per job.
    private readonly Dictionary<string, EnemyBountyTracker> _stoppedTrackers =
        new(StringComparer.OrdinalIgnoreCase);
    // Server-side late-start fallback for the handed-off job.
    private double _serverHandoffTime = -1;
    private string _serverPendingCassetteId = string.Empty;
    private string _serverPendingFileName = string.Empty;
    private string _serverPendingTimestamp = string.Empty;
    private string _serverPendingBreakdown = string.Empty;
    private float _serverEjectedStart = float.MinValue;

    private double _liftStart = -1;

    private float _cameraCoveredAt = -1f;

    // Weather perspective state.
    private readonly List<WeatherAnchor> _weatherAnchors = new();

    // Anchor positions and active states to restore after each feed render.
    private readonly List<WeatherAnchorState> _weatherRestore = new();

    private readonly List<int> _weatherLiveIndices = new();

    // Held weather effects.
    private readonly List<int> _weatherHeld = new();
    /// <summary>
    /// Parallel to _weatherHeld: the enabled flag each held effect had, put back when the hold is
    /// released.
    /// </summary>
    private readonly List<bool> _weatherHeldWasEnabled = new();
    private readonly List<AudioSource> _weatherHeldAudio = new();
    private readonly List<Renderer> _weatherHeldRenderers = new();
    private readonly List<bool> _weatherHeldRendererOff = new();
    private readonly List<LocalVolumetricFog> _weatherHeldFogs = new();
    private readonly List<bool> _weatherHeldFogEnabled = new();
    private readonly List<Light> _weatherHeldLights = new();
    private readonly List<bool> _weatherHeldLightEnabled = new();
    private readonly List<HDAdditionalLightData> _weatherHeldLightData = new();
    private readonly List<Vector2> _weatherHeldLightDimmers = new();

    // original local positions, parallel to _weatherHeldAudio
    private readonly List<Vector3> _weatherAudioPositions = new();

    // Meteor sprites are restored after each feed render.
    private readonly List<MeteorSpriteState> _meteorRestore = new();
    private readonly List<GameObject> _weatherClones = new();
    private readonly List<GameObject> _weatherCloneSources = new();
    private readonly List<GameObject> _attachedScratch = new();
    private readonly List<GameObject> _weatherHeldObjects = new();
    private readonly List<Volume> _weatherHeldVolumes = new();
    private readonly List<float> _weatherHeldVolumeWeights = new();
    private LevelWeatherType _scannedWeather = (LevelWeatherType)(-2);
    private string _weatherHoldReport = string.Empty;

    private void ReleaseWeatherHold()
    {
        if (!_weatherHoldActive)
            return;

        _weatherHoldActive = false;
        var timeOfDay = TimeOfDay.Instance;
        if (timeOfDay.effects == null)
        {
            _weatherHeld.Clear();
            _weatherHeldWasEnabled.Clear();
            DestroyWeatherClones();
            RestoreHeldWeatherVisuals();
            RestoreHeldWeatherAudio();
            return;
        }

        for (int i = 0; i < _weatherHeld.Count; i++)
        {
            int effectIndex = _weatherHeld[i];
            // Held indices are checked against the current effects array and skipped when out of
            // range. An effect with no recorded entry in _weatherHeldWasEnabled is left disabled.
            if (effectIndex < 0 || effectIndex >= timeOfDay.effects.Length)
                continue;

            var effect = timeOfDay.effects[effectIndex];
            if (effect != null)
                effect.effectEnabled = i < _weatherHeldWasEnabled.Count && _weatherHeldWasEnabled[i];
        }

        _weatherHeld.Clear();
        _weatherHeldWasEnabled.Clear();
        _weatherHeldObjects.Clear();
        DestroyWeatherClones();
        RestoreHeldWeatherVisuals();
        RestoreHeldWeatherAudio();
    }

    private void RestoreHeldWeatherAudio()
    {
        for (int i = 0; i < _weatherHeldAudio.Count; i++)
        {
            var source = _weatherHeldAudio[i];
            // _weatherHeldAudio and _weatherAudioPositions are parallel. A destroyed source, or
            // one with no stored position, is skipped, and both lists are cleared afterwards.
            if (source == null || i >= _weatherAudioPositions.Count)
                continue;
            source.transform.localPosition = _weatherAudioPositions[i];
        }

        _weatherHeldAudio.Clear();
        _weatherAudioPositions.Clear();
    }

    internal bool SuppressFeedWeather()
    {
        // Cleared before any early return, so a RestoreFeedWeather after a false result restores
        // nothing stale from an earlier render.
        _weatherRestore.Clear();
        if (!VideoCameraConfig.WeatherPerspective.Value)
            return false;

        var camera = ActiveCamera;
        if (camera == null)
            return false;

        RefreshWeatherAnchors();
        if (_weatherAnchors.Count == 0)
            return false;

        Vector3 cameraPosition = camera.transform.position;
        foreach (var anchor in _weatherAnchors)
        {
            var target = anchor.Target;
            if (target == null)
                continue;

            // The pre-move position and active flag are recorded before the anchor is touched;
            // RestoreFeedWeather puts them back after the feed render.
            _weatherRestore.Add(new WeatherAnchorState
            {
                Target = target,
                Position = target.transform.position,
                WasActive = target.activeSelf,
            });
            // Moving the anchor to the feed camera makes the weather render around the camera
            // rather than the player.
            target.transform.position = cameraPosition;
            if (anchor.CanActivate && !target.activeSelf)
                target.SetActive(true);
        }

        // True only when at least one anchor was moved, i.e. when a restore is owed.
        return _weatherRestore.Count > 0;
    }

    private void ShowHeldWeather()
    {
        // Does nothing unless a weather hold is active.
        if (!_weatherHoldActive)
            return;

        var camera = ActiveCamera;
        var timeOfDay = TimeOfDay.Instance;
        if (camera == null || timeOfDay.effects == null)
            return;

        Vector3 cameraPosition = camera.transform.position;
        foreach (int effectIndex in _weatherHeld)
        {
            // Indices that no longer fit the effects array are skipped rather than thrown on.
            if (effectIndex < 0 || effectIndex >= timeOfDay.effects.Length)
                continue;

            var effect = timeOfDay.effects[effectIndex];
            if (effect != null && effect.effectObject != null)
                effect.effectObject.transform.position = cameraPosition;
        }

        SetHeldWeatherVisible(true);
    }

    private void HideHeldWeather()
    {
        // Does nothing unless a weather hold is active.
        if (!_weatherHoldActive)
            return;
        SetHeldWeatherVisible(false);
    }

    private void RestoreFeedWeather()
    {
        // Walks backwards so that if one target was recorded twice, the earliest entry (its true
        // original state) is applied last and wins.
        for (int i = _weatherRestore.Count - 1; i >= 0; i--)
        {
            var state = _weatherRestore[i];
            if (state.Target == null)
                continue;

            if (state.Target.activeSelf != state.WasActive)
                state.Target.SetActive(state.WasActive);
            state.Target.transform.position = state.Position;
        }

        _weatherRestore.Clear();
    }

    private IndoorFogState SuppressIndoorFog()
    {
        // A default state has Valid false, which makes RestoreIndoorFog a no-op for every early
        // return below.
        var state = default(IndoorFogState);
        if (!VideoCameraConfig.WeatherPerspective.Value)
            return state;

        var fog = RoundManager.Instance.indoorFog;
        if (fog == null || !fog.gameObject.activeInHierarchy)
            return state;

        var camera = ActiveCamera;
        if (camera == null)
            return state;

        // The original position, enabled flag and mean free path are captured before any change,
        // so the restore can undo all three.
        state.Valid = true;
        state.Position = fog.transform.position;
        state.Enabled = fog.enabled;
        state.MeanFreePath = fog.parameters.meanFreePath;

        fog.transform.position = camera.transform.position;
        // Inside, the fog is forced on so the feed shows it. Outside, an already-enabled fog is
        // thinned instead of being switched off.
        if (IsInside)
        {
            if (!fog.enabled)
                fog.enabled = true;
        }
        else if (fog.enabled)
        {
            // Outside, thin the indoor fog out so it does not show in the feed.
            SetFogMeanFreePath(fog, Constants.Visual.HiddenFogMeanFreePath);
        }

        return state;
    }

    private void RestoreIndoorFog(IndoorFogState state)
    {
        // Does nothing when SuppressIndoorFog changed nothing.
        if (!state.Valid)
            return;

        var fog = RoundManager.Instance.indoorFog;
        if (fog == null)
            return;

        fog.transform.position = state.Position;
        // Each property is written back only when it differs, so an untouched fog is not
        // rewritten.
        if (fog.parameters.meanFreePath != state.MeanFreePath)
            SetFogMeanFreePath(fog, state.MeanFreePath);
        if (fog.enabled != state.Enabled)
            fog.enabled = state.Enabled;
    }

    private static void SetFogMeanFreePath(LocalVolumetricFog fog, float meanFreePath)
    {
        // The parameters are read, edited and assigned back as a whole.
        var parameters = fog.parameters;
        parameters.meanFreePath = meanFreePath;
        fog.parameters = parameters;
    }

    private bool SuppressMeteorSprites()
    {
        _meteorRestore.Clear();
        if (!VideoCameraConfig.WeatherPerspective.Value)
            return false;

        var showers = TimeOfDay.Instance.MeteorWeather;
        if (showers == null || showers.meteors == null || showers.meteors.Count == 0)
            return false;

        var camera = ActiveCamera;
        if (camera == null)
            return false;

        Vector3 cameraPosition = camera.transform.position;
        foreach (var meteor in showers.meteors)
        {
            if (meteor == null || meteor.distantSprite == null || meteor.meteorObject == null)
                continue;

            Transform sprite = meteor.distantSprite.transform;
            // Position and rotation are recorded before the sprite is moved or turned, for
            // RestoreMeteorSprites.
            _meteorRestore.Add(new MeteorSpriteState
            {
                Target = sprite,
                Position = sprite.position,
                Rotation = sprite.rotation,
            });

            Vector3 toMeteor = meteor.meteorObject.transform.position - cameraPosition;
            // A meteor at the camera position gives no usable direction, so the sprite keeps its
            // position and is only turned to face the camera.
            if (toMeteor.sqrMagnitude > 0.0001f)
                sprite.position = new Ray(cameraPosition, toMeteor).GetPoint(Constants.Visual.MeteorSpriteDistance);
            sprite.LookAt(cameraPosition, Vector3.up);
        }

        return _meteorRestore.Count > 0;
    }

    private void RestoreMeteorSprites()
    {
        // Reverse order, matching RestoreFeedWeather, so a repeated sprite ends at its first
        // recorded pose.
        for (int i = _meteorRestore.Count - 1; i >= 0; i--)
        {
            var state = _meteorRestore[i];
            if (state.Target == null)
                continue;

            state.Target.position = state.Position;
            state.Target.rotation = state.Rotation;
        }

        _meteorRestore.Clear();
    }
}
