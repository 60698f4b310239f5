using System.Collections.Generic;
using UnityEngine;

namespace Operator.Recording
{
    /// Clip samples held in memory: a copy made once from the loaded clip, served from RAM afterwards.
    /// Clips that cannot be copied are remembered so they are not tried again.
    internal static class ShadowClipCache
    {
        /// <summary>
        /// One clip's copied samples. Samples holds Frames × Channels floats interleaved, so a
        /// stereo clip of 48000 frames holds 96000 floats, counted as 384000 bytes in Bytes.
        /// </summary>
        internal sealed class Pcm
        {
            /// Interleaved samples, cut to exactly the clip's extent.
            public float[] Samples;
            public int Channels;
            public int Frequency;
            public int Frames;
            public float LastUsed;
            /// True once the shadow player is being fed straight off this buffer.
            public bool LiveFilled;
            /// <summary>
            /// Realtime before which RefreshLive leaves this entry alone. Zero means the next call
            /// reads.
            /// </summary>
            public float RefreshAt;
            /// The buffer the samples would swap with, so re-reading the clip never allocates.
            public float[] Spare;
        }

        /// <summary>
        /// A live entry is re-read from its clip at most once every 0.4 seconds.
        /// </summary>
        private const float RefreshInterval = 0.4f;

        private static readonly Dictionary<AudioClip, Pcm> _entries = new Dictionary<AudioClip, Pcm>();
        /// <summary>
        /// Counts failed reads per clip that were not caused by loading. It is cleared when the
        /// clip is finally copied.
        /// </summary>
        private static readonly Dictionary<AudioClip, int> _attempts = new Dictionary<AudioClip, int>();
        /// <summary>
        /// Clips never tried again until Prune empties this set.
        /// </summary>
        private static readonly HashSet<AudioClip> _unusable = new HashSet<AudioClip>();

        /// <summary>
        /// Reset at the start of every Get, so it describes only the latest call. A cache hit
        /// leaves it empty.
        /// </summary>
        internal static string LastReason { get; private set; } = string.Empty;
        private static long _bytes;
        /// <summary>
        /// Set only by the most recent Build. Get reads it straight after Build to tell loading
        /// apart from a real failure.
        /// </summary>
        private static bool _stillLoading;

        internal static long Bytes => _bytes;
        internal static int Count => _entries.Count;

        /// <summary>
        /// Returns null for a null clip, a clip marked unusable, or a failed copy, with LastReason
        /// saying which.
        /// </summary>
        internal static Pcm Get(AudioClip clip)
        {
            LastReason = string.Empty;
            if (clip == null)
            {
                LastReason = "no clip";
                return null;
            }
            if (_entries.TryGetValue(clip, out Pcm pcm))
            {
                // Touching LastUsed keeps a clip in use from being the first one MakeRoomFor
                // evicts.
                pcm.LastUsed = Time.realtimeSinceStartup;
                return pcm;
            }
            if (_unusable.Contains(clip))
            {
                LastReason = "the clip cannot be copied";
                return null;
            }

            Pcm built = Build(clip);
            if (built != null)
            {
                built.LastUsed = Time.realtimeSinceStartup;
                _entries[clip] = built;
                _attempts.Remove(clip);
                // The budget counts Samples only, at four bytes per float, matching what Evict
                // subtracts.
                _bytes += built.Samples.Length * sizeof(float);
                return built;
            }
            // A clip that is still loading is not counted as an attempt, so it can be asked for
            // again on the next call.
            if (_stillLoading)
                return null;

            // A clip that keeps refusing to hand over its samples is given up on after a few tries.
            _attempts.TryGetValue(clip, out int attempts);
            _attempts[clip] = attempts + 1;
            // After ShadowClipReadAttempts failures in a row the clip stays refused until Prune
            // clears the set.
            if (attempts + 1 >= Constants.Audio.ShadowClipReadAttempts)
                _unusable.Add(clip);
            return null;
        }

        /// Marks the entry as being refreshed from its clip while it plays.
        internal static void MarkLiveFilled(Pcm pcm)
        {
            // Marking twice keeps the pending RefreshAt, so calling this every frame does not
            // force a read every frame.
            if (pcm.LiveFilled)
                return;
            pcm.LiveFilled = true;
            pcm.RefreshAt = 0f; // read again the moment this clip comes up
        }

        /// Re-reads a live clip into the spare buffer now and then and swaps the two.
        internal static void RefreshLive(AudioClip clip, Pcm pcm)
        {
            if (clip == null || pcm == null || !pcm.LiveFilled)
                return;
            float now = Time.realtimeSinceStartup;
            if (now < pcm.RefreshAt)
                return;
            // The next time is set before the read, so a read that fails waits a full interval
            // before trying again.
            pcm.RefreshAt = now + RefreshInterval;
            float[] fresh = pcm.Spare ??= new float[pcm.Samples.Length];
            // Reads only into a spare of the same length as Samples. Any other length means no
            // refresh happens.
            if (fresh.Length != pcm.Samples.Length)
                return;
            try
            {
                // A false result keeps the current samples and leaves LiveFilled set, so the read
                // is tried again after the interval.
                if (!clip.GetData(fresh, 0))
                    return;
            }
            catch
            {
                pcm.LiveFilled = false; // the clip went away; keep the last copy
                return;
            }
            // The old buffer becomes the next spare, so steady refreshing never allocates.
            pcm.Spare = pcm.Samples;
            pcm.Samples = fresh;
        }

        /// <summary>
        /// Every null return sets LastReason. Streaming and compressed clips are marked unusable at
        /// once and are never copied.
        /// </summary>
        internal static Pcm Build(AudioClip clip)
        {
            // Cleared first so a loading result from an earlier call cannot leak into this one.
            _stillLoading = false;
            if (clip.loadType == AudioClipLoadType.Streaming || clip.loadType == AudioClipLoadType.CompressedInMemory)
            {
                LastReason = "this kind of clip cannot be copied";
                _unusable.Add(clip);
                return null;
            }
            if (clip.loadState == AudioDataLoadState.Loading)
            {
                LastReason = "clip data is still loading";
                _stillLoading = true;
                return null;
            }

            int frames = clip.samples;
            // At least one channel, so the size and the interleaving never work with zero.
            int channels = Mathf.Max(1, clip.channels);
            if (frames <= 0)
            {
                LastReason = "the clip is empty";
                return null;
            }
            // Worked out in long before the budget check. Ten minutes of 48 kHz stereo is
            // 28,800,000 × 2 × 4 = 230,400,000 bytes, which is over the budget and refused.
            long needed = (long)frames * channels * sizeof(float);
            // Room is made before the read. A read that then fails still leaves those evictions in
            // place.
            if (!MakeRoomFor(needed))
            {
                LastReason = "the clip is too large to copy";
                return null;
            }

            // Within budget this is at most about 50 million floats, so the int product cannot
            // overflow.
            var samples = new float[frames * channels];
            // In the returned entry the frequency falls back to the output rate when the clip
            // reports zero or less.
            if (clip.GetData(samples, 0))
                return new Pcm
                {
                    Samples = samples,
                    Channels = channels,
                    Frequency = clip.frequency > 0 ? clip.frequency : AudioSettings.outputSampleRate,
                    Frames = frames
                };

            // An unloaded clip is asked to load and reported as loading, so Get does not count it
            // as a failed attempt.
            if (clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
                LastReason = "clip data is still loading";
                _stillLoading = true;
            }
            else
                LastReason = "the game refused to hand over the clip";
            return null;
        }

        /// Evicts the least recently used clips until the new one fits the budget.
        private static bool MakeRoomFor(long needed)
        {
            const long limit = 192L * 1024 * 1024;
            if (needed > limit)
                return false;
            // Each pass scans every entry for the smallest LastUsed and evicts one entry.
            while (_bytes + needed > limit && _entries.Count > 0)
            {
                AudioClip oldest = null;
                float time = float.MaxValue;
                foreach (var item in _entries)
                {
                    if (item.Value.LastUsed < time)
                    {
                        time = item.Value.LastUsed;
                        oldest = item.Key;
                    }
                }
                // A destroyed clip key compares equal to null under Unity's operator. That ends
                // the loop with a refusal, and Prune removes such keys.
                if (oldest == null)
                    return false;
                Evict(oldest);
            }
            // The loop can also stop with the cache empty, so the fit is checked again here.
            return _bytes + needed <= limit;
        }

        private static void Evict(AudioClip clip)
        {
            if (!_entries.TryGetValue(clip, out Pcm pcm))
                return;
            _bytes -= pcm.Samples.Length * sizeof(float);
            pcm.Spare = null; // let go of the old buffer with it
            _entries.Remove(clip);
            // Held at zero so the total never goes negative.
            if (_bytes < 0) _bytes = 0;
        }

        /// Drops clips that were destroyed and forgets past refusals.
        internal static void Prune()
        {
            // Keys are gathered first because the dictionary cannot change while it is being
            // enumerated.
            var gone = new List<AudioClip>();
            foreach (var item in _entries)
                if (item.Key == null)
                    gone.Add(item.Key);
            for (int i = 0; i < gone.Count; i++)
                Evict(gone[i]);
            // Every refused clip gets fresh attempts after a prune. Streaming and compressed clips
            // are marked unusable again on their next Build.
            _attempts.Clear();
            _unusable.Clear();
        }
    }

    /// Each source's custom curves, read once in a while rather than once per sound.
    internal static class ShadowCurveCache
    {
        /// <summary>
        /// IsVoicePlayback is read only when the entry is created and is never refreshed.
        /// </summary>
        internal sealed class Entry
        {
            public AnimationCurve Rolloff;
            public AnimationCurve Blend;
            public AnimationCurve Spread;
            public bool IsVoicePlayback;
            public float RefreshAt;
        }

        private static readonly Dictionary<AudioSource, Entry> _entries = new Dictionary<AudioSource, Entry>();
        private static readonly List<AudioSource> _dead = new List<AudioSource>();

        /// Curves rarely change and each read hands back a fresh copy, so they are re-read every five to
        /// ten seconds, staggered so the sources do not all refresh together.
        private static float NextInterval() =>
            Constants.Audio.ShadowCurveRefreshInterval * UnityEngine.Random.Range(1f, 2f);

        /// <summary>
        /// The first call reads all three curves. Later calls return the same Entry, updated in
        /// place once RefreshAt passes, so callers holding it see the new curves.
        /// </summary>
        internal static Entry For(AudioSource source)
        {
            float now = Time.realtimeSinceStartup;
            if (_entries.TryGetValue(source, out Entry entry))
            {
                if (now < entry.RefreshAt)
                    return entry;
                entry.Rolloff = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                entry.Blend = source.GetCustomCurve(AudioSourceCurveType.SpatialBlend);
                entry.Spread = source.GetCustomCurve(AudioSourceCurveType.Spread);
                entry.RefreshAt = now + NextInterval();
                return entry;
            }
            var fresh = new Entry
            {
                Rolloff = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff),
                Blend = source.GetCustomCurve(AudioSourceCurveType.SpatialBlend),
                Spread = source.GetCustomCurve(AudioSourceCurveType.Spread),
                IsVoicePlayback = source.GetComponent<Dissonance.Audio.Playback.SamplePlaybackComponent>() != null,
                RefreshAt = now + NextInterval()
            };
            _entries[source] = fresh;
            return fresh;

        }

        /// Forgets sources that were destroyed.
        internal static void Prune()
        {
            // The list is reused to avoid allocating on each prune, and cleared afterwards so it
            // keeps no destroyed sources.
            _dead.Clear();
            foreach (var item in _entries)
                if (item.Key == null)
                    _dead.Add(item.Key);
            for (int i = 0; i < _dead.Count; i++)
                _entries.Remove(_dead[i]);
            _dead.Clear();
        }
    }

    internal static class ShadowDebug
    {
        internal const bool Enabled = false;

        /// <summary>
        /// Calls to this method are dropped at compile time unless DEBUG is defined, and their
        /// arguments are then not evaluated.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void LogOneShot(string sourceName, string clipName, string decision)
        {
        }

        internal static bool DueForCensus() => false;

        [System.Diagnostics.Conditional("DEBUG")]
        internal static void WriteCensus(AudioSource[] sources, Vector3 camera, Vector3 observer, List<string> decisions)
        {
        }
    }
}
