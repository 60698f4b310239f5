using System;

namespace Operator.Recording.Voice;

/// <summary>
/// Microphone samples at the device's rate, handed out at the output's.
/// Interpolation is linear between each input sample and the one before it;
/// the position and the last sample carry over from one call to the next.
/// </summary>
internal sealed class MicResampler
{
    private double _pos;
    private float _prev;

    public int Process(float[] src, int offset, int count, int srcRate, int dstRate, float[] dst)
    {
        // count is at least 1 from here on, so the last sample read below always exists.
        if (count <= 0) return 0;
        if (srcRate == dstRate)
        {
            Array.Copy(src, offset, dst, 0, count);
            _prev = src[offset + count - 1];
            _pos = 0;
            return count;
        }

        var step = (double)srcRate / dstRate;
        var n = 0;
        while (true)
        {
            var i = (int)Math.Floor(_pos);
            var i1 = i + 1;
            // Index 0 is the carried-over sample and src[offset + k] is index k + 1. The loop
            // stops once the next point lies past this block.
            if (i1 > count) break;
            float a = i == 0 ? _prev : src[offset + i - 1];
            float b = i1 == 0 ? _prev : src[offset + i1 - 1];
            var frac = (float)(_pos - i);
            if (n >= dst.Length) break;
            dst[n++] = a + (b - a) * frac;
            _pos += step;
        }

        // The position is rebased onto the next block. For example, from 44100 to 48000 the step
        // is 0.91875, so 480 input samples give about 522 outputs.
        _pos -= count;
        _prev = src[offset + count - 1];
        return n;
    }
}
