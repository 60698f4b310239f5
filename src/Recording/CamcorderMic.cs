/*
 * Colours interleaved capture audio in place so it sounds like a camera microphone, keeping all
 * filter, gain and limiter state between calls, so the buffers of one stream must pass through the
 * same instance in order. The constructor turns the sample rate and decibel settings into
 * per-frame coefficients and steps. Process then runs each frame through added noise, a high-pass,
 * a presence peak, two low-pass sections, an automatic gain with hold, a separate peak limiter
 * with hold, a side-channel high-pass and a soft clipper. Only the first two channels are
 * filtered, and any further channel is only clipped.
 */
namespace Operator.Recording;

using UnityEngine;

/// <summary>
/// Camera-microphone colouring for recorded audio: a noise floor, band shaping,
/// automatic gain, an independent peak limiter, a side high-pass and soft clipping.
/// </summary>
internal sealed class CamcorderMic
{
    private readonly Biquad _highPass = new();
    private readonly Biquad _presence = new();
    private readonly Biquad _bandOne = new();
    private readonly Biquad _bandTwo = new();
    private readonly float _sampleRate;
    private readonly float _attackStep;
    private readonly float _releaseStep;
    private readonly int _holdSamples;
    private readonly float _maxGain;
    private readonly float _limitAttack;
    private readonly float _limitRelease;
    private readonly int _limitHoldSamples;
    private readonly float _sideStep;
    /// <summary>
    /// Xorshift state, advanced once per noise sample; left and right noise are drawn in turn from
    /// this single sequence.
    /// </summary>
    private uint _noiseRng = 2654435769u;
    /// <summary>
    /// Lets the first Process call seed the gain from that buffer's peak instead of starting from
    /// unity.
    /// </summary>
    private bool _seeded;
    private float _gain = 1f;
    private int _hold;
    private float _limit = 1f;
    private int _limitHold;
    private float _sideHistory;

    /// <param name="sampleRate">Capture sample rate in Hz. Non-positive uses 48 kHz.</param>
    /// <param name="maxGainDecibels">Maximum gain above unity.</param>
    /// <param name="releaseDecibelsPerSecond">Rate at which gain recovers after the hold.</param>
    internal CamcorderMic(
        int sampleRate,
        float maxGainDecibels,
        float releaseDecibelsPerSecond
    )
    {
        // Every coefficient below depends on this rate, so a non-positive rate falls back to 48
        // kHz rather than dividing by zero.
        _sampleRate = sampleRate > 0 ? sampleRate : 48000f;
        SetHighPass(_highPass, Constants.Audio.MicHighPass, 0.70710677f);
        SetPeaking(_presence, Constants.Audio.MicPresence, 1.1f, Constants.Audio.MicPresenceGain);
        // Both low-pass sections share one cutoff and run in series, so the combined roll-off is
        // steeper than one section gives.
        SetLowPass(_bandOne, Constants.Audio.MicLowPass, 0.5411961f);
        SetLowPass(_bandTwo, Constants.Audio.MicLowPass, 1.3065629f);

        _maxGain = Decibels(maxGainDecibels);
        // One-pole step: each frame moves the gain this fraction of the way toward the wanted
        // gain, so a shorter attack time gives a larger step.
        _attackStep = 1f - Mathf.Exp(-1f / (Constants.Audio.MicAttackTime * _sampleRate));
        // Per-frame release multiplier; after sampleRate frames, one second, the gain has risen by
        // releaseDecibelsPerSecond dB, so 6 dB per second roughly doubles it each second.
        _releaseStep = Mathf.Pow(
            10f,
            releaseDecibelsPerSecond / (20f * _sampleRate)
        );
        // Hold is counted in frames, because the loop below counts it down once per frame, not
        // once per sample.
        _holdSamples = (int)(Constants.Audio.MicHoldTime * _sampleRate);
        _limitAttack = 1f - Mathf.Exp(-1f / (Constants.Audio.MicLimitAttackTime * _sampleRate));
        _limitRelease = 1f - Mathf.Exp(-1f / (Constants.Audio.MicLimitReleaseTime * _sampleRate));
        _limitHoldSamples = (int)(Constants.Audio.MicLimitHoldTime * _sampleRate);
        _sideStep = 1f - Mathf.Exp(-35914.688f / _sampleRate);
    }

    /// <summary>Applies the microphone chain to interleaved samples.</summary>
    /// <param name="buffer">Interleaved float samples; rewritten in place.</param>
    /// <param name="count">Initialized prefix of <paramref name="buffer"/>.</param>
    /// <param name="channels">Channels per frame.</param>
    internal void Process(float[] buffer, int count, int channels)
    {
        if (buffer is null || count <= 0)
        {
            return;
        }

        int width = channels > 0 ? channels : 1;
        // A trailing partial frame, such as count 5 with width 2, is left untouched by the frame
        // loop.
        int frames = count / width;
        if (frames <= 0)
        {
            return;
        }

        const float Target = 0.12589f;
        const float Ceiling = 0.1841f;

        if (!_seeded)
        {
            // Seed the gain from the first buffer's peak.
            _seeded = true;
            float head = 0f;
            for (int index = 0; index < count; index++)
            {
                float value = buffer[index];
                float magnitude = value < 0f ? -value : value;
                if (magnitude > head)
                {
                    head = magnitude;
                }
            }

            // A first peak of 0.01 asks for about 12.6, which is clamped to _maxGain; a peak of
            // 0.5 asks for about 0.25, which is clamped up to 1, so seeding never attenuates.
            _gain = Mathf.Clamp(
                head > 0.0000001f ? Target / head : _maxGain,
                1f,
                _maxGain
            );
        }

        // Release only runs above this level, so in near-silence the gain is held instead of
        // climbing toward _maxGain and lifting the noise floor.
        const float AudibilityFloor = 0.000251f;
        float noise = Constants.Audio.MicNoiseAmplitude;
        float attackStep = _attackStep;
        float releaseStep = _releaseStep;
        for (int frame = 0, sample = 0; frame < frames; frame++)
        {
            float left = buffer[sample];
            // With one channel, right mirrors left and passes through the right-hand filter state,
            // but only left is written back.
            float right = width >= 2 ? buffer[sample + 1] : left;

            float floorLeft = NextNoise() * noise;
            float floorRight = NextNoise() * noise;
            left += floorLeft;
            // Mixing 0.8 of the left noise with 0.6 of fresh noise gives right the same noise
            // power as left, since 0.64 plus 0.36 is 1, while keeping the two floors partly
            // correlated.
            right += 0.8f * floorLeft + 0.6f * floorRight;

            left = _highPass.Left(left);
            right = _highPass.Right(right);
            left = _presence.Left(left);
            right = _presence.Right(right);
            left = _bandTwo.Left(_bandOne.Left(left));
            right = _bandTwo.Right(_bandOne.Right(right));

            float level = Mathf.Max(Mathf.Abs(left), Mathf.Abs(right));
            float wanted =
                level > 0.0000001f
                    ? Mathf.Min(_maxGain, Target / level)
                    : _maxGain;
            // Falling toward a lower wanted gain is smoothed and restarts the hold; the gain can
            // rise again only after the hold has counted down to zero.
            if (wanted < _gain)
            {
                _gain += (wanted - _gain) * attackStep;
                _hold = _holdSamples;
            }
            else if (_hold > 0)
            {
                _hold -= 1;
            }
            else if (level > AudibilityFloor)
            {
                // Release never passes the wanted gain or _maxGain, so it cannot overshoot the
                // target level.
                _gain = Mathf.Min(Mathf.Min(_gain * releaseStep, wanted), _maxGain);
            }

            left *= _gain;
            right *= _gain;

            // The limiter acts on the already-gained signal with its own attack, hold and release,
            // catching peaks above Ceiling that the slower gain lets through.
            float peak = Mathf.Max(Mathf.Abs(left), Mathf.Abs(right));
            float wantedLimit = peak > Ceiling ? Ceiling / peak : 1f;
            if (wantedLimit < _limit)
            {
                _limit += (wantedLimit - _limit) * _limitAttack;
                _limitHold = _limitHoldSamples;
            }
            else if (_limitHold > 0)
            {
                _limitHold -= 1;
            }
            else
            {
                // After the hold, the limit eases back toward 1 as a one-pole step rather than
                // jumping.
                _limit += (1f - _limit) * _limitRelease;
            }

            left *= _limit;
            right *= _limit;
            if (width >= 2)
            {
                float mid = 0.5f * (left + right);
                float side = 0.5f * (left - right);
                // _sideHistory is a one-pole low-pass of the side signal, so subtracting it keeps
                // only the higher side frequencies, which are then scaled by the width constant
                // while mid is unchanged.
                _sideHistory += _sideStep * (side - _sideHistory);
                float preserved = (side - _sideHistory) * Constants.Audio.MicStereoWidth;
                left = mid + preserved;
                right = mid - preserved;
            }

            buffer[sample] = SoftClip(left);
            if (width >= 2)
            {
                buffer[sample + 1] = SoftClip(right);
            }

            // Channels beyond the first two skip noise, filtering, gain and limiting and are only
            // soft-clipped.
            for (int channel = 2; channel < width; channel++)
            {
                buffer[sample + channel] = SoftClip(buffer[sample + channel]);
            }

            sample += width;
        }
    }

    private static float SoftClip(float sample)
    {
        const float Knee = 3f;
        // Clamping at the knee keeps the output within -1 to 1: a value of 3 gives 3 times 36 over
        // 108, exactly 1.
        float value = Mathf.Clamp(sample * Constants.Audio.MicClipDrive, -Knee, Knee);
        return value * (27f + value * value) / (27f + 9f * value * value);
    }

    /// <summary>Xorshift noise in <c>[-1, 1)</c>, scaled by the caller.</summary>
    private float NextNoise()
    {
        _noiseRng ^= _noiseRng << 13;
        _noiseRng ^= _noiseRng >> 17;
        _noiseRng ^= _noiseRng << 5;
        // The low 16 bits are mapped so that 0 gives -1 and 65535 gives about 0.99997.
        return (_noiseRng & 0xFFFFu) * (1f / 32768f) - 1f;
    }

    /// <summary>
    /// For example, 20 dB gives 10 and 6 dB gives about 2.
    /// </summary>
    private static float Decibels(float value)
        => Mathf.Pow(10f, value / 20f);

    /// <summary>Sets a unity-gain high-pass response.</summary>
    private void SetHighPass(Biquad filter, float frequency, float q)
    {
        // The shared terms are the normalised angular frequency and the bandwidth term derived
        // from q; Set divides every coefficient by a0.
        float omega = 2f * Mathf.PI * frequency / _sampleRate;
        float cosine = Mathf.Cos(omega);
        float alpha = Mathf.Sin(omega) / (2f * q);
        float b0 = (1f + cosine) * 0.5f;
        filter.Set(
            b0,
            -(1f + cosine),
            b0,
            1f + alpha,
            -2f * cosine,
            1f - alpha
        );
    }

    /// <summary>Sets a unity-gain low-pass response.</summary>
    private void SetLowPass(Biquad filter, float frequency, float q)
    {
        float omega = 2f * Mathf.PI * frequency / _sampleRate;
        float cosine = Mathf.Cos(omega);
        float alpha = Mathf.Sin(omega) / (2f * q);
        float b0 = (1f - cosine) * 0.5f;
        filter.Set(
            b0,
            1f - cosine,
            b0,
            1f + alpha,
            -2f * cosine,
            1f - alpha
        );
    }

    /// <summary>Sets a peaking voice-presence response.</summary>
    private void SetPeaking(
        Biquad filter,
        float frequency,
        float q,
        float gainDecibels
    )
    {
        // The /40 exponent gives the square root of the linear gain, so the response at the centre
        // frequency reaches gainDecibels.
        float amplitude = Mathf.Pow(10f, gainDecibels / 40f);
        float omega = 2f * Mathf.PI * frequency / _sampleRate;
        float cosine = Mathf.Cos(omega);
        float alpha = Mathf.Sin(omega) / (2f * q);
        filter.Set(
            1f + alpha * amplitude,
            -2f * cosine,
            1f - alpha * amplitude,
            1f + alpha / amplitude,
            -2f * cosine,
            1f - alpha / amplitude
        );
    }

    /// <summary>Track-local two-channel biquad state.</summary>
    private sealed class Biquad
    {
        private float _b0;
        private float _b1;
        private float _b2;
        private float _a1;
        private float _a2;

        /// <summary>Left-channel first delay.</summary>
        private float _leftOne;

        /// <summary>Left-channel second delay.</summary>
        private float _leftTwo;

        /// <summary>Right-channel first delay.</summary>
        private float _rightOne;

        /// <summary>Right-channel second delay.</summary>
        private float _rightTwo;

        /// <summary>Sets the coefficients, normalized by <paramref name="a0"/>.</summary>
        internal void Set(
            float b0,
            float b1,
            float b2,
            float a0,
            float a1,
            float a2
        )
        {
            // Dividing by a0 makes the leading feedback coefficient 1, so Left and Right never use
            // it.
            _b0 = b0 / a0;
            _b1 = b1 / a0;
            _b2 = b2 / a0;
            _a1 = a1 / a0;
            _a2 = a2 / a0;
        }

        internal float Left(float x)
        {
            // Transposed direct form II: the two delay values carry partial sums to later samples,
            // and each channel keeps its own pair so left and right do not mix.
            float y = (_b0 * x) + _leftOne;
            _leftOne = (_b1 * x) - (_a1 * y) + _leftTwo;
            _leftTwo = (_b2 * x) - (_a2 * y);
            return y;
        }

        internal float Right(float x)
        {
            float y = (_b0 * x) + _rightOne;
            _rightOne = (_b1 * x) - (_a1 * y) + _rightTwo;
            _rightTwo = (_b2 * x) - (_a2 * y);
            return y;
        }
    }
}
