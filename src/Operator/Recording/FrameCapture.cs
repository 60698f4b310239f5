/*
 * Paces camera frames into a VideoPipe at a fixed rate, counting frames against an external
 * active-time clock rather than render ticks. TryDrive and OnRendered stamp the Unity frame
 * number, so CaptureFrame can tell whether this tick was driven and drawn. CaptureFrame compares
 * _emittedFrames with the frames owed, then emits up to an allowance as repeats of one image.
 * Scene images arrive through an asynchronous GPU readback that OnReadback enqueues, while finale
 * phases enqueue synthesized black or noise frames instead. When a readback fails or returns no
 * data, the promised count is rolled back.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Operator.Recording
{
    internal sealed class FrameCapture : MonoBehaviour
    {
        /// <summary>
        /// A driven tick whose frame was not drawn emits nothing until at least this many frames
        /// are owed.
        /// </summary>
        private static readonly int FallbackDeficit = 2;
        // At most MaxDupBurst frames leave a single tick, but the cap stretches with the tick's own delta.
        private static readonly int MaxDupBurst = 3;

        private Camera _target = null!;
        private RenderTexture? _readbackTexture;
        private VideoPipe _pipe = null!;
        private Func<bool>? _shouldCapture;
        private Func<Recorder.FinalePhase>? _finalePhase;
        private Func<double>? _activeTime;
        private Action? _onTick;
        private int _maxQueued;
        private int _readbackWidth;
        private int _readbackHeight;
        private double _interval;
        private long _emittedFrames;
        /// <summary>
        /// Checked by IsDue, CaptureFrame and OnReadback; Initialize does not clear it.
        /// </summary>
        private volatile bool _stopped;
        private bool _queueWasFull;
        /// <summary>
        /// Active time plus the lookahead passed to TryDrive; used when a drawn tick has no
        /// deficit.
        /// </summary>
        private double _horizon;
        /// <summary>
        /// The Unity frame counts at which TryDrive and OnRendered last ran; -1 means never.
        /// </summary>
        private int _drivenFrame = -1;
        private int _renderedFrame = -1;
        /// <summary>
        /// Zero means no earlier tick, so the first delta is 0.
        /// </summary>
        private double _lastTick;
        /// <summary>
        /// Noise generator state, kept between finale frames so each one differs.
        /// </summary>
        private uint _staticRng = 0x9E3779B9u;

        /// <summary>
        /// The fps and queue limit are raised to at least 1; 30 fps gives an interval of about
        /// 0.0333 s.
        /// </summary>
        public void Initialize(Camera target, int fps, int maxQueued, int readbackWidth, int readbackHeight, VideoPipe pipe, Func<bool>? shouldCapture, Func<Recorder.FinalePhase>? finalePhase, Func<double>? activeTime, Action? onTick)
        {
            _target = target;
            _readbackWidth = readbackWidth;
            _readbackHeight = readbackHeight;
            _interval = 1.0 / Mathf.Max(1, fps);
            _maxQueued = Mathf.Max(1, maxQueued);
            _pipe = pipe;
            _shouldCapture = shouldCapture;
            _finalePhase = finalePhase;
            _activeTime = activeTime;
            _onTick = onTick;
            _emittedFrames = 0;
        }

        public void Stop()
        {
            _stopped = true;
        }

        // The capture period.
        internal double Interval => _interval;

        // True once the pipe holds every frame it can carry.
        internal bool Stalled => _pipe != null && _pipe.Count >= _maxQueued;

        // Marks the current frame as driven, sets the capture horizon ahead of the active time, and
        // reports whether a frame is due.
        internal bool TryDrive(double ahead)
        {
            _drivenFrame = Time.frameCount;
            // With no active-time source the horizon is just the lookahead.
            _horizon = (_activeTime?.Invoke() ?? 0) + ahead;
            return IsDue(_horizon);
        }

        internal void OnRendered()
        {
            _renderedFrame = Time.frameCount;
        }

        private bool IsDue(double horizon)
        {
            if (_stopped || _target == null || _pipe == null)
            {
                return false;
            }
            if (_target.targetTexture == null)
            {
                return false;
            }

            var phase = _finalePhase?.Invoke() ?? Recorder.FinalePhase.None;
            if (phase != Recorder.FinalePhase.None)
            {
                return false;
            }
            if (_shouldCapture != null && !_shouldCapture())
            {
                return false;
            }

            // A horizon of 1.0 s at 30 fps is 30 due frames; with 30 already emitted, nothing is
            // due.
            long dueFrames = (long)(horizon / _interval);
            if (dueFrames - _emittedFrames <= 0)
            {
                return false;
            }

            // Even when frames are due, a full pipe reports not due.
            return _pipe.Count < _maxQueued;
        }

        private void OnEnable()
        {
            FeedRenderer.AddCapture(this);
        }

        private void OnDisable()
        {
            FeedRenderer.RemoveCapture(this);
        }

        internal void CaptureFrame()
        {
            if (_stopped || _target == null || _pipe == null)
            {
                return;
            }

            double tickTime = Time.realtimeSinceStartupAsDouble;
            // A wall-clock delta since the previous tick, which later widens the emit allowance.
            double delta = _lastTick > 0 ? tickTime - _lastTick : 0;
            _lastTick = tickTime;

            // Runs once per render tick, before any capture check.
            _onTick?.Invoke();
            RecordingStats.OnFrame(_pipe.Count);

            var target = _target.targetTexture;

            if (target == null)
            {
                return;
            }

            var finale = _finalePhase?.Invoke() ?? Recorder.FinalePhase.None;
            if (finale == Recorder.FinalePhase.None && _shouldCapture != null && !_shouldCapture())
            {
                return;
            }

            // Driven only outside a finale and when TryDrive ran in this same Unity frame;
            // rendered also needs OnRendered in this frame.
            bool driven = finale == Recorder.FinalePhase.None && _drivenFrame == Time.frameCount;
            bool rendered = driven && _renderedFrame == Time.frameCount;

            double activeTime = _activeTime?.Invoke() ?? 0;
            // At 30 fps an active time of 2.05 s owes 61 frames; with 59 emitted, the deficit is
            // 2.
            long emitTarget = (long)(activeTime / _interval);
            long deficit = emitTarget - _emittedFrames;

            // A rendered, driven tick with no deficit against the active time is owed its whole horizon.
            if (rendered && deficit <= 0)
            {
                // A drawn frame for a lookahead horizon is emitted even before the active time
                // reaches it.
                deficit = (long)(_horizon / _interval) - _emittedFrames;
            }

            if (deficit <= 0)
            {
                return;
            }

            if (_pipe.Count >= _maxQueued)
            {
                // Logged and counted once per full stretch; the flag clears on the first later
                // tick that finds room.
                if (!_queueWasFull)
                {
                    _queueWasFull = true;
                    RecordingStats.OnQueueFull();
                    Plugin.Log.LogDebug($"Video frame queue full at {_pipe.Count} frames, deferring capture.");
                }
                // The deficit is kept and caught up on later ticks, within each tick's allowance.
                return;
            }
            if (_queueWasFull)
            {
                _queueWasFull = false;
                RecordingStats.OnQueueDrained();
            }

            // A driven tick whose frame was not drawn is held back until the deficit reaches the
            // fallback threshold.
            if (driven && !rendered && deficit < FallbackDeficit)
            {
                return;
            }

            // At most MaxDupBurst frames leave one tick under normal clocks, but the cap stretches with
            // the tick's own delta.
            int allowance = Math.Max(MaxDupBurst, (int)Math.Ceiling(delta / _interval) + MaxDupBurst - 1);
            int repeats = (int)Math.Min(deficit, allowance);
            if (repeats < 1)
            {
                return;
            }

            // Counted before the readback finishes so the next tick does not ask for the same
            // frames again; OnReadback subtracts them on failure.
            _emittedFrames += repeats;
            RecordingStats.OnFramesEmitted(repeats);

            if (finale != Recorder.FinalePhase.None)
            {
                EnqueueFinaleFrame(_readbackWidth, _readbackHeight, finale, repeats);
                return;
            }

            float capturedAt = Time.realtimeSinceStartup;
            var readbackSource = GetReadbackTexture(target);
            // An RGBA32 request from mip 0; the callback carries the repeat count and request
            // time.
            AsyncGPUReadback.Request(readbackSource, 0, TextureFormat.RGBA32, request =>
                OnReadback(request, repeats, capturedAt));
        }

        private RenderTexture GetReadbackTexture(RenderTexture source)
        {
            // A matching size is read directly, and any other size is scaled through a texture
            // created on first need and reused afterwards.
            if (source.width == _readbackWidth && source.height == _readbackHeight)
            {
                return source;
            }

            if (_readbackTexture == null)
            {
                var descriptor = source.descriptor;
                descriptor.width = _readbackWidth;
                descriptor.height = _readbackHeight;
                // Only colour is read back, so no depth buffer is allocated.
                descriptor.depthBufferBits = 0;
                _readbackTexture = new RenderTexture(descriptor)
                {
                    name = "OPERATOR_Readback"
                };
                _readbackTexture.Create();
            }

            Graphics.Blit(source, _readbackTexture);
            return _readbackTexture;
        }

        private void EnqueueFinaleFrame(int width, int height, Recorder.FinalePhase phase, int repeats)
        {
            var pipe = _pipe;
            if (pipe == null)
            {
                return;
            }
            // Four bytes per RGBA pixel: 1920 by 1080 needs 8,294,400 bytes.
            int byteCount = width * height * 4;
            if (byteCount <= 0)
            {
                return;
            }

            // Finale frames are synthesized (black or noise) rather than read back from the scene,
            // into a rented buffer the same as a GPU readback would be.
            var buffer = pipe.RentFrameBuffer(byteCount);
            // Dead is opaque black: every byte is zeroed, then each alpha byte from index 3 onward
            // is set to 255.
            if (phase == Recorder.FinalePhase.Dead)
            {
                Array.Clear(buffer, 0, byteCount);
                for (int i = 3; i < byteCount; i += 4)
                {
                    buffer[i] = 255;
                }
            }
            else
            {
                // Xorshift with shifts 13, 17 and 5 gives one grey value per pixel, written to all
                // three colour channels, and the state is saved for the next frame.
                uint rng = _staticRng;
                for (int i = 0; i < byteCount; i += 4)
                {
                    rng ^= rng << 13;
                    rng ^= rng >> 17;
                    rng ^= rng << 5;
                    byte v = (byte)(rng & 0xFF);
                    buffer[i] = v;
                    buffer[i + 1] = v;
                    buffer[i + 2] = v;
                    buffer[i + 3] = 255;
                }
                _staticRng = rng;
            }
            pipe.Enqueue(buffer, repeats);
        }

        internal void OnReadback(AsyncGPUReadbackRequest request, int repeats, float capturedAt)
        {
            // Request-to-callback latency in milliseconds.
            RecordingStats.OnReadback((Time.realtimeSinceStartup - capturedAt) * 1000f);
            if (_stopped || _pipe == null)
            {
                return;
            }

            if (request.hasError)
            {
                _emittedFrames -= repeats;
                RecordingStats.OnReadbackFailed();
                return;
            }

            // A finale that began after the request drops this frame without restoring the count.
            var phase = _finalePhase?.Invoke() ?? Recorder.FinalePhase.None;
            if (phase != Recorder.FinalePhase.None)
            {
                return;
            }

            var data = request.GetData<byte>();
            int dataLength = data.Length;
            if (dataLength <= 0)
            {
                _emittedFrames -= repeats;
                return;
            }

            // Readback data is valid only inside the callback, so it is copied into a rented
            // buffer before enqueueing.
            var frame = _pipe.RentFrameBuffer(dataLength);
            data.CopyTo(frame);
            _pipe.Enqueue(frame, repeats);
        }

        private void OnDestroy()
        {
            // Stop comes first, so a readback that lands later enqueues nothing.
            Stop();
            if (_readbackTexture != null)
            {
                _readbackTexture.Release();
                Destroy(_readbackTexture);
                _readbackTexture = null;
            }
        }
    }
}
