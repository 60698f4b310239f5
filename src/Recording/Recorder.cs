using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Operator.Recording.Voice;
using Unity.Netcode;
using UnityEngine;

namespace Operator.Recording
{
    /// <summary>
    /// Coordinates one take. Owns the video and audio pipes, the frame capture and audio
    /// mix components, and the FFmpeg process, and drives them through the finale:
    /// a short static phase, then a dark phase, after which the take is finalized.
    /// </summary>
    internal sealed class Recorder
    {
        // Seconds of static at the start of the finale, before it goes dark.
        private const double FinaleStaticTime = 1.5;
        private const double FinaleDeadTime = 1d;

        private const string MicLimiter = "alimiter=limit=0.98:level=disabled";

        private VideoPipe _videoPipe;
        private AudioPipe _audioPipe;
        private AudioPipe _micPipe;
        private FrameCapture _frameCapture;
        private AudioCapture _audioCapture;
        private DissonanceMicSubscriber _micSubscriber;
        private VoiceChain _voiceChain;
        private Task _ffmpegTask;
        private string _outputPath;
        // The process return code, -1 until ffmpeg has exited.
        private volatile int _ffmpegExitCode = -1;
        private Stopwatch _wallClock;
        private bool _audioEnabled;
        private bool _micEnabled;
        private bool _started;
        private bool _stopped;
        private volatile bool _markedHandoff;
        private int _faultRaised;  // Interlocked: 0 until the encoder has faulted once, then 1
        private int _stopRequested; // Interlocked: 0 until a stop path takes the right to stop, so only one stop runs
        private ClipBroadcaster _broadcaster;
        private CancellationTokenSource _watchdogCts;
        private CancellationTokenSource _ffmpegCts;
        private string _videoCodec = "libx264";
        // Captured at construction so Unity work can be posted back to the main thread.
        private readonly SynchronizationContext _mainThread = SynchronizationContext.Current;
        // The encoder's complaints as they arrive, so a failure at finalize can name the real cause.
        private readonly List<string> _encoderErrors = new List<string>();
        // Read back dimensions, fixed at Start.
        private int _readbackWidth;
        private int _readbackHeight;
        // Only counts while capture is enabled, so a pause does not count toward the take.
        private Stopwatch _activeClock;
        private volatile bool _captureEnabled;
        // Set from the host before recording starts, so the first audio does not jump.
        internal float InitialDuckGain { get; set; } = 1f;
        // Runs from the start of the finale; null until then.
        private Stopwatch _finaleClock;
        // Holds the static phase for a dead-man take.
        private volatile bool _deadManStaticHeld;
        // Keeps the noise playing for a dead-man take.
        private volatile bool _forceHiss;

        private static AudioListener _cachedAudioListener;
        // Set from the ffmpeg runner once both pipes are connected.
        private int _pipesOpen;
        // Stopwatch timestamp of the moment the pipes were closed, 0 until then.
        private long _pipesClosedAt;

        // File names of takes still being written, so they are not touched meanwhile.
        private static readonly HashSet<string> _writing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _writingLock = new object();

        /// <summary>Which dead-man ending a take uses; None for an ordinary take.</summary>
        public enum DeadManMode
        {
            None,
            Static,
            Live,
        }

        /// <summary>Where the recording's finale currently is.</summary>
        public enum FinalePhase
        {
            None,
            Static,
            Dead,
            DeadManStatic,
        }

        public FinalePhase CurrentFinalePhase =>
            _deadManStaticHeld ? FinalePhase.DeadManStatic
            : _finaleClock == null ? FinalePhase.None
            : _finaleClock.Elapsed.TotalSeconds < FinaleStaticTime ? FinalePhase.Static
            : FinalePhase.Dead;

        public event Action<Recorder> OnStoppedByWatchdog;
        public event Action<Recorder> OnEncoderFaulted;
        internal ShadowVoicePool ShadowPool { get; set; }

        public bool IsActive => _started && !_stopped;
        public bool IsCaptureEnabled => _captureEnabled;
        internal FrameCapture Capture => _frameCapture;
        /// <summary>File name of the take being recorded, empty until Start has run.</summary>
        public string OutputFileName => _outputPath == null ? string.Empty : Path.GetFileName(_outputPath);
        /// <summary>Seconds of the current take on record. Paused during a capture pause, zero while idle.</summary>
        public double ActiveTime => _activeClock == null ? 0.0 : _activeClock.Elapsed.TotalSeconds;

        /// <summary>Whether the named file is a take that is still being written.</summary>
        internal static bool IsWriting(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            lock (_writingLock) return _writing.Contains(fileName);
        }

        void MarkWriting(bool writing)
        {
            string name = OutputFileName;
            if (name.Length == 0) return;
            lock (_writingLock)
            {
                if (writing) _writing.Add(name);
                else _writing.Remove(name);
            }
        }

        internal float SegmentStartRealtime { get; set; }
        // Seeded from the host before Start so the first audio already matches the listener's state.
        internal float InitialShadowWeight { get; set; }
        internal bool InitialRoom { get; set; }
        internal bool InitialSubmerged { get; set; }

        /// <summary>
        /// Outcome of a take, handed back to the camera. EndedByHandoff means the take was marked as handed off.
        /// </summary>
        public readonly struct RecordingResult
        {
            public readonly string OutputPath;
            public readonly bool FileOk;
            public readonly double Duration;
            public readonly bool EndedByHandoff;
            public readonly float SegmentStartRealtime;
            public RecordingResult(string outputPath, bool fileOk, double duration, bool endedByHandoff, float segmentStartRealtime)
            { OutputPath = outputPath; FileOk = fileOk; Duration = duration; EndedByHandoff = endedByHandoff; SegmentStartRealtime = segmentStartRealtime; }
        }

        public event Action<RecordingResult> OnRecordingFinalized;

        /// <summary>Records that the take ended by a handoff, reported in the result.</summary>
        public void MarkHandoff() => _markedHandoff = true;

        /// <summary>
        /// Wakes both audio pipes so each writes without waiting out its poll interval.
        /// </summary>
        void NudgeAudio()
        {
            _audioPipe?.Nudge();
            _micPipe?.Nudge();
        }

        public void SetAudioShadowWeight(float weight) => _audioCapture?.SetShadowWeight(weight);
        public void SetAudioDuckGain(float gain) => _audioCapture?.SetDuckGain(gain);
        public void SetAudioRoom(bool inside) { _audioCapture?.SetRoom(inside); _voiceChain?.SetRoom(inside); }
        public void SetAudioSubmerged(bool submerged) { _audioCapture?.SetSubmerged(submerged); _voiceChain?.SetSubmerged(submerged); }
        public void SetAudioHeld(bool held) => _voiceChain?.SetHeld(held);

        /// <summary>
        /// Called once per mod update so the Dissonance microphone stream stays drained.
        /// </summary>
        public void UpdateMic()
        {
            _micSubscriber?.Update();
        }

        static AudioListener GetAudioListener()
        {
            if (_cachedAudioListener != null) return _cachedAudioListener;
            _cachedAudioListener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            return _cachedAudioListener;
        }

        /// <summary>
        /// Starts capturing. <paramref name="handheldCamera"/> must have a RenderTexture already assigned as targetTexture.
        /// </summary>
        public bool Start(Camera handheldCamera, ClipBroadcaster broadcaster, DeadManMode deadMan = DeadManMode.None)
        {
            if (_started)
            {
                return false;
            }

            _started = true;
            _captureEnabled = true;
            _broadcaster = broadcaster;
            var sw = Stopwatch.StartNew();
            long micStartMs = 0;

            try
            {
                if (handheldCamera == null || handheldCamera.targetTexture == null)
                {
                    Plugin.Log.LogError("Cannot start recording, handheld camera or its targetTexture is null.");
                    return false;
                }

                if (!SystemInfo.supportsAsyncGPUReadback)
                {
                    Plugin.Log.LogError("Cannot start recording, this GPU does not support async GPU readback.");
                    return false;
                }

                int sourceWidth = handheldCamera.targetTexture.width;
                int sourceHeight = handheldCamera.targetTexture.height;
                int fps = VideoCameraConfig.GetRecordingFps();
                int crf = Mathf.Clamp(VideoCameraConfig.RecordingCrf.Value, 0, 51);
                int audioBitrateKbps = VideoCameraConfig.GetAudioBitrate();
                int queueCap = Mathf.Max(2, VideoCameraConfig.MaxQueuedVideoFrames.Value);

                _audioEnabled = VideoCameraConfig.RecordAudio.Value;
                _micEnabled = true; // always capture the local Dissonance microphone

                if (deadMan != DeadManMode.None) {
                    _audioEnabled = true;
                    _micEnabled = false;
                    _forceHiss = true;
                    _deadManStaticHeld = deadMan == DeadManMode.Static;
                }

                _outputPath = BuildOutputPath();
                MarkWriting(true);
                Directory.CreateDirectory(Path.GetDirectoryName(_outputPath)!);

                (_readbackWidth, _readbackHeight) = VideoCameraConfig.GetReadbackSize(sourceWidth, sourceHeight);
                _videoPipe = new VideoPipe(_readbackWidth, _readbackHeight, fps);
                VideoPipe.KeepPoolFor(queueCap);

                AudioListener listener = _audioEnabled ? GetAudioListener() : null;

                if (_audioEnabled && listener == null)
                {
                    Plugin.Log.LogWarning("RecordAudio is enabled but no AudioListener was found, recording without game audio.");
                    _audioEnabled = false;
                }

                // Channel count and rate of the game's audio output, which both audio pipes use.
                int speakerChannels = AudioSettings.speakerMode switch {
                    AudioSpeakerMode.Mono => 1, AudioSpeakerMode.Stereo => 2,
                    AudioSpeakerMode.Quad => 4, AudioSpeakerMode.Surround => 5,
                    AudioSpeakerMode.Mode5point1 => 6, AudioSpeakerMode.Mode7point1 => 8, _ => 2 };
                int gameChannels = speakerChannels;
                int gameSampleRate = AudioSettings.outputSampleRate;
                if (_audioEnabled)
                    _audioPipe = new AudioPipe(gameSampleRate, gameChannels, () => _activeClock?.Elapsed.TotalSeconds ?? 0.0);

                _frameCapture = handheldCamera.gameObject.AddComponent<FrameCapture>();
                _frameCapture.Initialize(handheldCamera, fps, queueCap, _readbackWidth, _readbackHeight, _videoPipe,
                    () => _captureEnabled,
                    () => CurrentFinalePhase,
                    () => _activeClock?.Elapsed.TotalSeconds ?? 0.0,
                    NudgeAudio);

                if (_audioEnabled && listener != null && _audioPipe != null)
                {
                    _audioCapture = listener.gameObject.AddComponent<AudioCapture>();
                    _audioCapture.Initialize(_audioPipe, ShadowPool, () => _captureEnabled, () => CurrentFinalePhase, () => _forceHiss,
                        InitialDuckGain, InitialShadowWeight, InitialRoom, InitialSubmerged);
                }
                long micCaptureSetupMs = sw.ElapsedMilliseconds;

                // Dissonance's local microphone.
                if (_micEnabled)
                {
                    _micSubscriber = new DissonanceMicSubscriber();
                    bool envEffects = VideoCameraConfig.MicEnvironmentEffects.Value;
                    // Without environment effects, the mic pipe drops its backlog once capture has started.
                    Action onCaptureStarted = envEffects ? null : () => _micPipe?.ClearDebt();
                    var mic = _micSubscriber;
                    var micResampler = new MicResampler();
                    float[] micBuf = new float[4096];
                    _micEnabled = _micSubscriber.TryStart(
                        samples =>
                        {
                            if (samples.Array == null) return;
                            int micRate = mic.SampleRate;
                            // With environment effects the voice chain takes the mic and feeds the mic pipe itself.
                            if (_voiceChain != null) { _voiceChain.EnqueueMic(samples, micRate); return; }
                            if (_micPipe != null)
                            {
                                // Resample before it reaches the mix, so ffmpeg gets the mic at the game's rate.
                                int needed = (int)((long)samples.Count * gameSampleRate / Math.Max(1, micRate)) + 8;
                                if (micBuf.Length < needed) micBuf = new float[needed];
                                int produced = micResampler.Process(samples.Array, samples.Offset, samples.Count, micRate, gameSampleRate, micBuf);
                                _micPipe.EnqueueCopy(micBuf, 0, produced);
                            }
                        },
                        () => _captureEnabled,
                        onCaptureStarted);

                    // Drop the mic subscription only. The game audio recording is independent of the microphone
                    // and must survive an unavailable microphone.
                    if (!_micEnabled)
                    {
                        _micSubscriber = null;
                    }
                    else if (envEffects)
                    {
                        _micPipe = new AudioPipe(gameSampleRate, gameChannels, () => _activeClock?.Elapsed.TotalSeconds ?? 0.0);
                        _voiceChain = new VoiceChain(gameSampleRate, gameChannels, handheldCamera.transform,
                            (buf, n) => { if (_captureEnabled) _micPipe?.EnqueueCopy(buf, 0, buf.Length); });
                    }
                    else
                        _micPipe = new AudioPipe(gameSampleRate, _micSubscriber.Channels, () => _activeClock?.Elapsed.TotalSeconds ?? 0.0);
                }
                micStartMs = sw.ElapsedMilliseconds - micCaptureSetupMs;
                _videoCodec = VideoEncoder.PreferredVideoCodec;
                var (outW, outH) = VideoCameraConfig.GetRecordingSize();

                string videoArgs = VideoEncoder.ExtraArgs(_videoCodec, crf, outW, outH, fps);
                int audioBitrate = audioBitrateKbps;
                string ffmpegExe = FfmpegLocator.ExePath;
                var (inputs, outputArgs) = BuildFfmpegArgs(videoArgs, audioBitrate, outW, outH);
                string outputPath = _outputPath;
                _ffmpegCts = new CancellationTokenSource();
                var ffmpegToken = _ffmpegCts.Token;
                _ffmpegTask = Task.Run(async () =>
                {
                    try
                    {
                        if (string.IsNullOrEmpty(ffmpegExe) || !File.Exists(ffmpegExe))
                        {
                            Plugin.Log.LogError("Cannot record, ffmpeg is not ready.");
                            RaiseEncoderFault();
                            return;
                        }

                        int exit = await FfmpegProcess.RunWithPipesAsync(ffmpegExe, inputs, outputArgs, outputPath,
                            OnEncoderLine, OnPipesConnected, ffmpegToken,
                            () => Volatile.Read(ref _pipesClosedAt)).ConfigureAwait(false);
                        _ffmpegExitCode = exit;
                        if (exit != 0)
                        {
                            Plugin.Log.LogWarning($"FFmpeg exited with code {exit}.");
                            RaiseEncoderFault();
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"FFmpeg pipeline failed: {ex}");
                        RaiseEncoderFault();
                    }
                });
                // Raises an encoder fault if ffmpeg never opens its pipes.
                WatchPipesAsync(ffmpegToken);

                _wallClock = Stopwatch.StartNew();
                _activeClock = Stopwatch.StartNew();
                int limitMinutes = Mathf.Max(1, VideoCameraConfig.MaxMinutes.Value);
                _watchdogCts = new CancellationTokenSource();
                WatchdogAsync(TimeSpan.FromMinutes(limitMinutes), _watchdogCts.Token);

                Plugin.Log.LogInfo($"Recording started, '{_outputPath}' at {outW}x{outH} and {fps} fps.");
                Plugin.Log.LogDebug($"Recording start took {sw.ElapsedMilliseconds} ms on main thread, {micStartMs} ms of it subscribing mic, " +
                          $"capture {sourceWidth}x{sourceHeight}, readback {_readbackWidth}x{_readbackHeight}, queue cap {queueCap} frames.");

                var vp = _videoPipe; var gap = _audioPipe; var map = _micPipe;
                RecordingStats.SetProbes(() => _activeClock?.Elapsed.TotalSeconds ?? 0.0,
                    vp != null ? () => vp.TimeWritten : (System.Func<double>)null,
                    gap != null ? () => gap.TimeWritten : (System.Func<double>)null,
                    map != null ? () => map.TimeWritten : (System.Func<double>)null);
                RecordingStats.Begin();
                DiskSpace.ClearReport();
                _stderrEchoed = 0;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to start recording: {ex}");
                CleanupOnFailure();
                return false;
            }
        }

        async Task WatchPipesAsync(CancellationToken token)
        {
            // Process start is much slower under Wine, so the deadline is longer there.
            int limitMs = Wine.IsRunning ? Constants.Recording.PipeConnectTimeoutWine : Constants.Recording.PipeConnectTimeout;
            try { await Task.Delay(limitMs, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            if (Volatile.Read(ref _pipesOpen) != 0 || _stopped) return;
            Plugin.Log.LogError($"FFmpeg did not open its pipes in {limitMs / 1000} s, this take cannot be recorded.");
            RaiseEncoderFault();
        }

        // Called from the ffmpeg runner once its pipes are connected.
        void OnPipesConnected()
        {
            Volatile.Write(ref _pipesOpen, 1);
            Plugin.Log.LogDebug($"FFmpeg opened its video pipe {_wallClock?.ElapsedMilliseconds ?? 0} ms after recording started.");
        }

        /// <summary>
        /// Pauses or resumes active capture without ending the recording. The active clock is paused along with it.
        /// </summary>
        public void SetCaptureEnabled(bool enabled)
        {
            if (!_started || _stopped)
            {
                return;
            }

            bool wasEnabled = _captureEnabled;
            if (wasEnabled != enabled) _micSubscriber?.Flush();
            _captureEnabled = enabled;
            if (wasEnabled != enabled && _activeClock != null)
            {
                if (enabled)
                    _activeClock.Start();
                else
                    _activeClock.Stop();
            }
        }

        /// <summary>
        /// Starts the finale, static then dark, and stops the take 2.5 s later. Only the first call has any effect.
        /// </summary>
        public void BeginEndCap()
        {
            if (!_started || _stopped || _finaleClock != null) return;

            _deadManStaticHeld = false;
            _captureEnabled = true;
            _activeClock?.Start();
            _finaleClock = Stopwatch.StartNew();
            Plugin.Log.LogDebug("Recording finale started.");
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2.5)).ConfigureAwait(false);
                    await StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Failed to stop recording after finale: " + ex.Message);
                }
            });
        }

        (List<FfmpegPipeInput> inputs, string outputArgs) BuildFfmpegArgs(
            string videoArgs, int audioBitrateKbps, int width, int height)
        {
            string videoFilter = (_readbackWidth == width && _readbackHeight == height)
                ? "-vf vflip"
                : $"-vf scale={width}:{height}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2,setsar=1,vflip";
            string fpsArg = Constants.Recording.OutputSyncArg;
            string videoCodecArgs = $"-c:v {_videoCodec} -movflags +faststart {videoFilter} {videoArgs} {fpsArg}";
            string shortestArg = VideoEncoder.HasShortestBuffer ? Constants.Recording.ShortestArg : Constants.Recording.ShortestPlainArg;

            var inputs = new List<FfmpegPipeInput>
            {
                 new FfmpegPipeInput(
                   _videoPipe.GetStreamArguments(),
                   _videoPipe.WriteAsync)
            };

            // Microphone environment filter, applied to the mic input only.
            float mReverb = VideoCameraConfig.MicReverbAmount.Value;
            if (_audioEnabled && _micEnabled && _audioPipe != null && _micPipe != null)
            {
                inputs.Add(
                    new FfmpegPipeInput(
                        _audioPipe.GetStreamArguments(),
                        _audioPipe.WriteAsync));

                inputs.Add(
                    new FfmpegPipeInput(
                        _micPipe.GetStreamArguments(),
                        _micPipe.WriteAsync));

                // Game audio and mic are mixed without normalisation, then limited.
                string mixChain = mReverb > 0.001f ? BuildMicReverbFilter(mReverb) : null;
                string micLeg = mixChain != null ? "[2:a]" + mixChain + "[mic];" : "";
                string micInput = mixChain != null ? "[mic]" : "[2:a]";
                string mixFilter = micLeg + $"[1:a]{micInput}amix=inputs=2:normalize=0:duration=longest:dropout_transition=2,{MicLimiter}[aout]";

                string fullArgs =
                    $"{videoCodecArgs} " +
                    $"-filter_complex \"{mixFilter}\" " +
                    $"-map 0:v -map [aout] " +
                    $"-c:a aac -b:a {audioBitrateKbps}k " +
                    $"{shortestArg}";

                return (inputs, fullArgs);
            }
            else if (_audioEnabled && _audioPipe != null)
            {
                inputs.Add(
                    new FfmpegPipeInput(
                        _audioPipe.GetStreamArguments(),
                        _audioPipe.WriteAsync));

                string fullArgs = $"{videoCodecArgs} -c:a aac -b:a {audioBitrateKbps}k {shortestArg}";
                return (inputs, fullArgs);
            }
            else if (_micEnabled && _micPipe != null)
            {
                inputs.Add(
                    new FfmpegPipeInput(
                        _micPipe.GetStreamArguments(),
                        _micPipe.WriteAsync));

                string chain = mReverb > 0.001f ? BuildMicReverbFilter(mReverb) + "," + MicLimiter : MicLimiter;
                string audioFilter = "-af \"" + chain + "\" ";
                string fullArgs =
                    $"{videoCodecArgs} -c:a aac -b:a {audioBitrateKbps}k {audioFilter}{shortestArg}";

                return (inputs, fullArgs);
            }
            else
            {
                return (inputs, videoCodecArgs);
            }
        }

        // The last encoder progress line, reported if the pipeline fails without explaining itself.
        private volatile string _lastProgress;

        /// <summary>Where new takes are written: the Unsaved folder when unsaved takes are kept per lobby, the master folder otherwise.</summary>
        public static string GetActiveRecordingDirectory() => VideoCameraConfig.KeepUnsavedPerLobby.Value ? GetUnsavedOutputDirectory() : GetOutputDirectory();

        /// <summary>Takes not yet kept for a lobby.</summary>
        public static string GetUnsavedOutputDirectory() =>
            Path.Combine(GetOutputDirectory(), Constants.Recording.UnsavedFolderName);

        /// <summary>Where files kept for the current lobby go.</summary>
        public static string GetLobbyOutputDirectory()
        {
            string key = Operator.Cassette.LobbySaveKey.Current;
            return string.IsNullOrWhiteSpace(key) ? GetOutputDirectory() : Path.Combine(GetOutputDirectory(), "Lobbies", key);
        }

        /// <summary>
        /// Moves a clip from Unsaved into the lobby folder. Returns where it ended up, or null.
        /// </summary>
        public static string RetainForLobby(string fileName, string lobbyDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return null;
            string directory = string.IsNullOrWhiteSpace(lobbyDirectory) ? GetLobbyOutputDirectory() : lobbyDirectory;
            string destination = Path.Combine(directory, fileName);
            if (File.Exists(destination)) return destination;
            string inUnsaved = Path.Combine(GetUnsavedOutputDirectory(), fileName);
            string inMaster = Path.Combine(GetOutputDirectory(), fileName);
            try
            {
                if (File.Exists(inUnsaved))
                {
                    Directory.CreateDirectory(directory);
                    File.Move(inUnsaved, destination);
                    return destination;
                }
                // Already in the master folder.
                if (File.Exists(inMaster)) return inMaster;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not keep '{fileName}' for this lobby: {ex.Message}"); }
            return null;
        }

        static string BuildOutputPath()
        {
            string fileName = string.Format("VideoCamera_{0:yyyy-MM-dd_HH-mm-ss}_c{1}.mp4", DateTime.Now, GetLocalClientId());
            return Path.Combine(GetActiveRecordingDirectory(), fileName);
        }

        static ulong GetLocalClientId()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager.IsListening ? manager.LocalClientId : 0UL;
        }

        /// <summary>
        /// The configured override if set, otherwise the Recordings folder next to the game's LocalLow data.
        /// Under Wine a POSIX override is mapped onto the Z: drive.
        /// </summary>
        public static string GetOutputDirectory()
        {
            string overridePath = VideoCameraConfig.OutputDirectoryOverride.Value;
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                if (Wine.IsRunning && overridePath.StartsWith('/'))
                    return "Z:" + overridePath.Replace('/', '\\');
                return overridePath;
            }

            string profile = Environment.GetEnvironmentVariable("USERPROFILE")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(profile, "AppData", "LocalLow", "ZeekerssRBLX", "Lethal Company", "Recordings");
        }

        // Every line ffmpeg writes to stderr.
        void OnEncoderLine(string line)
        {
            if (line.IndexOf("frame=", StringComparison.Ordinal) >= 0 && line.IndexOf("bitrate=", StringComparison.Ordinal) >= 0)
                _lastProgress = line;
            KeepEncoderError(line);
            OnFfmpegStderr(line);
        }

        // Keep the encoder's own complaints, so a failed take can name its cause.
        void KeepEncoderError(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            if (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("failed", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("nvenc", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("amf", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("qsv", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("encoder", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            lock (_encoderErrors)
                if (_encoderErrors.Count < Constants.Recording.EncoderErrorLines) _encoderErrors.Add(line);
        }

        static void OnFfmpegStderr(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            // Expected when the input pipes close at the end of a take.
            if (line.IndexOf("Error during demuxing: Invalid argument", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Error retrieving a packet from demuxer: Invalid argument", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            if (line.IndexOf("No space left on device", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                DiskSpace.ReportEncoderOutOfSpace();
                return;
            }

            // Track encoder throughput for the stats overlay.
            if (TryReadEncoderProgress(line))
                return;

            // Echo a few of ffmpeg's complaints to the log.
            if (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("could not", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("cannot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("no such file", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (_stderrEchoed >= Constants.Recording.StderrEchoLimit) return;
                _stderrEchoed++;
                Plugin.Log.LogWarning("ffmpeg: " + line);
            }
        }

        List<string> GetEncoderErrors() { lock (_encoderErrors) return new List<string>(_encoderErrors); }

        static int _stderrEchoed;

        /// <summary>
        /// Pulls the current throughput out of an ffmpeg progress line, one that carries both frame and bitrate.
        /// </summary>
        static bool TryReadEncoderProgress(string line)
        {
            if (line.IndexOf("bitrate=", StringComparison.Ordinal) < 0) return false;
            int frameAt = line.IndexOf("frame=", StringComparison.Ordinal);
            if (frameAt < 0) return false;

            long frames = ReadLongAfter(line, "frame=");
            double timeSeconds = ReadTimeAfter(line, "time=");
            RecordingStats.OnEncoderProgress(frames, timeSeconds);
            return true;
        }

        static long ReadLongAfter(string line, string key)
        {
            int at = line.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return 0;
            int i = at + key.Length;
            while (i < line.Length && line[i] == ' ') i++;
            long value = 0;
            while (i < line.Length && line[i] >= '0' && line[i] <= '9') value = value * 10 + (line[i++] - '0');
            return value;
        }

        /// <summary>ffmpeg writes time as hh:mm:ss.cs; returns it in seconds.</summary>
        static double ReadTimeAfter(string line, string key)
        {
            int at = line.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return 0;
            int i = at + key.Length;
            while (i < line.Length && line[i] == ' ') i++;
            int start = i;
            while (i < line.Length && line[i] != ' ') i++;
            string[] parts = line.Substring(start, i - start).Split(':');
            if (parts.Length != 3) return 0;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out double h)) return 0;
            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out double m)) return 0;
            if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out double s)) return 0;
            return h * 3600 + m * 60 + s;
        }

        /// <summary>
        /// A near echo at 60 ms and a quieter one at 100 ms, with the input turned down before the echoes
        /// and the same factor given back afterwards.
        /// </summary>
        static string BuildMicReverbFilter(float amount)
        {
            amount = Mathf.Clamp01(amount);
            const float ToSeconds = 1f / 8f, Makeup = 8f;
            float early = (0.25f + 0.35f * amount) / 0.8f / Makeup;
            float tail = (0.15f + 0.30f * amount) / 0.8f / Makeup;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "aecho={0:0.0000}:1:60|100:{1:0.0000}|{2:0.0000},volume={3:0.##}",
                ToSeconds * 1f, early, tail, Makeup);
        }

        async Task WatchdogAsync(TimeSpan limit, CancellationToken token)
        {
            // Counts down only while capture is enabled, so a paused take does not use up its time.
            double remaining = Math.Max(1.0, limit.TotalSeconds);
            while (!_stopped && remaining > 0)
            {
                try { await Task.Delay(250, token).ConfigureAwait(false); }
                catch (TaskCanceledException) { return; }

                if (_captureEnabled)
                    remaining -= 0.25;
            }

            if (_stopped) return;

            Plugin.Log.LogInfo($"Recording hit the MaxMinutes limit of {limit.TotalMinutes:F0} min, stopping.");
            await RunOnMainThread(() =>
            {
                try { OnStoppedByWatchdog?.Invoke(this); }
                catch (Exception ex) { Plugin.Log.LogWarning("Recording watchdog stop handler failed, " + ex.Message); }
            }).ConfigureAwait(false);
            await StopAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Fires OnEncoderFaulted on the main thread, only once, and not after a stop has been requested.
        /// </summary>
        void RaiseEncoderFault()
        {
            if (_stopped || Volatile.Read(ref _stopRequested) != 0) return;
            if (Interlocked.Exchange(ref _faultRaised, 1) == 1) return;
            RunOnMainThread(() =>
            {
                try { OnEncoderFaulted?.Invoke(this); }
                catch (Exception ex) { Plugin.Log.LogWarning("Recording encoder fault handler failed, " + ex.Message); }
            });
        }

        Task RunOnMainThread(Action work)
        {
            var ctx = _mainThread;
            if (ctx == null || SynchronizationContext.Current == ctx)
            {
                work();
                return Task.CompletedTask;
            }

            // Post, and hand back a task that completes once the work has run.
            var posted = new TaskCompletionSource<bool>();
            ctx.Post(_ =>
            {
                try { work(); posted.TrySetResult(true); }
                catch (Exception ex) { posted.TrySetException(ex); }
            }, null);
            return posted.Task;
        }

        async Task<bool> WaitForEncoder(Task encoder)
        {
            // Waits up to 120 s in total, but gives up early once the output file has stopped growing for 15 s.
            const double hardDeadline = 120.0;
            const double stallLimit = 15.0;

            var clock = Stopwatch.StartNew();
            long lastSize = CurrentOutputBytes();
            double lastGrowth = 0;

            while (clock.Elapsed.TotalSeconds < hardDeadline)
            {
                var tick = Task.Delay(500);
                var done = await Task.WhenAny(encoder, tick).ConfigureAwait(false);
                if (done == encoder) return true;

                long size = CurrentOutputBytes();
                if (size != lastSize)
                {
                    lastSize = size;
                    lastGrowth = clock.Elapsed.TotalSeconds;
                }
                else if (clock.Elapsed.TotalSeconds - lastGrowth >= stallLimit)
                {
                    Plugin.Log.LogWarning($"FFmpeg stopped writing {stallLimit:0}s ago, giving up on file.");
                    return false;
                }
            }

            Plugin.Log.LogWarning($"FFmpeg was still finalizing after {hardDeadline:0}s, file may be incomplete.");
            return false;
        }

        long CurrentOutputBytes()
        {
            try { return _outputPath != null && File.Exists(_outputPath) ? new FileInfo(_outputPath).Length : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// Stops capturing, tears down the capture components and finalizes the FFmpeg output, then raises
        /// <see cref="OnRecordingFinalized"/> on the main thread. Ok to call more than once.
        /// </summary>
        public async Task StopAsync()
        {
            // Exactly one caller wins.
            if (!_started || Interlocked.Exchange(ref _stopRequested, 1) == 1)
            {
                return;
            }

            // A take stopped right after it began still gets half a second of capture, bounded by the wall clock.
            const double minActiveSeconds = 0.5;
            double wallLimit = minActiveSeconds + Constants.Recording.MinDurationGrace;
            while (_captureEnabled
                && (_activeClock?.Elapsed.TotalSeconds ?? minActiveSeconds) < minActiveSeconds
                && (_wallClock?.Elapsed.TotalSeconds ?? wallLimit) < wallLimit)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }

            _stopped = true;
            _captureEnabled = false;
            _watchdogCts?.Cancel();
            _activeClock?.Stop();
            try
            {
                // Teardown touches UnityEngine objects, which is main thread only.
                await RunOnMainThread(() =>
                {
                    RecordingStats.End();
                    _frameCapture?.Stop();
                    _audioCapture?.Stop();
                    _micSubscriber?.Stop();
                    _micSubscriber = null;
                    _voiceChain?.Stop();
                    if (_frameCapture != null)
                    {
                        UnityEngine.Object.Destroy(_frameCapture);
                        _frameCapture = null;
                    }
                    if (_audioCapture != null)
                    {
                        UnityEngine.Object.Destroy(_audioCapture);
                        _audioCapture = null;
                    }
                }).ConfigureAwait(false);

                // The pipes are closed at the end of the active clock.
                double end = _activeClock?.Elapsed.TotalSeconds ?? 0.0;
                _videoPipe?.Complete(end);
                _audioPipe?.Complete(end);
                _micPipe?.Complete(end);
                Volatile.Write(ref _pipesClosedAt, Stopwatch.GetTimestamp());
                var exitWait = Stopwatch.StartNew();

                bool exited = false;
                if (_ffmpegTask != null)
                {
                    exited = await WaitForEncoder(_ffmpegTask).ConfigureAwait(false);
                }

                Plugin.Log.LogDebug($"FFmpeg finished {exitWait.ElapsedMilliseconds} ms after pipes closed, exit code {_ffmpegExitCode}.");

                // What the encoder was still saying in its last progress line.
                string lastProgress = _lastProgress;
                if (!string.IsNullOrEmpty(lastProgress))
                    Plugin.Log.LogDebug($"Last encoder progress: {lastProgress}");
                _ffmpegCts?.Cancel();

                long outputBytes = _outputPath != null && File.Exists(_outputPath)
                    ? new FileInfo(_outputPath).Length : 0L;
                bool fileOk = outputBytes >= Constants.Recording.MinOutputSize;
                bool exitOk = _ffmpegExitCode == 0;
                bool recordingOk = fileOk && exitOk;

                double finalSeconds = _activeClock?.Elapsed.TotalSeconds ?? _wallClock?.Elapsed.TotalSeconds ?? 0.0;
                bool endedByHandoff = _markedHandoff;

                if (recordingOk)
                {
                    long fileSize = new FileInfo(_outputPath).Length;
                    Plugin.Log.LogInfo($"Recording finalized, '{Path.GetFileName(_outputPath)}' " +
                              $"({fileSize / 1_048_576.0:F1} MB, {finalSeconds:F1} s active).");
                }
                else if (!fileOk)
                {
                    Plugin.Log.LogError($"Recording stopped but expected file '{_outputPath}' is missing or too small at {outputBytes} bytes.");
                    VideoEncoder.Strike(_videoCodec, GetEncoderErrors());
                }
                else
                {
                    Plugin.Log.LogError($"Recording discarded, ffmpeg exited with code {_ffmpegExitCode} so '{Path.GetFileName(_outputPath)}' is likely unplayable.");
                    VideoEncoder.Strike(_videoCodec, GetEncoderErrors());
                }

                // Share it only when it verifiably exists and FFmpeg exited cleanly, not just because StopAsync finished.
                bool doBroadcast = exited && recordingOk && VideoCameraConfig.BroadcastRecordingsToClients.Value && _broadcaster != null && _outputPath != null;
                string outputPath = _outputPath;
                var broadcaster = _broadcaster;

                if (_mainThread != null)
                {
                    _mainThread.Post(_ => FinalizeOnMainThread(), null);
                    void FinalizeOnMainThread()
                    {
                        MarkWriting(false);
                        if (doBroadcast && broadcaster != null && outputPath != null)
                        {
                            try { broadcaster.BeginBroadcast(outputPath!); }
                            catch (Exception ex) { Plugin.Log.LogWarning($"Failed to send recording to other players: {ex}"); }
                        }
                        try { OnRecordingFinalized?.Invoke(new RecordingResult(outputPath, recordingOk, finalSeconds, endedByHandoff, SegmentStartRealtime)); }
                        catch (Exception ex) { Plugin.Log.LogError($"Failed to hand finished recording to camera: {ex}"); }
                        _voiceChain?.Dispose();
                        _voiceChain = null;
                    }
                }
                else
                {
                    // No synchronization context, so finish the handoff on this thread.
                    MarkWriting(false);
                    if (doBroadcast && broadcaster != null && outputPath != null)
                    {
                        try { broadcaster.BeginBroadcast(outputPath); }
                        catch (Exception ex) { Plugin.Log.LogWarning($"Failed to send recording to other players: {ex}"); }
                    }
                    try { OnRecordingFinalized?.Invoke(new RecordingResult(outputPath, recordingOk, finalSeconds, endedByHandoff, SegmentStartRealtime)); }
                    catch (Exception ex) { Plugin.Log.LogError($"Failed to hand finished recording to camera: {ex}"); }
                    _voiceChain?.Dispose();
                    _voiceChain = null;
                }
            }
            catch (Exception ex)
            {
                // Close the pipes and give a still running encoder up to 120 s before it is cancelled.
                _videoPipe?.Complete(0.0);
                _audioPipe?.Complete(0.0);
                _micPipe?.Complete(0.0);
                _ffmpegCts?.CancelAfter(TimeSpan.FromSeconds(120));
                MarkWriting(false);
                Plugin.Log.LogError($"Error while stopping recording: {ex}");
            }
        }

        void CleanupOnFailure()
        {
            MarkWriting(false);
            if (_frameCapture != null) UnityEngine.Object.Destroy(_frameCapture);
            if (_audioCapture != null) UnityEngine.Object.Destroy(_audioCapture);
            _micSubscriber?.Stop();
            _voiceChain?.Stop();
            _voiceChain?.Dispose();
            _voiceChain = null;
            _frameCapture = null;
            _audioCapture = null;
            _micSubscriber = null;
            _videoPipe?.Complete(0.0);
            _audioPipe?.Complete(0.0);
            _micPipe?.Complete(0.0);
            _videoPipe = null;
            _audioPipe = null;
            _micPipe = null;
            _watchdogCts?.Cancel();
            _ffmpegCts?.Cancel();
        }
    }
}
