/*
 * Builds a hidden GameObject whose audio chain turns microphone samples into processed voice. A
 * looping silent AudioSource keeps Unity's filter callbacks running, and the components process
 * audio in the order they are added: MicInjector, low-pass, high-pass, reverb, pitch, then
 * MicCapture, which hands the result to the onProcessed callback. EnqueueMic is the input path; it
 * resamples to the DSP rate before passing samples to the injector. VoiceChainController adjusts
 * the filters every frame, and SetRoom, SetSubmerged and SetHeld forward to it. Stop mutes the
 * callback while the chain keeps running, and Dispose destroys the chain.
 */
using System;
using UnityEngine;

namespace Operator.Recording.Voice
{
    internal sealed class VoiceChain : IDisposable
    {
        private const float WalkieHighpass = 1131f;
        private const float WalkieHighpassQ = 7f;

        private readonly int _dspRate;
        private readonly Action<float[], int> _onProcessed;
        private readonly Transform _cameraTransform;

        private GameObject? _go;
        private MicInjector? _injector;
        private VoiceChainController? _controller;
        /// <summary>
        /// Volatile so that a Stop is seen by the capture callback without locking.
        /// </summary>
        private volatile bool _stopped;

        private readonly MicResampler _resampler = new MicResampler();
        /// <summary>
        /// Grows on demand in EnqueueMic and is reused; it never shrinks.
        /// </summary>
        private float[] _resampleBuf = new float[4096];

        public VoiceChain(int dspSampleRate, int dspChannels, Transform cameraTransform,
                          Action<float[], int> onProcessed)
        {
            _dspRate = dspSampleRate;
            _cameraTransform = cameraTransform;
            _onProcessed = onProcessed;
            Build(dspSampleRate);
        }

        public void Stop()
        {
            _stopped = true;
        }

        public void SetRoom(bool inside)
        {
            _controller?.SetRoom(inside);
        }

        public void SetSubmerged(bool submerged)
        {
            _controller?.SetSubmerged(submerged);
        }

        public void SetHeld(bool held)
        {
            _controller?.SetHeld(held);
        }

        public void EnqueueMic(ArraySegment<float> mono, int micRate)
        {
            if (mono.Array == null || mono.Count == 0)
            {
                return;
            }
            // Estimates the output size at the DSP rate plus 8 spare samples. For example, 480
            // samples at 16000 Hz into 48000 Hz gives 1440 + 8 = 1448. micRate is floored at 1 to
            // avoid dividing by zero, and the long product keeps large counts from overflowing.
            int needed = (int)((long)mono.Count * _dspRate / Math.Max(1, micRate)) + 8;
            if (_resampleBuf.Length < needed)
            {
                _resampleBuf = new float[needed];
            }
            // Only the first "produced" samples of the buffer are valid, so that count is what
            // goes to the injector.
            int produced = _resampler.Process(mono.Array, mono.Offset, mono.Count, micRate, _dspRate, _resampleBuf);
            _injector?.Add(_resampleBuf, produced);
        }

        private void Build(int dspRate)
        {
            _go = new GameObject("OperatorVoiceChain");
            // The object is hidden and survives scene loads, so the chain lasts until Dispose.
            _go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_go);

            AudioSource anchor = _go.AddComponent<AudioSource>();
            // The silent loop keeps the source playing, so the filters below are processed on
            // every audio block.
            anchor.clip = MakeSilentClip(dspRate);
            anchor.loop = true;
            anchor.spatialBlend = 0f;
            anchor.volume = 1f;
            // Priority 0 is Unity's highest, which keeps the voice limit from culling this source.
            anchor.priority = 0;
            anchor.playOnAwake = false;
            anchor.Play();

            _injector = _go.AddComponent<MicInjector>();

            AudioLowPassFilter lp = _go.AddComponent<AudioLowPassFilter>();
            // The low-pass starts fully open; the controller moves its cutoff and Q every frame.
            lp.cutoffFrequency = 20000f;
            lp.lowpassResonanceQ = 1f;

            AudioHighPassFilter hp = _go.AddComponent<AudioHighPassFilter>();
            hp.cutoffFrequency = WalkieHighpass;
            hp.highpassResonanceQ = WalkieHighpassQ;
            // High-pass and reverb start disabled; the controller enables them from VoiceTargets.
            hp.enabled = false;

            AudioReverbFilter rv = _go.AddComponent<AudioReverbFilter>();
            ConfigureReverb(rv);
            rv.enabled = false;

            PitchFilter pitch = _go.AddComponent<PitchFilter>();
            pitch.Configure();

            MicCapture capture = _go.AddComponent<MicCapture>();
            capture.Configure((buf, ch) =>
            {
                // Once Stop is called, output is dropped here but the chain keeps running.
                if (!_stopped)
                {
                    _onProcessed(buf, ch);
                }
            }, dspRate);

            _controller = _go.AddComponent<VoiceChainController>();
            _controller.Configure(lp, hp, rv, pitch, capture, _cameraTransform);
        }

        private static void ConfigureReverb(AudioReverbFilter rv)
        {
            rv.reverbPreset = AudioReverbPreset.User;
            rv.dryLevel = -1f;
            rv.decayTime = 0.8f;
            rv.room = -2300f;
        }

        private static AudioClip MakeSilentClip(int sampleRate)
        {
            // One tenth of a second of silence, with a minimum of 256 samples; for example, 4800
            // samples at 48000 Hz.
            int size = Mathf.Max(256, sampleRate / 10);
            AudioClip clip = AudioClip.Create("OperatorVoiceSilent", size, 1, sampleRate, false);
            clip.SetData(new float[size], 0);
            return clip;
        }

        /// <summary>
        /// A second call returns at once because _go is already null.
        /// </summary>
        public void Dispose()
        {
            if (_go == null)
            {
                return;
            }
            _injector = null;
            _controller = null;
            AudioSource? src = _go.GetComponent<AudioSource>();
            if (src != null)
            {
                src.Stop();
            }
            UnityEngine.Object.Destroy(_go);
            _go = null;
        }
    }
}
