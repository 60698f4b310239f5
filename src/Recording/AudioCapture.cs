/*
 * Captures the game's audio for recording. Initialize wires in the pipe, the shadow voice pool,
 * the callbacks and the effect stages. Unity then calls OnAudioFilterRead on the audio thread for
 * each buffer. The buffer is gain-ramped into a scratch array, then shadow voices, remote voices,
 * reverb, hiss, mic colouring and the underwater filter are applied in that order, and the result
 * is copied to the pipe. During the static and dead finale phases the game mix is dropped for hiss
 * or silence plus shadow voices. Main-thread setters change values the audio thread picks up on
 * its next buffer, and after Stop every buffer is ignored.
 */
using System;
using Operator.Recording.Voice;
using UnityEngine;

namespace Operator.Recording
{
    /// <summary>
    ///     Reads the game's mixed output in its own OnAudioFilterRead, mixes in the shadow voices, room reverb, hiss,
    ///     mic colouring and underwater filtering, and hands the result to the audio pipe.
    /// </summary>
    internal sealed class AudioCapture : MonoBehaviour
    {
        private const float HissAmplitude = 0.15f;

        /// <summary>
        /// Xorshift state shared by FillHiss and AddHiss, stored back after each buffer so the next
        /// buffer continues the same sequence.
        /// </summary>
        private uint _hissRng = 0x1F123BB5u;
        private AudioPipe _pipe;
        private ShadowVoicePool _pool;
        private CamcorderMic _mic;
        private ReverbBus _reverb;
        /// <summary>
        /// Target gain, while _appliedGain holds the gain the last buffer's ramp ended on.
        /// </summary>
        private float _duckGain = 1f;
        private float _appliedGain = 1f;
        //Read on the main thread so OnAudioFilterRead never reads AudioListener.volume itself
        private float _listenerVolume = 1f;
        private Func<bool> _shouldCapture;
        private Func<Recorder.FinalePhase> _finalePhase;
        private readonly UnderwaterFilter _underwater = new UnderwaterFilter();
        private Func<bool> _forceHiss;
        private volatile bool _stopped;
        private float[] _fx;
        private float _shadowWeight;
        private int _rate = 48000;
        private volatile bool _submerged;
        /// <summary>
        /// Seconds over which the dead-man hiss fades out, and _hissFrames counts the frames it has
        /// played so far.
        /// </summary>
        private float _hissFadeTime;
        private long _hissFrames;

        /// <summary>Largest sample written since the caller last cleared it.</summary>
        internal static float RecordedPeak01;

        public void Initialize(AudioPipe pipe, ShadowVoicePool pool, Func<bool> shouldCapture, Func<Recorder.FinalePhase> finalePhase, Func<bool> forceHiss, float duckGain, float shadowWeight, bool room, bool submerged)
        {
            _pool = pool;
            _mic = BuildMic();
            _rate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
            _hissFadeTime = Mathf.Max(0f, VideoCameraConfig.DeathStaticFadeSeconds.Value);
            _reverb = new ReverbBus(_rate, AudioSettings.GetConfiguration().dspBufferSize * 4);
            _reverb.SetRoom(room);
            _duckGain = duckGain;
            // Starting the applied gain at the target means the first buffer has no ramp.
            _appliedGain = duckGain;
            _shadowWeight = shadowWeight;
            _listenerVolume = AudioListener.volume;
            _submerged = submerged;
            _underwater.Reset(submerged);
            _shouldCapture = shouldCapture;
            _finalePhase = finalePhase;
            _forceHiss = forceHiss;
            _pipe = pipe;
        }

        public void Stop()
        {
            _stopped = true;
        }

        private static CamcorderMic BuildMic()
        {
            RecordedMicCharacter character = VideoCameraConfig.MicCharacter.Value;
            if (character == RecordedMicCharacter.Off)
            {
                return null;
            }
            // Casual gives 10 and 13.3, Aggressive gives 24 and 20, and any other non-Off
            // character gives 18 and 9.09. Off returns null, so _mic?.Process later skips mic
            // colouring.
            float pickup = character == RecordedMicCharacter.Casual ? 10f
                : (character == RecordedMicCharacter.Aggressive ? 24f : 18f);
            float pitch = character == RecordedMicCharacter.Casual ? 13.3f
                : (character == RecordedMicCharacter.Aggressive ? 20f : 9.09f);
            int rate = AudioSettings.outputSampleRate;
            return new CamcorderMic(rate > 0 ? rate : 48000, pickup, pitch);
        }

        /// <summary>
        ///     The applied gain ramps to this value over the next audio buffer.
        /// </summary>
        public void SetDuckGain(float gain)
        {
            _duckGain = gain;
        }

        internal void OnAudioFilterRead(float[] data, int channels)
        {
            if (_stopped || _pipe == null || data == null || data.Length == 0)
            {
                return;
            }

            int ch = channels > 0 ? channels : 1;
            // A trailing partial frame is left out, so 1025 stereo samples give 512 frames and
            // only 1024 samples are processed and enqueued.
            int frames = data.Length / ch;
            float shadowScale = _shadowWeight * _listenerVolume;
            Recorder.FinalePhase phase = _finalePhase == null ? Recorder.FinalePhase.None : _finalePhase();

            //The static and dead phases replace the whole mix
            bool finale = phase == Recorder.FinalePhase.Static || phase == Recorder.FinalePhase.Dead;
            if (finale)
            {
                WriteFinale(data.Length, channels, shadowScale, phase == Recorder.FinalePhase.Static);
                return;
            }

            // Hiss is decided before the capture check, but TakeHissGain only advances its fade
            // clock on buffers that are actually captured.
            bool hissQuarter = _forceHiss?.Invoke() == true || phase == Recorder.FinalePhase.DeadManStatic;
            // When not capturing, the pool, remote voices and reverb are still stepped for this
            // buffer, but nothing reaches the pipe.
            if (_shouldCapture != null && !_shouldCapture())
            {
                _pool?.Mix(null, data.Length, ch, 0f);
                RemoteVoices.Discard();
                _reverb?.Begin(frames);
                return;
            }
            float hissGain = hissQuarter ? TakeHissGain(frames) : 0f;

            int needed = data.Length;
            // The scratch buffer only grows and is reused across callbacks, so a steady buffer
            // size allocates only once.
            if (_fx == null || _fx.Length < needed)
            {
                _fx = new float[needed];
            }

            float target = _duckGain;
            float start = _appliedGain;
            // The gain ramps linearly across the buffer. For example, going from 1 to 0.5 over 512
            // frames gives a step of about -0.000977, so the last frame uses about 0.500977, and
            // the next buffer starts at exactly 0.5.
            float step = frames > 0 ? (target - start) / frames : 0f;
            int f = 0;
            int i = 0;
            for (; f < frames; f++)
            {
                float g = start + step * f;
                if (ch >= 2)
                {
                    // The first two channels are averaged and written to both, while any further
                    // channels are only scaled.
                    float mono = (data[i] + data[i + 1]) * 0.5f * g;
                    _fx[i] = mono;
                    _fx[i + 1] = mono;
                    i += 2;
                    for (int c = 2; c < ch; c++, i++)
                    {
                        _fx[i] = data[i] * g;
                    }
                }
                else
                {
                    for (int c = 0; c < ch; c++, i++)
                    {
                        _fx[i] = data[i] * g;
                    }
                }
            }
            _appliedGain = target;

            // Reverb Begin runs before RemoteVoices.Mix, which receives the reverb bus, and
            // Process runs after both have fed it.
            _pool?.Mix(_fx, frames * ch, ch, shadowScale);
            _reverb?.Begin(frames);
            RemoteVoices.Mix(_fx, frames, ch, shadowScale, _reverb);
            _reverb?.Process(_fx, frames, ch);
            if (hissGain > 0f)
            {
                AddHiss(_fx, frames * ch, hissGain);
            }
            _mic?.Process(_fx, frames * ch, ch);
            //After the reverb that made it, so what went underwater sounds underwater all the way through
            _underwater.Apply(_fx, frames, ch, _rate, _submerged);
            UpdatePeak(_fx, frames * ch);

            // Only the processed copy is enqueued; data itself is never written, so the listener
            // hears the game unchanged.
            _pipe.EnqueueCopy(_fx, 0, frames * ch);
        }

        private void WriteFinale(int samples, int channels, float shadowScale, bool hiss)
        {
            if (_fx == null || _fx.Length < samples)
            {
                _fx = new float[samples];
            }

            if (hiss)
            {
                // The static phase uses full-strength hiss, and the dead phase leaves silence,
                // with shadow voices mixed over either.
                FillHiss(_fx, samples, 1f);
            }
            else
            {
                Array.Clear(_fx, 0, samples);
            }

            _pool?.Mix(_fx, samples, channels, shadowScale);
            RemoteVoices.Discard();
            UpdatePeak(_fx, samples);
            _pipe.EnqueueCopy(_fx, 0, samples);
        }

        /// <summary>
        ///     Hiss gain fading linearly from full to nothing over the configured fade time, advanced by the given frames.
        /// </summary>
        private float TakeHissGain(int frames)
        {
            if (_hissFadeTime <= 0f)
            {
                return 0f;
            }
            // Elapsed time is measured before this buffer is added, so the first call returns 1.
            // With a 2 s fade at 48000 Hz, the call after 48000 frames returns 0.5, and later
            // calls clamp at 0.
            double elapsed = (double)_hissFrames / _rate;
            _hissFrames += frames;
            float gain = (float)(1.0 - elapsed / _hissFadeTime);
            return gain > 0f ? gain : 0f;
        }

        private void FillHiss(float[] buffer, int count, float gain)
        {
            uint state = _hissRng;
            float amplitude = HissAmplitude * gain;
            for (int i = 0; i < count; i++)
            {
                // Xorshift shifts of 13, 17 and 5. The low 16 bits map to the range -1 to just
                // under 1, then are scaled by 0.15 times the gain.
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                buffer[i] = ((state & 0xFFFF) / 32768f - 1f) * amplitude;
            }
            _hissRng = state;
        }

        private void AddHiss(float[] buffer, int count, float gain)
        {
            uint state = _hissRng;
            float amplitude = HissAmplitude * gain;
            for (int i = 0; i < count; i++)
            {
                // Same generator as FillHiss, but added on top of the mix instead of replacing it.
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                buffer[i] += ((state & 0xFFFF) / 32768f - 1f) * amplitude;
            }
            _hissRng = state;
        }

        private static void UpdatePeak(float[] buffer, int count)
        {
            // The peak only rises here, so it stays at the loudest sampled value until another
            // caller resets the field.
            float peak = RecordedPeak01;
            //Every 16th sample is plenty for a camcorder meter
            for (int i = 0; i < count; i += 16)
            {
                float v = buffer[i] < 0f ? -buffer[i] : buffer[i];
                if (v > peak)
                {
                    peak = v;
                }
            }
            RecordedPeak01 = peak;
        }

        public void SetRoom(bool inside)
        {
            _reverb?.SetRoom(inside);
        }

        public void SetSubmerged(bool submerged)
        {
            _submerged = submerged;
        }

        public void SetShadowWeight(float weight)
        {
            _shadowWeight = weight;
            // The listener volume is refreshed here on the calling thread, so the audio thread
            // sees the new weight and volume together as its shadow scale.
            _listenerVolume = AudioListener.volume;
        }
        private void OnDestroy()
        {
            // Stopping on destroy makes any callback that is still in flight return before
            // touching the pipe.
            Stop();
        }
    }
}
