/*
 * Mixes many mono voices into one reverb and adds the result onto an interleaved output buffer.
 * Each capture goes in this order: Begin clears the shared send buffer, each Send adds a voice
 * into it, and Process filters it. Process passes the buffer through a pre-delay, then eight
 * damped comb filters in parallel, then four allpass filters in series, once for each stereo side.
 * The delay lines keep their state from one capture to the next, so the tail carries over. Room
 * settings reach the audio thread through volatile fields.
 */
using System;
using UnityEngine;

namespace Operator.Recording
{
    // One reverb the whole camera shares, instead of one for every object being
    // recorded.
    //
    // Every dry voice is added into one send buffer. That single wet line runs
    // once per capture, and its result is added onto the output after
    // everything else has been written.
    internal sealed class ReverbBus
    {
        // Comb and allpass delay lengths at 48 kHz.
        private static readonly int[] CombTuning = { 1215, 1293, 1390, 1476, 1548, 1623, 1695, 1760 };
        private static readonly int[] AllpassTuning = { 605, 480, 371, 245 };
        /// <summary>
        /// Right-side lines are 25 samples longer than the left ones, so the two sides decorrelate;
        /// the first comb is 1215 on the left and 1240 on the right at 48 kHz.
        /// </summary>
        private const int StereoSpread = 25;

        private readonly ReverbBus.Comb[] _combsLeft = new ReverbBus.Comb[CombTuning.Length];
        private readonly ReverbBus.Comb[] _combsRight = new ReverbBus.Comb[CombTuning.Length];
        private readonly ReverbBus.Allpass[] _allpassLeft = new ReverbBus.Allpass[AllpassTuning.Length];
        private readonly ReverbBus.Allpass[] _allpassRight = new ReverbBus.Allpass[AllpassTuning.Length];
        private readonly float[] _preDelay;
        private readonly float[] _input;
        /// <summary>
        /// One feedback value per comb, taken from the left length and shared by both sides.
        /// </summary>
        private readonly float[] _feedback = new float[CombTuning.Length];
        private int _preIndex;
        private int _rate;
        /// <summary>
        /// -1 marks the table as not yet computed; Process rebuilds it whenever the decay it reads
        /// differs from this value.
        /// </summary>
        private float _decayAt = -1f;

        // The Unity main thread sets these and the audio thread reads them.
        private volatile float _decayTime = Constants.Audio.ShadowReverbDecayInside;
        private volatile float _damping = Constants.Audio.ShadowReverbDamping;
        private volatile float _outputGain = Constants.Audio.ShadowReverbOutputGain;

        internal ReverbBus(int sampleRate, int maxFrames)
        {
            _rate = sampleRate > 0 ? sampleRate : 48000;
            for (int i = 0; i < CombTuning.Length; i++)
            {
                _combsLeft[i] = new Comb(Scale(CombTuning[i]));
                _combsRight[i] = new Comb(Scale(CombTuning[i] + StereoSpread));
            }

            for (int i = 0; i < AllpassTuning.Length; i++)
            {
                _allpassLeft[i] = new Allpass(Scale(AllpassTuning[i]));
                _allpassRight[i] = new Allpass(Scale(AllpassTuning[i] + StereoSpread));
            }

            // Pre-delay seconds times the rate, with at least one sample.
            _preDelay = new float[Mathf.Max(1, (int)(Constants.Audio.ShadowReverbPreDelay * _rate))];
            // Captures longer than this buffer are cut to its length in Begin, Send and Process.
            _input = new float[Mathf.Max(1024, maxFrames)];
        }

        private int Scale(int reference)
        {
            // Rescales a 48 kHz length to the output rate; at 44100 Hz, 1215 becomes
            // round(1116.28) = 1116.
            return Mathf.Max(1, Mathf.RoundToInt(reference * (_rate / 48000f)));
        }

        // Called on the Unity thread.
        internal void SetRoom(bool inside)
        {
            // Each field is written atomically, but the three are written separately, so one
            // capture may see a mix of old and new values.
            _decayTime = inside ? Constants.Audio.EchoIndoorDecay : Constants.Audio.EchoOutdoorDecay;
            _damping = Constants.Audio.ShadowReverbDamping;
            // A negative echo strength gives zero output gain.
            _outputGain = Constants.Audio.ShadowReverbOutputGain * Mathf.Max(0f, VideoCameraConfig.EchoStrength.Value);
        }

        // Audio thread only.
        internal void Begin(int frames)
        {
            if (frames > _input.Length)
            {
                frames = _input.Length;
            }

            Array.Clear(_input, 0, frames);
        }

        // Audio thread only. A dry voice joins the shared reverb input.
        internal void Send(float[] mono, int count, float gain)
        {
            if (gain <= 0f || mono == null)
            {
                return;
            }

            // mono must hold at least this many samples.
            int frames = count < _input.Length ? count : _input.Length;
            for (int i = 0; i < frames; i++)
            {
                _input[i] += mono[i] * gain;
            }
        }

        // Audio thread only. Runs the one reverb and adds it onto what was written.
        internal void Process(float[] destination, int frames, int channels)
        {
            if (destination == null || channels < 1)
            {
                return;
            }

            // destination must hold count times channels samples.
            int count = frames < _input.Length ? frames : _input.Length;
            if (count <= 0)
            {
                return;
            }

            // Each volatile field is read once, so the whole block uses one value of each.
            float decay = _decayTime;
            float damping = _damping;
            float strength = _outputGain;
            if (_decayAt != decay)
            {
                _decayAt = decay;
                for (int i = 0; i < CombTuning.Length; i++)
                {
                    float size = Scale(CombTuning[i]);
                    // Each pass through a loop of L samples multiplies the signal by g =
                    // 10^(-3L/(rate*T)), which brings it down 60 dB after T seconds. With L = 1215
                    // at 48 kHz and T = 1 s, g ≈ 0.84. The 0.05 s floor avoids a division by zero,
                    // and the 0.98 cap keeps the loop from growing.
                    _feedback[i] = Mathf.Clamp(Mathf.Pow(10f, -3f * size / (_rate * Mathf.Max(0.05f, decay))), 0f, 0.98f);
                }
            }

            for (int frame = 0; frame < count; frame++)
            {
                // Reading the slot before overwriting it delays the signal by exactly the buffer
                // length.
                float delayed = _preDelay[_preIndex];
                _preDelay[_preIndex] = _input[frame];
                if (++_preIndex >= _preDelay.Length)
                {
                    _preIndex = 0;
                }

                float left = 0f;
                float right = 0f;
                for (int i = 0; i < CombTuning.Length; i++)
                {
                    left += _combsLeft[i].Process(delayed, _feedback[i], damping);
                    right += _combsRight[i].Process(delayed, _feedback[i], damping);
                }

                for (int i = 0; i < AllpassTuning.Length; i++)
                {
                    left = _allpassLeft[i].Process(left);
                    right = _allpassRight[i].Process(right);
                }

                // Scaled to the configured echo strength.
                left *= strength;
                right *= strength;

                // Interleaved layout; any channels past the second are left as they are.
                int position = frame * channels;
                if (channels >= 2)
                {
                    destination[position] += left;
                    destination[position + 1] += right;
                }
                else
                {
                    // Mono output gets the average of the two sides.
                    destination[position] += (left + right) * 0.5f;
                }
            }
        }

        private sealed class Comb
        {
            private readonly float[] _line;
            private int _index;
            private float _store;

            internal Comb(int size)
            {
                _line = new float[size];
            }

            internal float Process(float input, float feedback, float damping)
            {
                float output = _line[_index];
                // One-pole lowpass in the feedback path. A damping of 0 passes the signal
                // unchanged, and values near 1 cut the highs hard.
                _store = output * (1f - damping) + _store * damping;
                _line[_index] = input + _store * feedback;
                if (++_index >= _line.Length)
                {
                    _index = 0;
                }

                // Returns the delayed sample before damping.
                return output;
            }
        }

        private sealed class Allpass
        {
            private readonly float[] _line;
            private int _index;

            internal Allpass(int size)
            {
                _line = new float[size];
            }

            internal float Process(float input)
            {
                float output = _line[_index];
                _line[_index] = input + output * 0.5f;
                if (++_index >= _line.Length)
                {
                    _index = 0;
                }

                // The line feeds back half its output; the result is the delayed sample minus the
                // input.
                return output - input;
            }
        }
    }
}
