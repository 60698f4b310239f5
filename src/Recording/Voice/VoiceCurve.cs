/*
 * Returns a voice rolloff level at a given distance. It uses the given AudioSource's curve if it
 * has one, otherwise the Dissonance playback prefab's AudioSource, otherwise a built-in fallback
 * curve. Once the prefab lookup succeeds it is cached; while it keeps failing it is retried at
 * most every five seconds of real time.
 */
using Dissonance;
using UnityEngine;

namespace Operator.Recording.Voice
{
    internal static class VoiceCurve
    {
        private static AudioSource? _prefab;
        private static float _retryAt;

        /// <summary>
        /// Evaluated at meters / 50 clamped to 0..1, so 25 m reads the curve at 0.5 and anything
        /// past 50 m reads it at 1.
        /// </summary>
        private static readonly AnimationCurve Fallback = new AnimationCurve(new[]
        {
            new Keyframe(0.15789473f, 1f, 0f, 0f),
            new Keyframe(0.39042088f, 0.81336546f, -1.8420166f, -1.8420166f),
            new Keyframe(0.6216507f, 0.19900563f, -1.1875f, -1.1875f),
            new Keyframe(1f, 0f, -0.21433946f, -0.21433946f),
        });

        internal static float At(AudioSource? source, float meters)
        {
            // A given source without a usable curve goes straight to the fallback, not to the
            // prefab.
            AudioSource? candidate = source != null ? source : GetPrefab();
            if (candidate != null && HasCurve(candidate))
            {
                return ShadowAudio.RolloffAt(candidate, meters);
            }

            return Fallback.Evaluate(Mathf.Clamp01(meters / 50f));
        }

        /// <summary>
        /// Any rolloff mode other than Custom counts as having a curve. A Custom mode needs a
        /// cached curve with at least two keys.
        /// </summary>
        private static bool HasCurve(AudioSource source)
        {
            if (source.rolloffMode != AudioRolloffMode.Custom)
            {
                return true;
            }
            AnimationCurve? curve = ShadowCurveCache.For(source).Rolloff;
            return curve != null && curve.length > 1;
        }

        private static AudioSource? GetPrefab()
        {
            if (_prefab != null)
            {
                return _prefab;
            }
            float now = Time.realtimeSinceStartup;
            if (now < _retryAt)
            {
                return null;
            }
            // Set before the lookup, so both exceptions and misses wait five seconds before the
            // next try.
            _retryAt = now + 5f;
            try
            {
                DissonanceComms comms = StartOfRound.Instance.voiceChatModule;
                GameObject? go = comms != null ? comms.PlaybackPrefab : null;
                AudioSource? candidate = go != null ? go.GetComponentInChildren<AudioSource>(true) : null;
                if (candidate == null || !HasCurve(candidate))
                {
                    return null;
                }
                _prefab = candidate;
                return candidate;
            }
            catch (System.Exception)
            {
                // Any exception during the lookup counts as a miss.
                return null;
            }
        }
    }
}
