/*
 * Counters reach this class through static handlers on several threads and come out as two kinds
 * of log line. One is a window summary, built inside OnFrame once DiagnosticsWindow seconds have
 * passed since the window began. The other is an end-of-take line built by End from the running
 * totals. Begin has to run first, because OnFrame stops before any reporting while no take is
 * running. SetProbes supplies callbacks that both lines read for each pipe's position, and End
 * clears them. The lines are built under the lock but written to the log only after it is
 * released.
 */
using System;
using System.Diagnostics;

namespace Operator.Recording
{
    /// <summary>
    /// Recording diagnostics. The frame capture, the video pipe and the encoder count what they do
    /// here; while a take runs, one log line sums up every DiagnosticsWindow seconds, and GPU
    /// readbacks slower than DiagnosticsStallThreshold milliseconds are warned about. Readbacks
    /// report from their callback's thread and the encoder from ffmpeg's stderr reader, so every
    /// count is taken under one lock.
    /// </summary>
    internal static class RecordingStats
    {
        /// <summary>
        /// Guards every field below, the probe callbacks included.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Called while the lock is held, each time a line is built; set by SetProbes and set back
        /// to null by End.
        /// </summary>
        private static Func<double>? _active;
        private static Func<double>? _video;
        private static Func<double>? _gameAudio;
        private static Func<double>? _mic;
        /// <summary>
        /// While false, OnFrame stops before reporting and End returns at once, so a second End
        /// writes nothing.
        /// </summary>
        private static bool _running;
        private static long _windowStart;

        // The current window.
        private static int _ticks;
        private static int _maxQueued;
        private static int _emitted;
        private static int _queueFull;
        /// <summary>
        /// Stopwatch timestamp at which the current full spell began; 0 means the queue is not full
        /// right now.
        /// </summary>
        private static long _queueFullSince;
        /// <summary>
        /// Time of the full spells already closed in this window; an open spell is added only when
        /// the line is built.
        /// </summary>
        private static double _queueFullSeconds;
        private static int _readbacks;
        private static float _readbackSum;
        private static float _readbackMax;
        private static int _readbackFailed;
        private static int _stalls;
        private static int _rented;
        private static int _grew;

        // The whole take.
        private static long _totalEmitted;
        private static int _totalStalls;
        private static int _totalFailed;
        private static long _encodedFrames;
        private static double _encodedSeconds;

        /// <summary>How far the take and each of its pipes have got, in seconds; null for a pipe the take lacks.</summary>
        internal static void SetProbes(Func<double> active, Func<double>? video, Func<double>? gameAudio, Func<double>? mic)
        {
            lock (Gate)
            {
                _active = active;
                _video = video;
                _gameAudio = gameAudio;
                _mic = mic;
            }
        }

        internal static void Begin()
        {
            lock (Gate)
            {
                // Cleared first so that ResetWindow, which keeps an open spell open, starts the
                // take with none.
                _queueFullSince = 0;
                ResetWindow(Stopwatch.GetTimestamp());
                _totalEmitted = 0;
                _totalStalls = 0;
                _totalFailed = 0;
                _encodedFrames = 0;
                _encodedSeconds = 0;
                _running = true;
            }
        }

        internal static void End()
        {
            string line;
            lock (Gate)
            {
                if (!_running) return;
                _running = false;
                line = $"Recording diagnostics at the end: {_totalEmitted} frames captured, {_totalStalls} slow and " +
                       $"{_totalFailed} failed readbacks, encoder at frame {_encodedFrames} ({_encodedSeconds:F1}s); {Probes()}.";
                // The pipes may be gone after the take, so End drops the callbacks that read them.
                _active = _video = _gameAudio = _mic = null;
            }
            Plugin.Log.LogDebug(line);
        }

        internal static void OnEncoderProgress(long frames, double seconds)
        {
            lock (Gate)
            {
                _encodedFrames = frames;
                _encodedSeconds = seconds;
            }
        }

        internal static void OnBufferRented(bool grew)
        {
            lock (Gate)
            {
                _rented++;
                if (grew) _grew++;
            }
        }

        /// <summary>One capture tick, with the frames the pipe still holds.</summary>
        internal static void OnFrame(int queued)
        {
            string? line = null;
            string? stall = null;
            lock (Gate)
            {
                _ticks++;
                if (queued > _maxQueued) _maxQueued = queued;
                // Ticks and queue peaks still count between takes, but the next Begin resets them.
                if (!_running) return;

                long now = Stopwatch.GetTimestamp();
                double elapsed = Seconds(_windowStart, now);
                if (elapsed < Constants.Recording.DiagnosticsWindow) return;

                // A spell still open is counted up to now: 1.2 s closed plus a spell open for 0.5
                // s gives 1.7 s.
                double full = _queueFullSeconds + (_queueFullSince != 0 ? Seconds(_queueFullSince, now) : 0.0);
                // An empty window averages to 0 rather than dividing by zero.
                float average = _readbacks > 0 ? _readbackSum / _readbacks : 0f;
                line = $"Recording: {_ticks} ticks, {_emitted} frames, queue max {_maxQueued}, full {_queueFull}x " +
                       $"for {full:F1}s, readback avg {average:F1} ms max {_readbackMax:F1} ms, {_readbackFailed} failed, " +
                       $"{_rented} buffers rented ({_grew} new), encoder at frame {_encodedFrames} ({_encodedSeconds:F1}s); {Probes()}.";
                if (_stalls > 0)
                    stall = $"Recording: {_stalls} of {_readbacks} GPU readbacks took over " +
                            $"{Constants.Recording.DiagnosticsStallThreshold:0} ms in the last {elapsed:0} s, worst {_readbackMax:0} ms.";
                // Passing the same now means the open full spell carries on from the window
                // boundary, so it is not counted twice.
                ResetWindow(now);
            }
            Plugin.Log.LogDebug(line);
            if (stall != null) Plugin.Log.LogWarning(stall);
        }

        internal static void OnQueueFull()
        {
            lock (Gate)
            {
                _queueFull++;
                _queueFullSince = Stopwatch.GetTimestamp();
            }
        }

        internal static void OnQueueDrained()
        {
            lock (Gate)
            {
                // A drain with no open spell is ignored.
                if (_queueFullSince == 0) return;
                _queueFullSeconds += Seconds(_queueFullSince, Stopwatch.GetTimestamp());
                _queueFullSince = 0;
            }
        }

        internal static void OnFramesEmitted(int count)
        {
            lock (Gate)
            {
                _emitted += count;
                _totalEmitted += count;
            }
        }

        /// <summary>A GPU readback came back, this many milliseconds after it was asked for.</summary>
        internal static void OnReadback(float ms)
        {
            lock (Gate)
            {
                _readbacks++;
                _readbackSum += ms;
                if (ms > _readbackMax) _readbackMax = ms;
                // Only readbacks strictly over the threshold count as stalls, in this window and
                // for the whole take.
                if (ms > Constants.Recording.DiagnosticsStallThreshold)
                {
                    _stalls++;
                    _totalStalls++;
                }
            }
        }

        internal static void OnReadbackFailed()
        {
            lock (Gate)
            {
                _readbackFailed++;
                _totalFailed++;
            }
        }

        // Called under the lock.
        private static void ResetWindow(long now)
        {
            _windowStart = now;
            _ticks = 0;
            _maxQueued = 0;
            _emitted = 0;
            _queueFull = 0;
            // An open spell stays open but restarts at the new window's start.
            _queueFullSince = _queueFullSince != 0 ? now : 0;
            _queueFullSeconds = 0;
            _readbacks = 0;
            _readbackSum = 0f;
            _readbackMax = 0f;
            _readbackFailed = 0;
            _stalls = 0;
            _rented = 0;
            _grew = 0;
        }

        // Called under the lock.
        private static string Probes()
        {
            return $"active {Probe(_active)}, video {Probe(_video)}, game audio {Probe(_gameAudio)}, mic {Probe(_mic)}";
        }

        private static string Probe(Func<double>? probe)
        {
            // A missing probe prints "off"; 12.34 prints as "12.3s".
            return probe == null ? "off" : probe().ToString("F1") + "s";
        }

        private static double Seconds(long from, long to)
        {
            // Timestamp ticks over ticks per second: with a frequency of 10,000,000, a difference
            // of 25,000,000 gives 2.5 s.
            return (to - from) / (double)Stopwatch.Frequency;
        }
    }
}
