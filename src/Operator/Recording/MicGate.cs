using System;
using System.Threading;
using UnityEngine;

namespace Operator.Recording
{
    // The gate shuts while the mic is not speaking, but frames it drops while unmuted are parked in a
    // short ring so the instant it reopens can speak from the start of the word.
    internal sealed class MicGate
    {
        /// <summary>
        /// 40 ms of pre-roll. At 48 kHz with 480-sample frames, this gives round(4.0) = 4 ring
        /// slots.
        /// </summary>
        private const double PreRollSeconds = 0.04f;
        private const float LevelRampSeconds = 0.01f;

        private volatile bool _known;
        private volatile bool _muted;
        private volatile bool _speaking;
        private volatile float _volume = 1;
        // Bumped by Flush (any thread) and acted on the data path.
        private int _flushAsked;
        private int _flushSeen;

        private float[][] _slots = Array.Empty<float[]>();
        private int[] _lengths = Array.Empty<int>();
        private float[] _scratch = Array.Empty<float>();
        // Volume of the previous frame, ramped toward the current one across each frame; negative until the first.
        private float _gain = -1;
        private int _slotRate;
        private int _next;
        private int _stored;
        // Ramps over 10 ms toward open or shut, so the line opens and closes without a step.
        private float _level;
        private bool _open;

        internal void SetState(bool known, bool muted, bool speaking, float volume)
        {
            _known = known;
            _muted = muted;
            _speaking = speaking;
            _volume = volume;
        }

        internal void Flush()
        {
            Interlocked.Increment(ref _flushAsked);
        }

        internal void Process(ArraySegment<float> frame, int rate, Action<ArraySegment<float>> send, Action? onOpen)
        {
            var source = frame.Array;
            int count = frame.Count;
            if (source == null || count <= 0 || rate <= 0)
            {
                return;
            }

            // Flush only bumps a counter. The ring and the ramp are reset here, on the data path,
            // the only place they change.
            int asked = Volatile.Read(ref _flushAsked);
            if (asked != _flushSeen)
            {
                _flushSeen = asked;
                _open = false;
                _level = 0;
                _stored = 0;
            }

            bool muted = _muted;
            // Until the state is known, audio passes through.
            bool wanted = !_known || (!muted && _speaking);
            if (!_open)
            {
                if (!wanted)
                {
                    // While muted the ring is emptied and the frame dropped.
                    if (muted)
                    {
                        _stored = 0;
                        return;
                    }
                    Store(source, frame.Offset, count, rate);
                    return;
                }
                _open = true;
                onOpen?.Invoke();
                Replay(rate, send);
            }
            Emit(source, frame.Offset, count, rate, wanted, send);
            // The gate shuts only after the ramp has reached zero, so the tail fades out instead
            // of cutting off.
            if (!wanted && _level <= 0)
            {
                _open = false;
            }
        }

        private void Store(float[] source, int offset, int count, int rate)
        {
            if (rate != _slotRate || _slots.Length == 0)
            {
                int slots = Math.Max(1, (int)Math.Round(PreRollSeconds * rate / count));
                _slots = new float[slots][];
                _lengths = new int[slots];
                for (int i = 0; i < slots; i++)
                {
                    _slots[i] = new float[count];
                }
                _slotRate = rate;
                _next = 0;
                _stored = 0;
            }
            var slot = _slots[_next];
            if (slot.Length < count)
            {
                // The pool is sized on the first stored frame; a later, larger frame gets a larger slot.
                slot = new float[count];
                _slots[_next] = slot;
            }
            Buffer.BlockCopy(source, offset * sizeof(float), slot, 0, count * sizeof(float));
            _lengths[_next] = count;
            // Once the ring is full, the count stays at the slot total and the oldest slot is
            // overwritten.
            _next = (_next + 1) % _slots.Length;
            if (_stored < _slots.Length)
            {
                _stored++;
            }
        }

        // Oldest first: whatever the ring holds at the moment the mic wakes.
        private void Replay(int rate, Action<ArraySegment<float>> send)
        {
            // Frames stored at a different rate are discarded rather than replayed.
            if (rate != _slotRate)
            {
                _stored = 0;
            }
            int slots = _slots.Length;
            int stored = _stored;
            for (int i = 0; i < stored; i++)
            {
                // With 4 slots, next 1 and 3 stored, the indices are 2, 3 and 0, oldest first.
                int index = (_next - stored + i + slots) % slots;
                Emit(_slots[index], 0, _lengths[index], rate, true, send);
            }
            _stored = 0;
        }

        private void Emit(float[] source, int offset, int count, int rate, bool open, Action<ArraySegment<float>> send)
        {
            if (_scratch.Length < count)
            {
                _scratch = new float[count];
            }
            var output = _scratch;
            float target = open ? 1 : 0;
            // At 48 kHz the ramp spans 480 samples, so the step is 1/480. The Max keeps the step
            // at most 1 when the rate is very low.
            float step = 1f / Math.Max(1f, LevelRampSeconds * rate);
            float level = _level;
            float volume = _volume;
            // On the first frame _gain is -1, so the ramp starts from the current volume instead.
            float from = _gain < 0 ? volume : _gain;
            float slope = (volume - from) / count;
            for (int i = 0; i < count; i++)
            {
                if (level < target)
                {
                    level = Math.Min(target, level + step);
                }
                else if (level > target)
                {
                    level = Math.Max(target, level - step);
                }

                // The gain reaches exactly volume on the last sample, because from + slope * count
                // equals volume.
                output[i] = source[offset + i] * level * (from + slope * (i + 1));
            }
            // Snapping to zero here lets Process see _level <= 0 and shut the gate.
            if (target <= 0 && level < step)
            {
                level = 0;
            }
            _level = level;
            _gain = volume;
            // The output is the shared scratch array, so send must finish with it before the next
            // Emit overwrites it.
            send(new ArraySegment<float>(output, 0, count));
        }
    }
}
