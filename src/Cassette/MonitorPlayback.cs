/*
 * Plays a local recording file onto a ship monitor. Play finds the file, builds or reuses a hidden
 * VideoPlayer that draws into a RenderTexture, binds that texture to the monitor and starts
 * preparing; OnPrepared then starts playback. Update must run every frame. It drives the screen
 * light, and four times a second it re-pushes the texture, writes one state report and abandons
 * playback if preparing takes too long. All state is static, so one recording shows on one monitor
 * at a time. Stop hands the screen back and destroys the host, texture and audio object.
 */
using Operator.Compat;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Video;

namespace Operator.Cassette
{
    /// <summary>
    /// Puts local video onto a ship monitor through its own VideoPlayer.
    /// </summary>
    internal static class MonitorPlayback
    {
        /// <summary>
        /// Fixed texture size; the player stretches every recording to fill it.
        /// </summary>
        private const int RtWidth = 640;
        private const int RtHeight = 360;
        private const string HostName = "OperatorMonitorPlayback";
        private const string AudioName = "OperatorMonitorPlaybackAudio";

        /// <summary>
        /// _host carries the VideoPlayer, but the audio object is a separate GameObject that is
        /// later parented to the ship speaker or the monitor.
        /// </summary>
        private static GameObject? _host;
        private static VideoPlayer? _player;
        private static RenderTexture? _rt;
        private static AudioSource? _audio;

        /// <summary>
        /// _active means Play accepted a recording, and _monitorBound means the monitor shows _rt
        /// and must be restored; Stop clears both, but RestoreCurrentMonitor clears only the
        /// second.
        /// </summary>
        private static bool _active;
        private static bool _monitorBound;
        /// <summary>
        /// Stays -1 while nothing is playing.
        /// </summary>
        private static int _monitorIndex = -1;
        private static string _fileName = string.Empty;
        /// <summary>
        /// Next unscaled time at which Update does its throttled work.
        /// </summary>
        private static double _nextReapplyTime;
        private static int _reapplyCount;
        private static double _nextReapplyLog;
        private static bool _stateReported;
        /// <summary>
        /// Time of the last bind; both the one-off state report and the prepare timeout count from
        /// it.
        /// </summary>
        private static double _bindTime;

        internal static bool IsActive => _active;
        internal static int ActiveMonitorIndex => _monitorIndex;
        internal static string ActiveFileName => _fileName;

        /// <summary>The recording finished playing to the end.</summary>
        internal static event System.Action? LocalPlaybackFinished;

        /// <summary>The monitor could not show the recording and let go of it.</summary>
        internal static event System.Action? LocalPlaybackFailed;

        // Put the recording onto the monitor. Returns false when it was not set up.
        internal static bool Play(string fileName, int monitorIndex)
        {
            if (!ShipMonitors.Available)
            {
                Plugin.Log.LogWarning("There is no ship monitor to transfer onto.");
                return false;
            }

            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            string path = TerminalCassettePlayback.FindLocalPath(fileName);
            if (string.IsNullOrEmpty(path))
            {
                Plugin.Log.LogWarning($"'{fileName}' not on disk locally, cannot show on monitor {monitorIndex}.");
                return false;
            }

            // When switching monitors, the old one gets its own picture back before the shared
            // texture moves to the new one.
            if (_active && _monitorIndex != monitorIndex)
            {
                RestoreCurrentMonitor();
            }

            SetupHost(monitorIndex);
            if (_player == null || _rt == null)
            {
                Plugin.Log.LogWarning($"Could not build video host for monitor {monitorIndex}.");
                return false;
            }

            // Stored before binding so that the Stop on a failed bind clears them again.
            _monitorIndex = monitorIndex;
            _fileName = fileName;

            if (!ShipMonitors.TryBind(monitorIndex, _rt))
            {
                Plugin.Log.LogWarning($"Failed to bind RenderTexture to monitor {monitorIndex}.");
                // Stop also destroys the host that SetupHost just built.
                Stop();
                return false;
            }

            _monitorBound = true;
            MonitorScreenLight.Bind(_rt, monitorIndex);
            // Zeroing the throttles makes the first Update after binding reapply at once.
            _nextReapplyTime = 0d;
            _reapplyCount = 0;
            _nextReapplyLog = 0d;
            _stateReported = false;
            _bindTime = Time.unscaledTimeAsDouble;

            if (OpenBodyCamsCompat.Available && !OpenBodyCamsCompat.TookBodyCamScreen)
            {
                OpenBodyCamsCompat.TryBind(_rt);
            }

            // Set only after the bind succeeded, so Update and AbandonPlayback do nothing for a
            // Play that returned false.
            _active = true;

            // Stopping first makes a player reused from an earlier Play drop its previous clip
            // before the URL changes.
            _player!.Stop();
            _player.source = VideoSource.Url;
            _player.url = "file://" + path.Replace('\\', '/');
            _player.playOnAwake = false;
            _player.isLooping = false;
            _player.skipOnDrop = true;
            _player.playbackSpeed = 1f;

            // Each handler is removed before it is added, so a reused player never holds it twice
            // and never fires a callback twice.
            _player.prepareCompleted -= OnPrepared;
            _player.prepareCompleted += OnPrepared;
            _player.loopPointReached -= OnLoopPoint;
            _player.loopPointReached += OnLoopPoint;
            _player.errorReceived -= OnError;
            _player.errorReceived += OnError;
            // Prepare is asynchronous, so returning true only means preparing began; OnPrepared
            // starts the picture, and OnError or the timeout in Update can still abandon it.
            _player.Prepare();

            Plugin.Log.LogDebug($"Preparing '{fileName}' for monitor {monitorIndex}.");
            return true;
        }

        // Re-push the feed if the ship decides to redraw its own screen.
        internal static void Update()
        {
            if (!_active || !_monitorBound)
            {
                return;
            }

            // The screen light follows the picture every frame, not only on the throttled ticks.
            MonitorScreenLight.Update();

            double now = Time.unscaledTimeAsDouble;
            // The rest runs at most once per reapply period.
            if (now < _nextReapplyTime)
            {
                return;
            }

            const double reapplyPeriod = 0.25d; // four times a second.
            _nextReapplyTime = now + reapplyPeriod;

            ReportState(now);

            // The state sample above can stop us when the recording never
            // finishes loading; do not push onto a screen we just let go of.
            if (!_active || !_monitorBound)
            {
                return;
            }

            // After the one-off report, this check catches a prepare that is still unfinished on
            // any later tick.
            if (PrepareTimedOut(now))
            {
                Plugin.Log.LogError($"Monitor {_monitorIndex} never finished reading recording.");
                AbandonPlayback();
                return;
            }

            // Only calls where Reapply returns true are counted and logged.
            if (!ShipMonitors.Reapply(_monitorIndex))
            {
                return;
            }

            _reapplyCount++;
            // The count keeps growing, but it is logged at most once per ReapplyLogCooldown.
            if (now >= _nextReapplyLog)
            {
                _nextReapplyLog = now + Constants.Monitor.ReapplyLogCooldown;
                Plugin.Log.LogDebug($"Reapplied the cassette feed to monitor {_monitorIndex} {_reapplyCount} times.");
            }
        }

        // Why a stuck screen shows nothing. Printed once, a couple of seconds in.
        private static void ReportState(double now)
        {
            if (_stateReported || _player == null)
            {
                return;
            }

            // Waits StateReportDelay seconds after the bind so the player has had time to prepare
            // and start.
            if (now < _bindTime + Constants.Monitor.StateReportDelay)
            {
                return;
            }

            // Set before logging so the report appears once per bind; Play clears the flag again.
            _stateReported = true;

            bool timedOut = PrepareTimedOut(now);
            Plugin.Log.LogDebug($"Monitor {_monitorIndex} state, prepared {_player.isPrepared}, playing {_player.isPlaying}, " +
                $"frame {_player.frame} of {_player.frameCount}, target {(_player.targetTexture == null ? "none" : _player.targetTexture.name)}, " +
                $"screen still ours {ShipMonitors.IsBound(_monitorIndex)}.");

            // A timeout found here stops playback at once instead of waiting for the next Update
            // tick.
            if (timedOut)
            {
                Plugin.Log.LogError($"Monitor {_monitorIndex} never finished reading recording.");
                AbandonPlayback();
            }
        }

        /// <summary>
        /// Counts from _bindTime, so each Play gets a fresh PrepareTimeout window.
        /// </summary>
        private static bool PrepareTimedOut(double now)
        {
            return _player != null && !_player.isPrepared && now >= _bindTime + Constants.Monitor.PrepareTimeout;
        }

        private static void OnPrepared(VideoPlayer vp)
        {
            try
            {
                // Rewinds to the start before playing, so the position set before preparing is not
                // used.
                vp.time = 0d;
                vp.Play();
            }
            catch (System.Exception ex)
            {
                // A failure to start is only logged; it does not count as abandoning playback.
                Plugin.Log.LogError("Failed to start recording on the monitor: " + ex.Message);
            }
        }

        private static void OnLoopPoint(VideoPlayer vp)
        {
            // isLooping is false, so this marks the end of the recording; the screen stays bound
            // until something calls Stop.
            LocalPlaybackFinished?.Invoke();
        }

        private static void OnError(VideoPlayer vp, string message)
        {
            Plugin.Log.LogError("Monitor playback failed: " + message);
            AbandonPlayback();
        }

        /// <summary>Stops the monitor cleanly and gives the screen back to the ship.</summary>
        private static void AbandonPlayback()
        {
            // The guard keeps LocalPlaybackFailed from being raised twice, for example when an
            // error arrives after the timeout has already stopped playback.
            if (!_active)
            {
                return;
            }

            Stop();
            LocalPlaybackFailed?.Invoke();
        }

        // 1.0 normal, 0.5 half, 2.0 double.
        internal static void SetSpeed(float speed)
        {
            if (_player == null) return;
            // Clamped to 0.1 through 10, so 20 becomes 10; any exception from the player is
            // swallowed.
            try { _player.playbackSpeed = Mathf.Clamp(speed, 0.1f, 10f); } catch { }
        }

        internal static void Pause()
        {
            if (_player == null) return;
            // The player and the audio source have separate guards, so a failure in one does not
            // skip the other.
            try { if (_player.isPlaying) _player.Pause(); } catch { }
            if (_audio != null)
            {
                try { _audio.Pause(); } catch { }
            }
        }

        internal static void Resume()
        {
            if (_player == null) return;
            try { if (!_player.isPlaying) _player.Play(); } catch { }
            if (_audio != null)
            {
                try { _audio.UnPause(); } catch { }
            }
        }

        internal static void SetVolume(float volume)
        {
            if (_audio == null) return;
            try { _audio.volume = Mathf.Clamp01(volume); } catch { }
        }

        // Current position in seconds, -1 when unknown.
        internal static float CurrentSeconds()
        {
            // Reports -1 until preparing finishes, because the player's time is not meaningful
            // before then.
            if (_player == null || !_player.isPrepared) return -1f;
            try { return (float)_player.time; } catch { return -1f; }
        }

        internal static void SeekTo(float seconds)
        {
            if (_player == null || seconds < 0f) return;
            // Ignored for negative times and before preparing finishes.
            try { if (_player.isPrepared) _player.time = seconds; } catch { }
        }

        internal static void Stop()
        {
            // Media halts first, then the screen goes back and state clears, and objects are
            // destroyed last; when idle there is nothing to restore or destroy.
            if (_player != null) { try { _player.Stop(); } catch { } }
            if (_audio != null) { try { _audio.Stop(); } catch { } }

            RestoreCurrentMonitor();
            _active = false;
            _monitorBound = false;
            _reapplyCount = 0;
            _nextReapplyLog = 0d;
            _monitorIndex = -1;
            _fileName = string.Empty;

            DestroyHost();
        }

        private static void RestoreCurrentMonitor()
        {
            // Clears _monitorBound first, so a second call does nothing.
            if (!_monitorBound)
            {
                return;
            }

            _monitorBound = false;
            MonitorScreenLight.Release();
            ShipMonitors.Restore(_monitorIndex);

            // Body cam compat is restored even when Play did not bind to it.
            OpenBodyCamsCompat.Restore();
            OpenBodyCamsCompat.ReleaseScreen();
        }

        private static void SetupHost(int monitorIndex)
        {
            // The texture is rebuilt when missing or no longer created, then cleared to black so
            // the monitor shows black until the first video frame.
            if (_rt == null || !_rt.IsCreated())
            {
                _rt = new RenderTexture(RtWidth, RtHeight, 0, RenderTextureFormat.ARGB32)
                {
                    name = "OperatorMonitorRT",
                };
                _rt.Create();
                ClearBlack(_rt);
            }

            Transform? monitorTransform = ShipMonitors.GetMonitorTransform(monitorIndex);

            // The player and audio source are built once and reused across Play calls until
            // DestroyHost.
            if (_host == null)
            {
                _host = new GameObject(HostName);

                _player = _host.AddComponent<VideoPlayer>();
                _player.playOnAwake = false;
                _player.renderMode = VideoRenderMode.RenderTexture;
                _player.targetTexture = _rt;
                _player.aspectRatio = VideoAspectRatio.Stretch;

                GameObject audioGo = new GameObject(AudioName);
                _audio = audioGo.AddComponent<AudioSource>();
                _audio.playOnAwake = false;
                _audio.loop = false;

                // Route the sound through an AudioSource so volume can be set from code.
                _player.audioOutputMode = VideoAudioOutputMode.AudioSource;
                // A single audio track is routed to the AudioSource at index 0.
                _player.controlledAudioTrackCount = 1;
                _player.SetTargetAudioSource(0, _audio);
            }

            // Assigned again because _rt may have been recreated above while the player was kept.
            _player!.targetTexture = _rt;
            // PlaceAudio handles a null monitor transform itself.
            PlaceAudio(monitorTransform!);
        }

        private static void PlaceAudio(Transform monitorTransform)
        {
            if (_audio == null)
            {
                return;
            }

            // The ship speaker wins when the config enables it: the audio moves onto it and copies
            // its settings. Otherwise fixed panel settings and the monitor position are used.
            AudioSource? shipSpeaker = GetShipSpeaker();
            if (shipSpeaker != null)
            {
                _audio.transform.SetParent(shipSpeaker.transform, worldPositionStays: false);
                _audio.transform.localPosition = Vector3.zero;
                MatchSpeaker(shipSpeaker, _audio);
                return;
            }

            // The panel settings apply even without a monitor transform; the audio then stays
            // wherever it already was.
            ApplyAudioSettings(_audio);

            if (monitorTransform == null)
            {
                return;
            }

            _audio.transform.SetParent(monitorTransform, worldPositionStays: false);
            _audio.transform.localPosition = Vector3.zero;
        }

        private static AudioSource? GetShipSpeaker()
        {
            // A config entry that is not yet bound counts as switched off.
            if (VideoCameraConfig.TransferAudioFromSpeaker == null || !VideoCameraConfig.TransferAudioFromSpeaker.Value)
            {
                return null;
            }

            return StartOfRound.Instance.speakerAudioSource;
        }

        private static void MatchSpeaker(AudioSource speaker, AudioSource target)
        {
            target.outputAudioMixerGroup = speaker.outputAudioMixerGroup;
            // Always fully 3D, whatever blend the speaker uses.
            target.spatialBlend = 1f;
            target.rolloffMode = speaker.rolloffMode;
            target.minDistance = speaker.minDistance;
            target.maxDistance = speaker.maxDistance;
            target.spread = speaker.spread;
            target.dopplerLevel = speaker.dopplerLevel;
            target.spatialize = speaker.spatialize;

            // The custom curve is copied only when the speaker uses one; the other modes need only
            // the distances above.
            if (speaker.rolloffMode == AudioRolloffMode.Custom)
            {
                target.SetCustomCurve(AudioSourceCurveType.CustomRolloff, speaker.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            MirrorOcclusion(speaker, target);
        }

        // Mirror how the ship itself muffles the speaker.
        private static void MirrorOcclusion(AudioSource speaker, AudioSource target)
        {
            OccludeAudio? occlude = speaker.GetComponent<OccludeAudio>();

            // When the speaker has no OccludeAudio, leftovers from an earlier match are stripped,
            // and only a static low-pass copied from the speaker is kept.
            if (occlude == null)
            {
                StripOcclusion(target);

                AudioLowPassFilter? filter = speaker.GetComponent<AudioLowPassFilter>();
                if (filter == null)
                {
                    return;
                }

                AudioLowPassFilter own = target.GetComponent<AudioLowPassFilter>();
                if (own == null) own = target.gameObject.AddComponent<AudioLowPassFilter>();
                own.cutoffFrequency = filter.cutoffFrequency;
                own.lowpassResonanceQ = filter.lowpassResonanceQ;
                return;
            }

            // Otherwise the target gets its own OccludeAudio with the speaker's three settings.
            OccludeAudio own2 = target.GetComponent<OccludeAudio>();
            if (own2 == null) own2 = target.gameObject.AddComponent<OccludeAudio>();
            own2.useReverb = occlude.useReverb;
            own2.overridingLowPass = occlude.overridingLowPass;
            own2.lowPassOverride = occlude.lowPassOverride;
        }

        private static void StripOcclusion(AudioSource target)
        {
            OccludeAudio? occlude = target.GetComponent<OccludeAudio>();
            if (occlude != null) Object.Destroy(occlude);

            AudioReverbFilter? reverb = target.GetComponent<AudioReverbFilter>();
            if (reverb != null) Object.Destroy(reverb);

            AudioLowPassFilter? lowPass = target.GetComponent<AudioLowPassFilter>();
            if (lowPass != null) Object.Destroy(lowPass);
        }

        // The video has no 3D model, so sound comes from the panel.
        private static void ApplyAudioSettings(AudioSource target)
        {
            StripOcclusion(target);

            // With no mixer group the sound bypasses the game's mixers, and linear rolloff from 1
            // to 18 units makes it silent beyond 18.
            target.outputAudioMixerGroup = null;
            target.spatialBlend = 1f;
            target.rolloffMode = AudioRolloffMode.Linear;
            target.minDistance = 1f;
            target.maxDistance = 18f;
            target.dopplerLevel = 0f;
            target.spread = 0f;
        }

        private static void ClearBlack(RenderTexture rt)
        {
            // RenderTexture.active is saved and put back, so whatever was rendering before is not
            // redirected into this texture.
            RenderTexture? previous = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(clearDepth: true, clearColor: true, backgroundColor: Color.black);
            RenderTexture.active = previous;
        }

        private static void DestroyHost()
        {
            try
            {
                if (_player != null)
                {
                    // Handlers are detached first, so a callback from a player still alive until
                    // the end of the frame cannot raise events after Stop.
                    _player.prepareCompleted -= OnPrepared;
                    _player.loopPointReached -= OnLoopPoint;
                    _player.errorReceived -= OnError;
                }

                // The audio object is not a child of _host, so it has to be destroyed on its own.
                if (_audio != null) Object.Destroy(_audio.gameObject);
                if (_host != null) Object.Destroy(_host);

                if (_rt != null)
                {
                    _rt.Release();
                    Object.Destroy(_rt);
                }
            }
            catch (System.Exception)
            {
                // Object already gone during teardown. Nothing to free.
            }

            // Cleared even when a destroy threw, so the next SetupHost builds everything fresh.
            _player = null;
            _audio = null;
            _host = null;
            _rt = null;
        }
    }
}
