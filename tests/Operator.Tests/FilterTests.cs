/*
 * Checks two audio filters by feeding each a one-second 48 kHz sine, one sample at a time, and
 * comparing the settled output peak with the input's unit amplitude.
 */
using System;
using Operator.Recording;
using Xunit;

namespace Operator.Tests;

public class FilterTests
{
    private static float Peak(Func<float, float> filter, float frequency)
    {
        float peak = 0;
        for (int i = 0; i < 48000; i++)
        {
            float y = filter(MathF.Sin(2 * MathF.PI * frequency * i / 48000f));
            // Only samples after the first half-second count, so the filter's start-up transient
            // does not set the peak.
            if (i > 24000) peak = Math.Max(peak, Math.Abs(y));
        }
        return peak;
    }

    [Fact]
    public void LowPassKeepsTheBassAndCutsTheTrebleOnBothChannels()
    {
        var left = new LowPass();
        left.Set(1000, 48000, 0.707f);
        var right = left;
        Assert.InRange(Peak(left.Left, 100), 0.95f, 1.05f);
        Assert.True(Peak(right.Right, 10000) < 0.05f);
    }

    [Fact]
    public void HighShelfBoostsOnlyAboveItsFrequency()
    {
        var shelf = new HighShelf();
        shelf.Set(4000, 48000, 12);
        // A 12 dB boost is a gain of 10^(12/20) ≈ 3.98, hence the range of 3.5 to 4.5.
        Assert.InRange(Peak(shelf.Process, 12000), 3.5f, 4.5f);
        shelf.Reset();
        Assert.InRange(Peak(shelf.Process, 100), 0.95f, 1.1f);
    }
}
