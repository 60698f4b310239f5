using UnityEngine;

namespace Operator.Cassette
{
    /// <summary>Gain stage with a peak limiter that lets playback play louder. It applies a
    /// 2.5x gain. A peak envelope follower with about 150 ms release is shared across all
    /// channels, so the stereo image is kept. It pulls the gain back once the boosted peak
    /// passes 0.89 (about -1 dBFS).</summary>
    internal sealed class PlaybackGain : MonoBehaviour
    {
        private float _envelope;
        private float _release;

        private void Awake()
        {
            // per-sample decay: with no new peaks the envelope falls to about 37% (1/e) of its
            // value after LimiterRelease seconds.
            _release = Mathf.Exp(-1f / (Constants.Television.LimiterRelease * AudioSettings.outputSampleRate));
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            const float Gain = 2.5f;
            const float Ceiling = 0.89f;

            for (int f = 0; f < data.Length; f += channels)
            {
                float peak = 0f;
                for (int c = 0; c < channels; c++)
                {
                    peak = Mathf.Max(peak, Mathf.Abs(data[f + c] * Gain));
                }

                // instant attack, smoothed release, so a transient is caught on the frame it
                // arrives.
                _envelope = peak > _envelope ? peak : _envelope * _release + peak * (1f - _release);
                // on attack this lands the boosted peak on the ceiling: a raw 0.8 boosts to 2.0
                // and gets 2.5 * 0.89 / 2.0 = 1.1125, giving 0.89.
                float duck = _envelope > Ceiling ? Gain * Ceiling / _envelope : Gain;
                for (int c = 0; c < channels; c++)
                {
                    data[f + c] *= duck;
                }
            }
        }
    }
}
