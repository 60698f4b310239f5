/*
 * Copies each world one-shot the game plays onto a voice claimed from a ShadowVoicePool and keeps
 * steering that voice until the clip's remaining time runs out. MirrorAll logs every one-shot in
 * ShadowOneShotLog and fans it out to the instances in the static _attached list; Attach joins
 * that list and replays long one-shots already underway. SetContext must supply camera and
 * observer positions before Mirror accepts anything. ApplyGains is then called repeatedly to drop
 * expired or dead voices and refresh gain and cutoff for the rest, and Clear returns every voice
 * and detaches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Operator.Recording
{
    /// Replays the game's one-shots on the shadow's voices.
    ///
    /// Each copied sound follows its source for gain, pan and occlusion until the clip has played out.
    internal sealed class ShadowOneShotMirror
    {
        /// <summary>
        /// One claimed voice per copied one-shot, with what ApplyOne needs to keep steering it
        /// after Mirror returns.
        /// </summary>
        private sealed class Mirrored
        {
            public long Handle;
            public AudioSource Origin;
            public Transform OriginTransform;
            /// <summary>
            /// Where the source stood at claim time, used if its transform is destroyed while the
            /// copy still plays.
            /// </summary>
            public Vector3 FallbackPosition;
            public float VolumeScale = 1f;
            public int Channels = 1;
            public bool FollowsObserver;
            public OccludeAudio Occluder;
            public bool Occluded;
            /// <summary>
            /// Starting at the bypass value tells CutoffFor there is no previous cutoff, so the
            /// first target is taken outright instead of glided to.
            /// </summary>
            public float Cutoff = Constants.Audio.ShadowOccludeBypassCutoff;
            public float OccludeCheckAt;
            /// <summary>
            /// Absolute realtime after which ApplyGains releases the voice even if the pool still
            /// reports it live.
            /// </summary>
            public float ExpiresAt;
        }

        /// <summary>
        /// Shared by all instances; a mirror receives game one-shots only between Attach and
        /// Detach.
        /// </summary>
        private static readonly List<ShadowOneShotMirror> _attached = new List<ShadowOneShotMirror>();

        private readonly ShadowVoicePool _pool;
        private readonly List<Mirrored> _live = new List<Mirrored>();
        private Vector3 _cameraPosition;
        private Vector3 _cameraRight;
        private Vector3 _cameraUp;
        private Vector3 _cameraForward;
        private Vector3 _observerPosition;
        /// <summary>
        /// False until SetContext runs and again after Clear; Mirror ignores everything while it is
        /// false.
        /// </summary>
        private bool _ready;
        private int _mirrored;
        private int _outOfRange;

        internal ShadowOneShotMirror(ShadowVoicePool pool)
        {
            _pool = pool;
        }

        /// Called for every one-shot the game plays; hands it to each attached mirror.
        internal static void MirrorAll(AudioSource host, AudioClip clip, float volumeScale)
        {
            // The log is fed regardless of attached mirrors, so a mirror attached later can still
            // pick up a long one-shot already sounding.
            ShadowOneShotLog.Add(host, clip, volumeScale);
            for (int i = 0; i < _attached.Count; i++)
                _attached[i].Mirror(host, clip, volumeScale, 0f);
        }

        internal void Attach()
        {
            if (_attached.Contains(this))
                return;
            _attached.Add(this);
            // Replays logged one-shots at once from their elapsed point; if SetContext has not run
            // yet, Mirror drops them.
            ShadowOneShotLog.ResumeInto(this);
        }

        /// A sound already underway, read from the point it has reached.
        internal void Resume(AudioSource host, AudioClip clip, float volumeScale, float elapsed)
        {
            Mirror(host, clip, volumeScale, elapsed);
        }

        internal void Detach()
        {
            _attached.Remove(this);
        }

        internal void SetContext(Vector3 cameraPosition, Vector3 cameraRight, Vector3 cameraUp,
            Vector3 cameraForward, Vector3 observerPosition)
        {
            _cameraPosition = cameraPosition;
            _cameraRight = cameraRight;
            _cameraUp = cameraUp;
            _cameraForward = cameraForward;
            _observerPosition = observerPosition;
            _ready = true;
        }

        internal int TakeMirrored()
        {
            int count = _mirrored;
            _mirrored = 0;
            return count;
        }

        internal int TakeOutOfRange()
        {
            int count = _outOfRange;
            _outOfRange = 0;
            return count;
        }

        internal void Clear()
        {
            _ready = false;
            Detach();
            for (int i = 0; i < _live.Count; i++)
                _pool.Release(_live[i].Handle);
            _live.Clear();
        }

        private void Mirror(AudioSource host, AudioClip clip, float volumeScale, float elapsed)
        {
            if (!_ready || !_pool.Active || host == null || clip == null)
                return;
            // Sounds that are not in the world, or too far from the camera to be heard, are skipped.
            if (ShadowAudio.IsNonDiegetic(host))
                return;
            bool followsObserver = ShadowAudio.FollowsObserver(host);
            float cameraDistance = Vector3.Distance(host.transform.position, _cameraPosition);
            // Blend is sampled at the camera distance; a source fully 2D there that does not
            // follow the observer is dropped without counting as out of range.
            bool spatial = ShadowAudio.SpatialBlendAt(host, cameraDistance) > 0f;
            if (!spatial && !followsObserver)
                return;
            // Observer-following sounds skip the range check; others count as out of range beyond
            // either ShadowRadius or the source's own maxDistance.
            if (!followsObserver && spatial && (cameraDistance > Constants.Audio.ShadowRadius || cameraDistance > host.maxDistance))
            {
                _outOfRange++;
                return;
            }

            ShadowClipCache.Pcm pcm = ShadowClipCache.Get(clip);
            if (pcm == null)
                return;
            // Sources move their pitch constantly, so it is read at the moment of claiming rather than
            // cached. Held so the copy plays back out for as long as the original would have.
            float effectivePitch = Mathf.Abs(host.pitch) > 0.01f ? Mathf.Abs(host.pitch) : 1f;
            // Start frame in the clip: 1.5 s elapsed at 48000 Hz and pitch 1.2 gives 86400;
            // elapsed is clamped to the clip length first.
            double frame = Mathf.Clamp(elapsed, 0f, clip.length) * pcm.Frequency * effectivePitch;
            long handle = _pool.Claim(pcm, false, frame, ShadowAudio.RateFor(host, pcm));
            // A negative handle is treated as no voice: the sound is neither tracked nor counted.
            if (handle < 0)
                return;

            // The first occlusion check lands a random fraction of the interval ahead so copies
            // started together do not all linecast on one frame. Expiry: a 4 s clip resumed at 1.5
            // s with pitch 1.2 expires (2.5 / 1.2) + 1, about 3.1 s from now.
            var mirrored = new Mirrored
            {
                Handle = handle,
                Origin = host,
                OriginTransform = host.transform,
                FallbackPosition = host.transform.position,
                VolumeScale = volumeScale,
                Channels = pcm.Channels,
                FollowsObserver = followsObserver,
                Occluder = host.GetComponent<OccludeAudio>(),
                OccludeCheckAt = Time.realtimeSinceStartup + Random.value * Constants.Audio.ShadowOccludeCheckInterval,
                ExpiresAt = Time.realtimeSinceStartup + (clip.length - Mathf.Clamp(elapsed, 0f, clip.length)) / effectivePitch
                    + 1f
            };
            _live.Add(mirrored);
            // Applied at once so the voice has a gain and cutoff before the next ApplyGains.
            ApplyOne(mirrored);
            _mirrored++;
        }

        private float CutoffFor(Mirrored mirrored, AudioSource origin, Vector3 sourcePosition)
        {
            OccludeAudio occlude = mirrored.Occluder;
            if (occlude == null)
                return Constants.Audio.ShadowOccludeBypassCutoff;
            // An override set on the source's OccludeAudio wins.
            if (occlude.overridingLowPass)
                return occlude.lowPassOverride;

            float now = Time.realtimeSinceStartup;
            if (now >= mirrored.OccludeCheckAt)
            {
                mirrored.OccludeCheckAt = now + Constants.Audio.ShadowOccludeCheckInterval;
                // Linecast from source to camera on layer mask 256, ignoring triggers; the result
                // is reused until the next check, so occlusion can lag by up to one interval.
                mirrored.Occluded = Physics.Linecast(sourcePosition, _cameraPosition,
                    256, QueryTriggerInteraction.Ignore);
            }

            float target = Constants.Audio.ShadowOccludeOpenCutoff;
            if (mirrored.Occluded)
            {
                float range = Mathf.Max(1f, origin.maxDistance);
                float distance = Mathf.Max(0.01f, Vector3.Distance(sourcePosition, _cameraPosition));
                // Cutoff falls as distance grows relative to half the range: maxDistance 40 and
                // distance 10 give 10 / 20 = 0.5, so ShadowOccludeScale times 2, then clamped.
                target = Mathf.Clamp(Constants.Audio.ShadowOccludeScale / (distance / (range * 0.5f)),
                    Constants.Audio.ShadowOccludeMinCutoff, Constants.Audio.ShadowOccludeMaxCutoff);
            }
            // After the first target, the cutoff eases toward it by deltaTime times
            // ShadowOccludeGlide per call rather than jumping.
            mirrored.Cutoff = mirrored.Cutoff >= Constants.Audio.ShadowOccludeBypassCutoff
                ? target : Mathf.Lerp(mirrored.Cutoff, target, Time.deltaTime * Constants.Audio.ShadowOccludeGlide);
            return mirrored.Cutoff;
        }

        internal void ApplyGains()
        {
            float now = Time.realtimeSinceStartup;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Mirrored mirrored = _live[i];
                if (now >= mirrored.ExpiresAt || !_pool.IsLive(mirrored.Handle))
                {
                    _pool.Release(mirrored.Handle);
                    _live.RemoveAt(i);
                    continue;
                }
                ApplyOne(mirrored);
            }
        }

        private void ApplyOne(Mirrored mirrored)
        {
            AudioSource origin = mirrored.Origin;
            if (origin == null)
            {
                // A destroyed source silences its copy, but the voice stays claimed until it
                // expires or the pool drops it.
                _pool.SetGain(mirrored.Handle, 0f, 0f, 0f);
                return;
            }
            Vector3 sourcePosition = mirrored.OriginTransform != null
                ? mirrored.OriginTransform.position : mirrored.FallbackPosition;
            // Gains are taken against the observer for observer-following sounds and the camera
            // otherwise, then scaled by the one-shot's own volumeScale.
            Vector3 reference = mirrored.FollowsObserver ? _observerPosition : _cameraPosition;

            ShadowAudio.GetGains(origin, sourcePosition, reference,
                _cameraRight, _cameraForward, origin.volume, mirrored.Channels, -1f,
                out float flat, out float left, out float right, -1f);
            float volumeScale = mirrored.VolumeScale;
            _pool.SetGain(mirrored.Handle, flat * volumeScale, left * volumeScale, right * volumeScale);
            _pool.SetCutoff(mirrored.Handle, CutoffFor(mirrored, origin, sourcePosition));
        }
    }
}
