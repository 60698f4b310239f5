/*
 * Two biquad filters, each working in two steps: Set computes RBJ cookbook coefficients, and the
 * per-sample methods run them in transposed direct form II with two state values per channel.
 * LowPass shares one coefficient set between independent left and right states, while HighShelf
 * filters a single channel. Set must run before any samples, because all-zero coefficients make
 * every output zero. Reset clears only the delay state, so coefficients survive a restart.
 */
using UnityEngine;

namespace Operator.Recording
{
    // RBJ second-order low-pass for a stereo pair: removes the content above the cutoff.
    internal struct LowPass
    {
        private float _b0, _b1, _b2, _a1, _a2;
        private float _leftOne, _leftTwo, _rightOne, _rightTwo;

        internal void Set(float frequency, float rate, float q)
        {
            // Clamping keeps the frequency between 20 Hz and 0.45 of the rate, keeping omega below
            // pi; at 48000 Hz the cap is 21600 Hz, and 1000 Hz gives omega of about 0.131 rad.
            float omega = 2 * Mathf.PI * Mathf.Clamp(frequency, 20, rate * 0.45f) / rate;
            // q must be positive; a smaller q lowers the peak near the cutoff.
            float cos = Mathf.Cos(omega), alpha = Mathf.Sin(omega) / (2 * q);
            float norm = 1 + alpha;
            float half = (1 - cos) * 0.5f;
            _b0 = half / norm;
            _b1 = (1 - cos) / norm;
            _b2 = half / norm;
            _a1 = -2 * cos / norm;
            _a2 = (1 - alpha) / norm;
        }

        internal void Reset()
        {
            _leftOne = 0;
            _leftTwo = 0;
            _rightOne = 0;
            _rightTwo = 0;
        }

        internal float Left(float x)
        {
            // The output uses the stored state first, then both state values are rebuilt from this
            // input and output.
            float y = _b0 * x + _leftOne;
            _leftOne = _b1 * x - _a1 * y + _leftTwo;
            _leftTwo = _b2 * x - _a2 * y;
            return y;
        }

        internal float Right(float x)
        {
            float y = _b0 * x + _rightOne;
            _rightOne = _b1 * x - _a1 * y + _rightTwo;
            _rightTwo = _b2 * x - _a2 * y;
            return y;
        }
    }

    // RBJ high-shelf: boosts or attenuates the band above the given frequency without the harsh edge a
    // hard cut leaves.
    internal struct HighShelf
    {
        private float _b0, _b1, _b2, _a1, _a2;
        private float _one, _two;

        internal void Set(float frequency, float rate, float decibels)
        {
            // Amplitude from decibels over 40: +6 dB gives about 1.413, and 0 dB gives 1, which
            // makes b equal a and the filter pass the signal unchanged.
            float boost = Mathf.Pow(10, decibels / 40);
            float omega = 2 * Mathf.PI * Mathf.Clamp(frequency, 20, rate * 0.45f) / rate;
            float cos = Mathf.Cos(omega);
            // A fixed factor of one over root two is the cookbook alpha for a shelf slope of 1.
            float alpha = Mathf.Sin(omega) * 0.70710677f;
            float root = 2 * Mathf.Sqrt(boost) * alpha;
            float norm = boost + 1 - (boost - 1) * cos + root;
            _b0 = boost * (boost + 1 + (boost - 1) * cos + root) / norm;
            _b1 = -2 * boost * (boost - 1 + (boost + 1) * cos) / norm;
            _b2 = boost * (boost + 1 + (boost - 1) * cos - root) / norm;
            _a1 = 2 * (boost - 1 - (boost + 1) * cos) / norm;
            _a2 = (boost + 1 - (boost - 1) * cos - root) / norm;
        }

        internal void Reset()
        {
            _one = 0;
            _two = 0;
        }

        internal float Process(float x)
        {
            float y = _b0 * x + _one;
            _one = _b1 * x - _a1 * y + _two;
            _two = _b2 * x - _a2 * y;
            return y;
        }
    }
}
