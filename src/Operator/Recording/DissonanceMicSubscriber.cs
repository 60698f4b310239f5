using System;
using System.Collections.Concurrent;
using Dissonance;
using Dissonance.Audio.Capture;
using NAudio.Wave;

namespace Operator.Recording
{
    // Listens to the local player's Dissonance microphone for the take. Frames may come on Dissonance's own
    // thread, so they are only copied there; Update hands them on from the main thread, through the gate,
    // which also applies the MicVolume setting.
    internal sealed class DissonanceMicSubscriber : IMicrophoneSubscriber
    {
        private readonly ConcurrentQueue<(float[] Samples, int Rate)> _frames = new ConcurrentQueue<(float[] Samples, int Rate)>();
        private readonly BufferPool<float> _pool = new BufferPool<float>(16);
        private readonly MicGate _gate = new MicGate();
        private DissonanceComms? _comms;
        private Action<ArraySegment<float>>? _onSamples;
        private Func<bool>? _captureEnabled;
        private Action? _onCaptureStarted;
        private volatile int _sampleRate = 48000;

        // Rate of the frames being handed on; Dissonance records mono.
        public int SampleRate => _sampleRate;
        public int Channels => 1;

        public bool TryStart(Action<ArraySegment<float>> onSamples, Func<bool> captureEnabled, Action? onCaptureStarted)
        {
            StartOfRound round = StartOfRound.Instance;
            _comms = round != null ? round.voiceChatModule : null;
            if (_comms == null)
            {
                _comms = UnityEngine.Object.FindObjectOfType<DissonanceComms>();
            }
            if (_comms == null)
            {
                Plugin.Log.LogWarning("No voice chat found, recording without the microphone.");
                return false;
            }

            _onSamples = onSamples;
            _captureEnabled = captureEnabled;
            _onCaptureStarted = onCaptureStarted;
            UpdateGate();
            _comms.SubscribeToRecordedAudio(this);
            return true;
        }

        public void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format)
        {
            if (buffer.Array == null || buffer.Count == 0 || _onSamples == null)
            {
                return;
            }
            float[] copy = _pool.Rent(buffer.Count);
            Array.Copy(buffer.Array, buffer.Offset, copy, 0, buffer.Count);
            _frames.Enqueue((copy, format.SampleRate));
        }

        // Dissonance restarted its microphone: what is queued and what the gate holds belong to the old stream.
        public void Reset()
        {
            Flush();
        }

        // Main thread, once per frame.
        public void Update()
        {
            if (_comms == null)
            {
                return;
            }
            UpdateGate();
            while (_frames.TryDequeue(out var frame))
            {
                // Frames taken while capture is paused are dropped.
                if (_captureEnabled!())
                {
                    _sampleRate = frame.Rate;
                    _gate.Process(new ArraySegment<float>(frame.Samples), frame.Rate, _onSamples!, _onCaptureStarted);
                }
                _pool.Return(frame.Samples);
            }
        }

        public void Flush()
        {
            while (_frames.TryDequeue(out var frame))
            {
                _pool.Return(frame.Samples);
            }
            _gate.Flush();
        }

        public void Stop()
        {
            if (_comms != null)
            {
                _comms.UnsubscribeFromRecordedAudio(this);
            }
            _comms = null;
            Flush();
        }

        // The gate opens while the local player is heard in voice chat: not muted, and talking (or holding
        // push-to-talk). Without a local player state it stays open.
        private void UpdateGate()
        {
            VoicePlayerState? local = _comms!.FindPlayer(_comms.LocalPlayerName);
            _gate.SetState(local != null, _comms.IsMuted, local != null && local.IsSpeaking, VideoCameraConfig.MicVolume.Value);
        }
    }
}
