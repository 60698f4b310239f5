using System.Collections.Generic;
using UnityEngine;

namespace Operator.Recording
{
    /// The one-shots sounding when recording begins.
    ///
    /// Longer one-shots are remembered for as long as they play, so a recording that starts partway
    /// through one picks it up from the point it has reached.
    internal static class ShadowOneShotLog
    {
        /// <summary>
        /// StartedAt is realtime, measured on the same clock as ResumeInto.
        /// </summary>
        private sealed class Entry
        {
            public AudioSource Source;
            public AudioClip Clip;
            public float VolumeScale;
            public float StartedAt;
        }

        private static readonly List<Entry> _recent = new List<Entry>();

        internal static void Add(AudioSource host, AudioClip clip, float volumeScale)
        {
            if (host == null || clip == null)
                return;
            // Clips shorter than three seconds are not remembered.
            if (clip.length < Constants.Audio.ShadowMinResumeLength)
                return;
            // Pruning on each add keeps the list to sounds that are still playing.
            Prune();
            _recent.Add(new Entry { Source = host, Clip = clip, VolumeScale = volumeScale, StartedAt = Time.realtimeSinceStartup });
        }

        /// Only as far through each clip as it has actually sounded; anything that finished before
        /// recording began is skipped.
        internal static void ResumeInto(ShadowOneShotMirror mirror)
        {
            Prune();
            for (int i = 0; i < _recent.Count; i++)
            {
                Entry entry = _recent[i];
                if (entry.Source == null)
                    continue;
                // Elapsed is real time against the clip's unpitched length. A five-second clip
                // started two seconds ago resumes at two seconds.
                float elapsed = Time.realtimeSinceStartup - entry.StartedAt;
                if (elapsed <= 0f || elapsed >= entry.Clip.length)
                    continue;
                mirror.Resume(entry.Source, entry.Clip, entry.VolumeScale, elapsed);
            }
        }

        private static void Prune()
        {
            float now = Time.realtimeSinceStartup;
            for (int i = _recent.Count - 1; i >= 0; i--)
            {
                Entry entry = _recent[i];
                // A destroyed source or clip compares equal to null and is dropped here too.
                if (entry.Source == null || entry.Clip == null || now - entry.StartedAt >= entry.Clip.length)
                    _recent.RemoveAt(i);
            }
        }
    }
}
