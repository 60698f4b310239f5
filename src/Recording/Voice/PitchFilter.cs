/*
 * A Unity audio filter that pitch-shifts its GameObject's audio stream with a PitchShifter, using
 * the last ratio passed to SetRatio. Until Configure is called, audio passes through untouched.
 */
using UnityEngine;

namespace Operator.Recording.Voice
{
    internal sealed class PitchFilter : MonoBehaviour
    {
        private PitchShifter? _shifter;
        private float _ratio = 1f;

        public void Configure()
        {
            _shifter = new PitchShifter();
        }

        public void SetRatio(float ratio)
        {
            _ratio = ratio;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            _shifter?.Process(data, channels, _ratio);
        }
    }
}
