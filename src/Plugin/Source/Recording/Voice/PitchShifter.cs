using System;

namespace Operator.Recording.Voice;

/// <summary>
/// Two-head pitch shifter: each output sample is the sum of two delay taps
/// reading different parts of a ring buffer, each crossfaded with a sine
/// window so that a tap is silent where its delay wraps around. The delay
/// drifts at the pitch-shift rate, which moves the pitch.
/// </summary>
internal sealed class PitchShifter
{
    private const int RingSize = 2048;
    private const float HalfN = RingSize / 2f;   // the delay between the two taps

    private float[][] _rings = Array.Empty<float[]>();
    private int _channels;
    private int _write;
    private float _delay = HalfN;

    /// <summary>Audio thread only. No allocation once warm.</summary>
    public void Process(float[] buffer, int channels, float pitchRatio)
    {
        if (channels <= 0 || buffer.Length < channels) return;
        // No pitch change: keep the ring filled and leave the sound alone.
        if (Math.Abs(pitchRatio - 1f) < 0.0001f)
        {
            WriteThrough(buffer, channels);
            return;
        }

        InitChannels(channels);
        var frames = buffer.Length / channels;

        for (var f = 0; f < frames; f++)
        {
            var o = f * channels;
            for (var c = 0; c < channels; c++) _rings[c][_write] = buffer[o + c];

            // Two taps, HalfN samples of delay apart, crossfaded between.
            float w1 = MathF.Sin(MathF.PI * (_delay / RingSize));
            float d2 = _delay + HalfN; if (d2 >= RingSize) d2 -= RingSize;
            float w2 = MathF.Sin(MathF.PI * (d2 / RingSize));
            // Read positions may be negative or past the ring; Tap wraps them.
            float read1 = _write - _delay;
            float read2 = read1 - HalfN;

            for (var c = 0; c < channels; c++)
            {
                buffer[o + c] = Tap(_rings[c], read1) * w1 + Tap(_rings[c], read2) * w2;
            }

            // Drift _delay so both taps walk through the buffer at the
            // pitch-shift rate; wrap keeps _delay in [0, RingSize).
            _delay += 1f - pitchRatio;
            // A single wrap is enough only while |1 - pitchRatio| stays below RingSize.
            if (_delay >= RingSize) _delay -= RingSize;
            if (_delay < 0f) _delay += RingSize;

            _write++;
            if (_write >= RingSize) _write = 0;
        }
    }

    /// <summary>
    /// Fills the ring without touching the buffer, so a later pitch change
    /// starts from recent sound.
    /// </summary>
    private void WriteThrough(float[] buffer, int channels)
    {
        InitChannels(channels);
        var frames = buffer.Length / channels;
        for (var f = 0; f < frames; f++)
        {
            var o = f * channels;
            for (var c = 0; c < channels; c++) _rings[c][_write] = buffer[o + c];
            _write++;
            if (_write >= RingSize) _write = 0;
        }

        _delay = HalfN;   // the next pitch change starts with the taps apart
    }

    private static float Tap(float[] ring, float readPos)
    {
        while (readPos < 0) readPos += RingSize;
        while (readPos >= RingSize) readPos -= RingSize;
        var i = (int)readPos;
        // Interpolation between the last slot and the first wraps around to index 0.
        var next = i + 1; if (next >= RingSize) next = 0;
        var frac = readPos - i;
        return ring[i] + (ring[next] - ring[i]) * frac;
    }

    private void InitChannels(int channels)
    {
        // Allocates only when the channel count changes; that also clears the rings and resets
        // both positions.
        if (_channels == channels && _rings.Length == channels) return;
        _rings = new float[channels][];
        for (var i = 0; i < channels; i++) _rings[i] = new float[RingSize];
        _channels = channels;
        _write = 0;
        _delay = HalfN;
    }
}
