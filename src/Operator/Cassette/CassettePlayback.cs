/*
 * Plays a loaded cassette recording on an in-world television and separately tracks whether a clip
 * delivery is still making progress. TelevisionPlayback keeps one static transport state: a clock
 * made of a base position, a timestamp and a speed, which every setter re-bases through Retime
 * before changing anything. Update runs each frame and decides whether the screen should show
 * video or a text card. It takes over one TV's screen material, render texture, light and audio,
 * or hands them back. During a takeover a hidden VideoPlayer or glyph drawing fills the screen,
 * and the TV light follows the screen's sampled colour. ClipWait compares progress and busy
 * timestamps against fixed timeouts to decide when a pending clip should be given up.
 */
using System;
using GameNetcodeStuff;
using Operator.Recording;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;

namespace Operator.Cassette;

internal struct CassetteData
{
    public string Id;
    public string FileName;
    public string Timestamp;
    public float  Duration;
    public int    Value;
    public string Breakdown;

    /// <summary>
    /// Emptiness depends only on FileName, so a record that has an Id but no file name still counts
    /// as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(this.FileName);

    /// <summary>
    /// Text fields are set to string.Empty rather than left null, while Duration stays 0, which
    /// Position and IsAdvancing treat as an unknown length with no end clamp.
    /// </summary>
    public static CassetteData Empty => new() { Id = string.Empty, FileName = string.Empty, Timestamp = string.Empty, Breakdown = string.Empty };
}

/// <summary>
/// All state is static, so only one television can be taken over at a time; _tv records which one.
/// </summary>
internal static class TelevisionPlayback
{
    private const string HostName  = "OperatorTelevisionPlayback";
    private const string AudioName = "OperatorTelevisionPlaybackAudio";

    /// <summary>
    /// Mirrors _loadedData.FileName with null turned into empty; HasLoaded and the local file
    /// lookup both read this field.
    /// </summary>
    private static string        _loadedFile = string.Empty;
    private static CassetteData  _loadedData = CassetteData.Empty;
    private static bool          _playRequested;
    private static bool          _paused;
    private static float         _speed  = 1.0f;
    private static float         _volume = 1.0f;
    /// <summary>
    /// While the clock runs, Position = _clockBase + (Now - _clockStamp) * _speed; for example base
    /// 10, stamp 100, Now 104 and speed 2 give 18 seconds.
    /// </summary>
    private static double        _clockBase, _clockStamp;
    private static bool          _clockRunning;
    private static bool          _tvOn;
    private static bool          _endRaised;
    /// <summary>
    /// True while this class has replaced the TV screen's material and owns its render texture,
    /// light and audio.
    /// </summary>
    private static bool          _takingOver;
    private static TVScript      _tv;
    internal static  bool        HasLoaded        => !string.IsNullOrEmpty(_loadedFile);
    internal static  string      LoadedFileName   => _loadedFile;
    internal static  CassetteData LoadedData       => _loadedData;
    internal static  bool        IsPlayRequested  => _playRequested;
    internal static  bool        IsPaused         => _paused;
    internal static  float       CurrentSpeed     => _speed;

    /// <summary>
    /// A Duration of zero or less means the length is unknown, so a running clock counts as
    /// advancing with no end point.
    /// </summary>
    internal static bool IsAdvancing => _clockRunning && (_loadedData.Duration <= 0f || Position < _loadedData.Duration);
    internal static double Position
    {
        get
        {
            // The clock is clamped to 0 and to Duration. With Duration 30, base 28 and 3 seconds
            // elapsed at speed 1, the raw 31 is returned as 30.
            double c = _clockRunning ? _clockBase + (Now - _clockStamp) * _speed : _clockBase;
            double m = _loadedData.Duration > 0f ? _loadedData.Duration : double.MaxValue;
            return System.Math.Min(System.Math.Max(0.0, c), m);
        }
    }
    /// <summary>
    /// While networking is active, server time is used, so peers that share a base and stamp
    /// compute the same position; otherwise local realtime is used.
    /// </summary>
    private static double Now => NetworkManager.Singleton.IsListening
            ? NetworkManager.Singleton.ServerTime.Time
            : Time.realtimeSinceStartupAsDouble;
    internal static void SetClock(double position) => Retime(position);

    /// <summary>
    /// Freezes the given position as the new base with a fresh stamp. Callers read Position before
    /// changing _speed or _paused, because Position is computed with the old values. The clock runs
    /// only when play is requested, playback is not paused, the TV is on and a file is loaded.
    /// </summary>
    private static void Retime(double position)
    {
        TVScript tv     = CassetteTakerManager.ActiveTv != null ? CassetteTakerManager.ActiveTv : UnityEngine.Object.FindObjectOfType<TVScript>();

        // Clearing this lets LocalPlaybackFinished fire again after a seek or restart.
        _endRaised      = false;
        _tvOn           = tv != null && tv.tvOn;
        _clockBase      = position;
        _clockStamp     = Now;
        _clockRunning   = _playRequested && !_paused && _tvOn && HasLoaded;
    }

    internal static event Action LocalPlaybackFinished;

    /// <summary>
    /// Uses a reference comparison, so only the exact TV instance under takeover is reported.
    /// </summary>
    internal static bool IsSuppressing(TVScript tv) => _takingOver && _tv != null && ReferenceEquals(_tv, tv);


    /// <summary>
    /// Loading resets the transport to stopped at zero and speed 1. It clears the prepared file so
    /// the next StartVideo prepares the new URL, and zeroes both timers so the file probe and
    /// takeover happen at once.
    /// </summary>
    internal static void SetLoaded(CassetteData data)
    {
        _loadedData      = data;
        _loadedFile      = data.FileName ?? string.Empty;
        _playRequested   = false;
        _paused          = false;
        _speed           = 1f;
        Retime(0.0);
        _preparedFile    = string.Empty;
        _missingFileLogged = false;
        _nextTakeoverAttempt = 0f;
        _nextFileProbe = 0f;
        if (_takingOver)
        {
            EndTakeover();
        }
    }

    /// <summary>
    /// Position is read before Retime overwrites the base. Playing resumes from that point, while
    /// stopping rewinds to 0.
    /// </summary>
    internal static void SetPlaying(bool play)
    {
        double position  = Position;
        _playRequested   = play;
        _paused          = false;
        Retime(play ? position : 0.0);
        _nextTakeoverAttempt = 0f;
        _nextFileProbe = 0f;
    }

    /// <summary>
    /// The player is paused or resumed only once video has actually started; before that,
    /// ApplyTransport applies the pause after preparation.
    /// </summary>
    internal static void SetPaused(bool paused)
    {
        double position  = Position;
        _paused          = paused;
        Retime(position);
        if (_videoStarted && _player != null)
        {
            try
            {
                if (paused) { _player.Pause(); } else { _player.Play(); }
            }
            catch { }
        }
    }


    /// <summary>
    /// NaN and infinite values leave the speed unchanged. Other values are clamped, so 10 becomes 4
    /// and 0.1 becomes 0.25. Time already elapsed at the old speed is kept because Position is read
    /// first.
    /// </summary>
    internal static void SetSpeed(float speed)
    {
        if (float.IsNaN(speed) || float.IsInfinity(speed))
        {
            return;
        }

        double position  = Position;
        _speed           = Mathf.Clamp(speed, 0.25f, 4.0f);
        Retime(position);
        if (_player != null)
        {
            try { _player.playbackSpeed = _speed; } catch { }
        }
    }

    internal static float LocalVolume => _volume;


    internal static void SetLocalVolume(float volume)
    {
        // The upper bound is 1. If no audio source exists yet, the value is applied later when
        // CreateAudio builds one.
        _volume = Mathf.Clamp(volume, Constants.Television.VolumeMin, 1f);
        if (_audio != null)
        {
            _audio.volume = _volume;
        }
    }

    /// <summary>
    /// The takeover ends first, while _tv and the saved materials are still set, so the TV is
    /// restored before the host objects are destroyed. Unlike SetLoaded, this also clears the card
    /// text.
    /// </summary>
    internal static void ClearAll()
    {
        if (_takingOver)
        {
            EndTakeover();
        }

        _loadedData    = CassetteData.Empty;
        _loadedFile    = string.Empty;
        _playRequested = false;
        _paused        = false;
        _speed         = 1f;
        _clockBase     = 0.0;
        _clockRunning  = false;
        _cardText      = string.Empty;
        _preparedFile  = string.Empty;
        DestroyHost();
    }

    internal static void Update()
    {
        TVScript tv = CassetteTakerManager.ActiveTv;

        // A change in the TV's power state re-bases the clock, so it starts or stops together with
        // the screen.
        if (tv != null && tv.tvOn != _tvOn)
        {
            Retime(Position);
        }

        // The unclamped clock is used here because Position never exceeds Duration and so could
        // never reach Duration + EndGrace. _endRaised limits this path to one event per Retime.
        if (_clockRunning && !_endRaised && _loadedData.Duration > 0f
                && (_clockBase + (Now - _clockStamp) * _speed) >= (_loadedData.Duration + Constants.Television.EndGrace))
        {
            _endRaised = true;
            LocalPlaybackFinished?.Invoke();
        }

        bool screenOn = tv != null && tv.tvOn;
        // Once video has started, the throttled disk probe is skipped.
        bool wantVideo = screenOn && _playRequested && HasLoaded && (_videoStarted || HasLocalFile());
        bool wantCard  = screenOn && _cardText.Length > 0;
        bool wanted    = wantVideo || wantCard;

        // After a failed setup, a new takeover waits until _nextTakeoverAttempt.
        if (wanted && !_takingOver && Time.time >= _nextTakeoverAttempt)
        {
            BeginTakeover(tv);
        }
        else if (!wanted && _takingOver)
        {
            EndTakeover();
        }

        if (!_takingOver)
        {
            return;
        }

        // Video takes priority; the card is drawn only when no video is wanted.
        if (wantVideo)
        {
            if (!_videoStarted) { StartVideo(); }
        }
        else
        {
            if (_videoStarted) { StopVideo(); }
            DrawCard();
        }


        UpdateLight();
    }

    private static bool _videoStarted;
    /// <summary>
    /// Probes the disk at most once per second of Time.time and returns the cached result in
    /// between. A missing file is logged once per load.
    /// </summary>
    private static bool HasLocalFile()
    {
        if (Time.time < _nextFileProbe)
        {
            return _fileFound;
        }

        _nextFileProbe = Time.time + 1f;
        _fileFound     = !string.IsNullOrEmpty(TerminalCassettePlayback.FindLocalPath(_loadedFile));
        if (!_fileFound && !_missingFileLogged)
        {
            _missingFileLogged = true;
            Plugin.Log.LogWarning("'" + _loadedFile + "' not on disk locally, recording cant be shown.");
        }

        return _fileFound;
    }
    private static bool _fileFound;
    private static float _nextFileProbe;

    /// <summary>
    /// Requires both a screen mesh and a video component. It stops the TV's own video and sound,
    /// swaps in a copy of the screen material, captures the light and blanks the render texture. If
    /// no player or render texture is available, it undoes everything and retries after 1 second.
    /// </summary>
    private static void BeginTakeover(TVScript tv)
    {
        if (tv.tvMesh == null || tv.video == null)
        {
            return;
        }

        _tv        = tv;
        _screenRt  = tv.video.targetTexture;
        try
        {
            if (tv.video != null)
            {
                tv.video.Stop();
            }
        }
        catch { }
        try
        {
            if (tv.tvSFX != null)
            {
                tv.tvSFX.Stop();
            }
        }
        catch { }
        TakeOverScreenMaterial(tv);
        SetupLight(tv);
        if (_screenRt != null)
        {
            ClearBlack(_screenRt);
        }
        _takingOver = true;
        // Cleared so the card is redrawn onto the freshly blanked texture.
        _cardDrawn  = string.Empty;
        SetupHost();

        if (_player == null || _screenRt == null)
        {
            _nextTakeoverAttempt = Time.time + 1f;
            EndTakeover();
        }
    }

    /// <summary>
    /// For a new file, this sets the URL, calls Prepare and defers the seek and play to OnPrepared.
    /// For the already prepared file, it seeks to the clock and plays directly.
    /// </summary>
    private static void StartVideo()
    {
        _cardDrawn = string.Empty;

        string path = TerminalCassettePlayback.FindLocalPath(_loadedFile);
        if (string.IsNullOrEmpty(path) || _player == null || _screenRt == null)
        {
            return;
        }

        _videoStarted   = true;
        _player.targetTexture = _screenRt;

        if (_preparedFile != _loadedFile)
        {
            _player.Stop();
            _player.source        = VideoSource.Url;
            // Backslashes are turned into forward slashes to form the file URL.
            _player.url           = "file://" + path.Replace('\\', '/');
            _player.isLooping     = false;
            _player.skipOnDrop    = true;
            // Starts at speed 1; ApplyTransport sets the actual speed once preparation completes.
            _player.playbackSpeed = 1f;
            _preparedFile         = _loadedFile;
            _pendingSeekOnPrepare = true;
            _player.Prepare();
            Plugin.Log.LogDebug("Preparing '" + _loadedFile + "' on the Television.");
        }
        else
        {
            try { _player.time = Position; } catch { }
            _player.Play();
        }
    }

    /// <summary>
    /// Clearing _preparedFile forces a full Prepare the next time video starts.
    /// </summary>
    private static void StopVideo()
    {
        _cardDrawn   = string.Empty;

        _videoStarted = false;
        _preparedFile = string.Empty;
        _pendingSeekOnPrepare = false;
        if (_player == null)
        {
            return;
        }

        try { _player.Stop(); } catch { }

        _player.targetTexture = null;
    }

    /// <summary>
    /// Empty text zeroes both timers, so the next Update re-checks the file and takeover at once.
    /// </summary>
    internal static void SetCard(string text)
    {
        if (text == _cardText)
        {
            return;
        }
        _cardText = text;
        if (text.Length == 0)
        {
            _nextTakeoverAttempt = 0f;
            _nextFileProbe       = 0f;
        }
    }

    private static string _cardText  = string.Empty;
    /// <summary>
    /// Holds the text last drawn, so DrawCard redraws only when _cardText changes.
    /// </summary>
    private static string _cardDrawn = string.Empty;

    private static Texture2D _cardAtlas;

    /// <summary>
    /// If the asset is not found, the field stays null and the load is tried again on the next
    /// call.
    /// </summary>
    private static Texture2D GetCardAtlas()
    {
        if (_cardAtlas == null)
        {
            _cardAtlas = AssetsLoader.LoadOptionalAsset<Texture2D>(Constants.Visual.OsdFontAsset);
        }

        return _cardAtlas;
    }

    /// <summary>
    /// Returns before setting _cardDrawn when the atlas is missing, so drawing is retried.
    /// LoadPixelMatrix with top 0 puts the origin at the top left. The previous active render
    /// texture is restored in finally.
    /// </summary>
    private static void DrawCard()
    {
        if (_screenRt == null || _cardText.Length == 0 || _cardText == _cardDrawn)
        {
            return;
        }

        Texture2D atlas = GetCardAtlas();
        if (atlas == null)
        {
            return;
        }

        _cardDrawn = _cardText;
        string[] lines  = _cardText.Split('\n');
        float width  = _screenRt.width;
        float height = _screenRt.height;
        int   scale  = CardLayout.FitScale(lines, _screenRt.width, _screenRt.height, Constants.Television.CardWidthShare, Constants.Television.CardHeightShare);
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = _screenRt;
        GL.PushMatrix();
        GL.LoadPixelMatrix(0f, width, height, 0f);
        try
        {
            GL.Clear(true, true, Color.black);
            for (int i = 0; i < lines.Length; i++)
            {
                (float x, float y) = CardLayout.LineOrigin(lines[i], i, lines.Length, scale, width, height);
                for (int c2 = 0; c2 < lines[i].Length; c2++)
                {
                    // Each character advances 6 * scale pixels: a 5-pixel glyph and a 1-pixel gap.
                    // At scale 3, characters start at x, x+18 and x+36.
                    DrawGlyph(atlas, lines[i][c2], x + c2 * 6 * scale, y, scale);
                }
            }
        }
        finally
        {
            GL.PopMatrix();
            RenderTexture.active = prev;
        }
    }

    /// <summary>
    /// The atlas is read as one row of 6-pixel cells in the order of gl. Lower case is mapped to
    /// upper case, and unknown characters use the last cell. For 'B', the index is 11, so u = 66 /
    /// texWidth and the width is 5 / texWidth.
    /// </summary>
    private static void DrawGlyph(Texture2D atlas, char c, float x, float y, float scale)
    {
        const string gl = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ:./-+% ";
        int           i = gl.IndexOf(char.ToUpperInvariant(c));
        if (i < 0)
        {
            i = gl.Length - 1;
        }

        float texWidth = atlas.width;
        var   uv       = new Rect(i * 6 / texWidth, 0f, 5f / texWidth, 7f / 8f);
        var   target   = new Rect(x, y, 5f * scale, 7f * scale);
        Graphics.DrawTexture(target, atlas, uv, 0, 0, 0, 0, Constants.Television.CardTint);
    }

    /// <summary>
    /// Puts back the screen material matching the TV's power state, or the saved original if that
    /// is null. It then restores the light and resumes the TV's own clip before destroying the
    /// copied material and clearing all takeover references.
    /// </summary>
    private static void EndTakeover()
    {
        if (_player != null)
        {
            try
            {
                _player.Stop();
            }
            catch { }
            _player.targetTexture = null;
        }
        _preparedFile = string.Empty;
        if (_audio != null)
        {
            try
            {
                _audio.Stop();
            }
            catch { }
        }
        if (_tv != null)
        {
            MeshRenderer screen = _tv.tvMesh;
            if (screen != null)
            {
                Material desiredScreen = _tv.tvOn ? _tv.tvOnMaterial : _tv.tvOffMaterial;
                if (desiredScreen == null)
                {
                    desiredScreen = _origScreenMat;
                }

                if (desiredScreen != null)
                {
                    Material[] mats = screen.sharedMaterials;
                    int        idx  = Constants.Television.ScreenMaterialIndex;
                    if (idx >= 0 && idx < mats.Length)
                    {
                        mats[idx] = desiredScreen;
                        screen.sharedMaterials = mats;
                    }
                }
            }
            // Set to the inverse of the current tvOn value, so it differs from the TV's present
            // state.
            _tv.wasTvOnLastFrame = !_tv.tvOn;
            RestoreLight();
            if (_tvLight != null)
            {
                _tvLight.enabled = _tv.tvOn;
            }
            RestoreVanillaAudio(_tv);
        }
        // Destroyed only after the renderer slot has been replaced, so the renderer no longer
        // points at it.
        if (_screenMat != null)
        {
            UnityEngine.Object.Destroy(_screenMat);
            _screenMat = null;
        }

        _takingOver    = false;
        _videoStarted  = false;
        _cardDrawn     = string.Empty;
        _tv            = null;
        _screenRt      = null;
        _origScreenMat = null;
        _tvLight       = null;
        _tvLightHd     = null;
    }

    /// <summary>
    /// Only acts while the TV is on and the clip index is in range. The stored time is clamped to
    /// [0, length - 0.1], so a 5-second clip with stored time 7 resumes at 4.9.
    /// </summary>
    private static void RestoreVanillaAudio(TVScript tv)
    {
        if (!tv.tvOn || tv.tvSFX == null || tv.tvAudioClips == null)
        {
            return;
        }
        int i = tv.currentClip;
        if (i < 0 || i >= tv.tvAudioClips.Length)
        {
            return;
        }
        AudioClip clip = tv.tvAudioClips[i];
        if (clip == null)
        {
            return;
        }
        tv.tvSFX.clip = clip;
        tv.tvSFX.time = Mathf.Clamp(tv.currentClipTime, 0f, Mathf.Max(0f, clip.length - 0.1f));
        tv.tvSFX.Play();
    }

    private static bool _pendingSeekOnPrepare;

    /// <summary>
    /// Runs on every prepare but acts only when StartVideo set the flag. Seeking to Position here
    /// makes up for the time spent preparing.
    /// </summary>
    private static void OnPrepared(VideoPlayer vp)
    {
        if (!_pendingSeekOnPrepare)
        {
            return;
        }
        _pendingSeekOnPrepare = false;

        try
        {
            vp.time = Position;
            if (_videoStarted)
            {
                vp.Play();
                ApplyTransport();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Failed to start recording on Television: " + e.Message);
        }
    }

    /// <summary>
    /// Applies speed and pause after preparation, since StartVideo prepared at speed 1 and
    /// unpaused.
    /// </summary>
    private static void ApplyTransport()
    {
        if (_player == null)
        {
            return;
        }
        try
        {
            _player.playbackSpeed = _speed;
            if (_paused)
            {
                _player.Pause();
            }
        }
        catch { }
    }

    /// <summary>
    /// The player's end raises the same event as the clock end, but it is not guarded by
    /// _endRaised.
    /// </summary>
    private static void OnLoopPoint(VideoPlayer vp) => LocalPlaybackFinished?.Invoke();

    private static void OnError(VideoPlayer vp, string message) => Plugin.Log.LogError("Television playback failed: " + message);


    private static RenderTexture _screenRt;
    private static Material      _origScreenMat;
    private static Material      _screenMat;

    /// <summary>
    /// Remembers the original slot material even when no on-material exists to replace it.
    /// </summary>
    private static void TakeOverScreenMaterial(TVScript tv)
    {
        MeshRenderer screen = tv.tvMesh;
        Material[] mats = screen.sharedMaterials;
        int        idx  = Constants.Television.ScreenMaterialIndex;
        if (idx >= 0 && idx < mats.Length)
        {
            _origScreenMat = mats[idx];
            if (tv.tvOnMaterial != null)
            {
                mats[idx] = CreateScreenMaterial(tv.tvOnMaterial);
                screen.sharedMaterials = mats;
            }
        }
    }

    /// <summary>
    /// Only one copy exists at a time, because the previous copy is destroyed. The copy has its
    /// base colour set to black and its emissive colour scaled by ScreenGlow, each only if the
    /// shader has that property.
    /// </summary>
    private static Material CreateScreenMaterial(Material vanilla)
    {

        if (_screenMat != null)
        {
            UnityEngine.Object.Destroy(_screenMat);
        }
        _screenMat      = new Material(vanilla) { name = vanilla.name + " (cassette)" };

        if (_screenMat.HasProperty(Constants.Television.ScreenBaseColor))
        {
            _screenMat.SetColor(Constants.Television.ScreenBaseColor, Color.black);
        }

        if (_screenMat.HasProperty(Constants.Television.ScreenEmissiveColor))
        {
            _screenMat.SetColor(Constants.Television.ScreenEmissiveColor, vanilla.GetColor(Constants.Television.ScreenEmissiveColor) * Constants.Television.ScreenGlow);
        }

        return _screenMat;
    }

    private static Light                      _tvLight;
    private static UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _tvLightHd;
    private static float                      _tvLightBaseIntensity;
    private static Color                      _tvLightBaseColor = Color.white;
    private static RenderTexture              _probeRt;
    private static Color                      _ambient = Color.black;
    private static Color                      _ambientTarget = Color.black;
    private static float                      _ambientLuma;
    private static float                      _ambientLumaTarget;
    private static bool                       _readbackPending;
    private static double                     _nextSampleTime;
    private static bool                       _missingFileLogged;
    private static float                      _noiseSeed = -1f;
    private static float                      _nextTakeoverAttempt;

    /// <summary>
    /// Base intensity comes from the HD light data when present, so RestoreLight writes it back to
    /// the same place. The noise seed is chosen once per session, and ambient values restart at the
    /// backlight colour with zero luma.
    /// </summary>
    private static void SetupLight(TVScript tv)
    {
        _tvLight = tv.tvLight;
        if (_tvLight == null)
        {
            return;
        }

        _tvLightHd            = _tvLight.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
        _tvLightBaseIntensity = _tvLightHd != null ? _tvLightHd.intensity : _tvLight.intensity;
        _tvLightBaseColor     = _tvLight.color;
        if (_noiseSeed < 0f)
        {
            _noiseSeed        = UnityEngine.Random.Range(0f, 1000f);
        }

        _ambient              = _ambientTarget = Constants.Television.BacklightColor;
        _ambientLuma          = _ambientLumaTarget = 0f;
        _tvLight.enabled   = true;
    }

    private static void RestoreLight()
    {
        if (_tvLight == null)
        {
            return;
        }

        _tvLight.color = _tvLightBaseColor;
        if (_tvLightHd != null)
        {
            _tvLightHd.color     = _tvLightBaseColor;
            _tvLightHd.intensity = _tvLightBaseIntensity;
        }
        else
        {
            _tvLight.intensity = _tvLightBaseIntensity;
        }
    }

    /// <summary>
    /// Skips all work outside a takeover. A configured intensity of 0 or less hands the light its
    /// base values instead.
    /// </summary>
    private static void UpdateLight()
    {
        if (!_takingOver || _tvLight == null || _screenRt == null)
        {
            return;
        }

        float baseIntensity = VideoCameraConfig.TelevisionScreenLightIntensity.Value;
        if (baseIntensity <= 0f)
        {
            RestoreLight();
            return;
        }

        SampleScreenAmbient();
        // Frame-rate independent smoothing: with speed 5 and a frame time of 0.02 s, smooth = 1 -
        // e^-0.1 ≈ 0.095.
        float smooth = 1f - Mathf.Exp(-Constants.Television.LightResponseSpeed * Mathf.Max(0f, Time.deltaTime));
        _ambient               = Color.Lerp(_ambient, _ambientTarget, smooth);
        _ambientLuma           = Mathf.Lerp(_ambientLuma, _ambientLumaTarget, smooth);
        Color target           = ToLightTint(_ambient);
        // A dark screen leans toward the backlight colour. At the luma threshold and above, the
        // sampled tint is used fully.
        float w                = Mathf.Clamp01(_ambientLuma / Constants.Television.LightDarkLumaThreshold);
        Color col              = Color.Lerp(Constants.Television.BacklightColor, target, w);
        float gain             = Mathf.Clamp(Mathf.Pow(_ambientLuma / Constants.Television.LightMidLuma, Constants.Television.LightContrast), Constants.Television.LightMin, Constants.Television.LightMax);
        // Perlin output is shifted and scaled to about -1..1, then scaled by the flicker amount
        // around 1.
        float n                = (Mathf.PerlinNoise(_noiseSeed, Time.time * Constants.Television.LightFlickerSpeed) - 0.5f) * 2f;
        float i                = _tvLightBaseIntensity * baseIntensity * gain * (1f + (n * Constants.Television.LightFlickerAmount));

        _tvLight.color = col;
        if (_tvLightHd != null)
        {
            _tvLightHd.color     = col;
            _tvLightHd.intensity = i;
        }
        else
        {
            _tvLight.intensity = i;
        }
    }

    /// <summary>
    /// Samples at most every 0.08 s of unscaled time. It shrinks the screen into a 16x16 texture
    /// and reads it back asynchronously, with only one request in flight at a time.
    /// </summary>
    private static void SampleScreenAmbient()
    {
        if (_screenRt == null || !SystemInfo.supportsAsyncGPUReadback)
        {
            return;
        }

        double now    = Time.unscaledTimeAsDouble;
        if (now < _nextSampleTime)
        {
            return;
        }
        const float SampleInterval = 0.08f;
        _nextSampleTime = now + SampleInterval;
        const int res   = 16;
        if (_probeRt == null || !_probeRt.IsCreated())
        {
            _probeRt      = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32) { name = "OperatorTvProbe" };
            _probeRt.Create();
        }

        if (_readbackPending)
        {
            return;
        }

        Graphics.Blit(_screenRt, _probeRt);
        _readbackPending = true;
        AsyncGPUReadback.Request(_probeRt, 0, TextureFormat.RGBA32, OnAmbientReadback);
    }

    /// <summary>
    /// Averages all pixels, 256 for the 16x16 probe. Luma uses Rec. 709 weights, so all-red pixels
    /// give colour (1, 0, 0) and luma 0.2126.
    /// </summary>
    private static void OnAmbientReadback(AsyncGPUReadbackRequest req)
    {
        _readbackPending   = false;
        if (req.hasError)
        {
            return;
        }

        Unity.Collections.NativeArray<Color32> pixels = req.GetData<Color32>();
        int     n  = pixels.Length;
        if (n == 0)
        {
            return;
        }
        long    r  = 0, g = 0, b = 0;
        for (int i = 0; i < n; i++)
        {
            r += pixels[i].r;
            g += pixels[i].g;
            b += pixels[i].b;
        }
        Color   c = new Color(r / (255f * n), g / (255f * n), b / (255f * n), 1f);
        _ambientTarget     = c;
        _ambientLumaTarget = (0.2126f * c.r) + (0.7152f * c.g) + (0.0722f * c.b);
    }

    /// <summary>
    /// Keeps the hue, caps the saturation and forces full value, so brightness comes only from the
    /// intensity.
    /// </summary>
    private static Color ToLightTint(Color c)
    {
        Color.RGBToHSV(c, out float h, out float s, out _);
        Color          t = Color.HSVToRGB(h, Mathf.Min(s, Constants.Television.LightMaxSaturation), 1f);
        t.a    = 1f;
        return t;
    }


    /// <summary>
    /// Restores the previously active render texture so other rendering is not redirected.
    /// </summary>
    internal static void ClearBlack(RenderTexture rt)
    {
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(true, true, Color.black);
        RenderTexture.active = prev;
    }

    /// <summary>
    /// One persistent host survives scene loads and is reused by later takeovers. On reuse, only a
    /// missing audio source is rebuilt and rewired to audio track 0.
    /// </summary>
    private static void SetupHost()
    {
        if (_host != null)
        {
            if (_audio == null && _player != null)
            {
                CreateAudio();
                _player.SetTargetAudioSource(0, _audio);
            }
            RepositionAudio();
            return;
        }

        _host     = new GameObject(HostName);
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _player             = _host.AddComponent<VideoPlayer>();
        _player.playOnAwake = false;
        _player.renderMode  = VideoRenderMode.RenderTexture;
        _player.aspectRatio = VideoAspectRatio.Stretch;

        CreateAudio();
        _player.audioOutputMode         = VideoAudioOutputMode.AudioSource;
        _player.controlledAudioTrackCount = 1;
        _player.EnableAudioTrack(0, true);
        _player.SetTargetAudioSource(0, _audio);

        _player.prepareCompleted += OnPrepared;
        _player.loopPointReached += OnLoopPoint;
        _player.errorReceived    += OnError;

        RepositionAudio();
    }

    /// <summary>
    /// The audio lives on its own object rather than under the host, which is why DestroyHost
    /// destroys it separately. It is fully 3D with linear rolloff and no doppler.
    /// </summary>
    private static void CreateAudio()
    {
        GameObject go = new GameObject(AudioName);
        _audio              = go.AddComponent<AudioSource>();
        _audio.playOnAwake  = false;
        _audio.loop         = false;
        _audio.spatialBlend = 1f;
        _audio.rolloffMode  = AudioRolloffMode.Linear;
        _audio.minDistance  = 1f;
        _audio.maxDistance  = Constants.Television.PlaybackAudioMaxDistance;
        _audio.dopplerLevel = 0f;
        _audio.spread       = 0f;
        _audio.volume       = _volume;
        go.AddComponent<PlaybackGain>();
    }

    private static void RepositionAudio()
    {
        if (_audio == null || _tv == null || _tv.tvMesh == null)
        {
            return;
        }

        // worldPositionStays is false and the local position is zero, so the sound plays from the
        // screen mesh through the TV's own mixer group.
        _audio.transform.SetParent(_tv.tvMesh.transform, false);
        _audio.transform.localPosition = Vector3.zero;
        if (_tv.tvSFX != null)
        {
            _audio.outputAudioMixerGroup = _tv.tvSFX.outputAudioMixerGroup;
        }
    }

    /// <summary>
    /// Handlers are removed before destruction. Exceptions are swallowed so the fields below are
    /// still reset.
    /// </summary>
    private static void DestroyHost()
    {
        try
        {
            if (_player != null)
            {
                _player.prepareCompleted -= OnPrepared;
                _player.loopPointReached -= OnLoopPoint;
                _player.errorReceived    -= OnError;
            }
            if (_audio != null)
            {
                UnityEngine.Object.Destroy(_audio.gameObject);
            }
            if (_host != null)
            {
                UnityEngine.Object.Destroy(_host);
            }
            if (_probeRt != null)
            {
                _probeRt.Release();
                UnityEngine.Object.Destroy(_probeRt);
            }
        }
        catch (Exception) { }

        _player  = null;
        _audio   = null;
        _host    = null;
        _probeRt = null;
        _readbackPending = false;
        _preparedFile    = string.Empty;
    }

    private static GameObject _host;
    private static VideoPlayer _player;
    private static AudioSource _audio;
    private static string      _preparedFile = string.Empty;
}

/// <summary>
/// Waits for a clip to show up, end to end: the capture, the encode, the upload, and the broadcast.
/// Each step moves a progress count, so while a file is moving the wait keeps extending, but once
/// the count stops for longer than the timeout, nothing downstream will ever finish, it's gone.
/// </summary>
internal sealed class ClipWait
{
    /// <summary>
    /// Starting at -1 means the first reading of 0 already counts as movement.
    /// </summary>
    private int    _chunks = -1;
    private bool   _active;
    private double _lastMoved;
    private double _lastBusy;   // last time data was real-time-in-flight (recording/encoding/uploading/fetching)

    /// <summary>
    /// Both timestamps start at now, so both timeouts count from Start.
    /// </summary>
    internal void Start()
    {
        this._active    = true;
        this._chunks    = -1;
        this._lastMoved = Time.realtimeSinceStartupAsDouble;
        this._lastBusy  = this._lastMoved;
    }
    internal void Clear()
    {
        this._active = false;
        this._chunks = -1;
        this._lastMoved = 0.0;
        this._lastBusy  = 0.0;
    }

    /// <summary>
    /// True once nothing real is using the data path for longer than the idle threshold -
    /// the signal to stop spinning on a confirmation that's never coming. This is the
    /// authoritative "it failed" gate.
    /// </summary>
    internal bool IsNothingComing()
    {
        if (!this._active) { return false; }
        double now = Time.realtimeSinceStartupAsDouble;
        ClipBroadcaster b = ClipBroadcaster.Instance;
        // && binds tighter than ||, so this reads (b != null && b.HasIncoming) || stitching ||
        // encoding.
        if (b != null && b.HasIncoming || VideoCameraItem.IsStitching || CassetteItem.AnyEncoding)
        {
            this._lastBusy = now;
        }
        // More than 10 seconds of realtime with no busy source reports failure.
        return (now - this._lastBusy) > 10.0;
    }

    /// <summary>Stopped-party fallback from count-flatlines alone.</summary>
    internal bool IsStalled()
    {
        if (!this._active)
        {
            return false;
        }

        // If a file is moving, this resets the wait. If chunk counts stop, we know the stream died or broadcast hung.
        ClipBroadcaster b = ClipBroadcaster.Instance;
        // With no broadcaster, progress reads 0 and never counts as movement after the first call.
        int            p  = b != null ? b.ProgressChunks() : 0;
        // Only a rise counts as movement, but a drop still lowers _chunks, so 5 then 3 then 4
        // counts movement at 4.
        if (p > this._chunks)
        {
            this._lastMoved = Time.realtimeSinceStartupAsDouble;
        }

        this._chunks = p;

        if (VideoCameraItem.IsMerging || CassetteItem.AnyEncoding) //a big file can take a few minutes to combine, so that time doesnt count as the count stopping
        {
            this._lastMoved = Time.realtimeSinceStartupAsDouble;
            return false;
        }

        // Two minutes with no rise in the count and no merge or encode marks the wait as stalled.
        return (Time.realtimeSinceStartupAsDouble - this._lastMoved) > 120.0;
    }
}
