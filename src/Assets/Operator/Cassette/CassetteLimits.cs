using UnityEngine;

namespace Operator.Cassette;

/// <summary>
/// Upper bounds on values that travel over the network or come back from the
/// save file, so a modified client can't send absurd values.
/// </summary>
internal static class CassetteLimits
{
    /// <summary>
    /// Upper bound on a cassette's scrap value, derived from the configured
    /// flat base value and the bounty sum with a generous multiplier of 3.4,
    /// doubled for safety and capped at 250,000.
    /// </summary>
    internal static int GetMaxValue()
    {
        // A negative bounty sum is treated as 0, so it can't pull the ceiling below the base
        // value.
        float bountySum = Mathf.Max(0, CassetteBountyConfig.SumBounties());
        float mulMax = 3.4f;
        // With a FlatBaseValue of 100, a bounty sum of 50 and a MaxDanger of 2, expected is 100 +
        // 50 × 2 × 3.4 = 440 before headroom.
        float expected = VideoCameraConfig.FlatBaseValue.Value + bountySum * Constants.Bounty.MaxDanger * mulMax;
        int ceiling = Mathf.CeilToInt(expected * Constants.Bounty.ValueCeilingHeadroom);
        // Never below 1, even when the config drives expected to 0 or below.
        return Mathf.Clamp(ceiling, 1, Constants.Bounty.MaxValue);
    }

    /// <summary>
    /// Clamps a wire-arriving value to <see cref="GetMaxValue"/>. Logs a warning
    /// only when the difference is large, not rounding drift from a slightly
    /// different client config.
    /// </summary>
    internal static int ClampValue(int value, ulong sender, string what)
    {
        int max = GetMaxValue();
        int clamped = Mathf.Clamp(value, 1, max);
        // Values of 0 or below are raised to 1 without a log line.
        if (clamped != value && value > 0)
        {
            // A client computing a few units more than the host's own ceiling
            // isn't worth a line at default log level. Only overshoots above
            // 1% of what we'd accept go to LogWarning.
            int overshoot = value - clamped;
            // With a clamped value of 5,000, the threshold is 50: 5,040 logs at debug level and
            // 5,100 as a warning. Small ceilings still get a threshold of 1.
            int warnThreshold = Mathf.Max(1, clamped / 100);
            if (overshoot <= warnThreshold)
            {
                Plugin.Log.LogDebug($"{what} from client {sender} trimmed from {value} to {clamped}.");
            }
            else
            {
                Plugin.Log.LogWarning($"{what} from client {sender} clamped from {value} to {clamped}.");
            }
        }
        return clamped;
    }

    /// <summary>
    /// Clamps a value read back out of the save file. Looser than the wire
    /// clamp, since the formula-derived ceiling depends on the current config
    /// and could clip a real stored value.
    /// </summary>
    internal static int ClampStoredValue(int value)
    {
        // The floor is 0 here, not 1 as on the wire, so a stored 0 survives.
        return Mathf.Clamp(value, 0, Constants.Bounty.MaxValue);
    }

    /// <summary>Ceiling on recorded length: an hour plus a few seconds.</summary>
    internal static float ClampDuration(float duration, ulong sender)
    {
        // 3,604 seconds.
        const float maxDuration = 60f * 60f + 4f;
        // Mathf.Clamp passes NaN through, since every comparison with it is false, so NaN and
        // infinity are caught first and become 0 without a log line.
        if (float.IsNaN(duration) || float.IsInfinity(duration))
        {
            return 0;
        }
        float clamped = Mathf.Clamp(duration, 0, maxDuration);
        if (!Mathf.Approximately(clamped, duration))
        {
            Plugin.Log.LogWarning($"Cassette duration from client {sender} clamped from {duration:0}s to {clamped:0}s.");
        }
        return clamped;
    }

    /// <summary>
    /// Rejects a spawn position that could not be real: NaN or infinite, or
    /// more than 8 units from the origin.
    /// </summary>
    internal static bool IsSaneSpawn(Vector3 position, Vector3 origin)
    {
        if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)) return false;
        if (float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsInfinity(position.z)) return false;
        // Squared distance against the squared limit avoids a square root.
        return (position - origin).sqrMagnitude <= Constants.Camera.MaxEjectDistance * Constants.Camera.MaxEjectDistance;
    }
}
