using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;
using Operator.Compat;
using ClipCache = Operator.Recording.ShadowClipCache.Pcm;

namespace Operator.Recording
{
    // Finds the sounds the game is playing near the camera and gives each one a
    // copy of itself that is heard from the camera instead of the player.
    internal sealed class ShadowAudio
    {
        /// <summary>
        /// Each shadow owns one pool voice, and every path that removes a shadow must release its
        /// handle first.
        /// </summary>
        private readonly List<Shadow> _shadows = new List<Shadow>();
        private readonly List<AudioSource> _candidates = new List<AudioSource>();
        private readonly List<string> _decisions = new List<string>();
        private float _nextScan;
        private float _nextReport;
        /// <summary>
        /// This starts at -1, so the first Report always logs.
        /// </summary>
        private int _reportedCount = -1;

        // Whether the camera and the player are inside, and where the player is.
        private bool _cameraInside;
        private bool _observerInside;
        private Vector3 _observerPosition;
        private readonly ShadowOneShotMirror _mirror;

        // The camera's own root, so its own sounds can be told apart.
        internal Transform OwnRoot { get; set; }

        internal ShadowVoicePool Pool { get; } = new ShadowVoicePool();

        internal ShadowAudio()
        {
            _mirror = new ShadowOneShotMirror(Pool);
        }

        internal void Begin()
        {
            // The pool is opened before the mirror attaches, because the mirror was built on this
            // pool.
            Pool.Open();
            _mirror.Attach();
        }

        internal void SetContext(Vector3 cameraPosition, Vector3 cameraRight, Vector3 cameraUp, Vector3 cameraForward, Vector3 observerPosition)
        {
            _mirror.SetContext(cameraPosition, cameraRight, cameraUp, cameraForward, observerPosition);
        }

        // Runs on the main thread, once a frame, while the camera is live. A zero
        // weight skips the scan for new sounds but keeps the ones already on the
        // camera up to date.
        internal void Update(Transform camera, Vector3 observer, float weight, bool cameraInside, bool observerInside)
        {
            _cameraInside = cameraInside;
            _observerInside = observerInside;
            _observerPosition = observer;
            // Without a camera, every voice is released, but the inside flags and observer
            // position are still updated.
            if (camera == null)
            {
                Clear();
                return;
            }

            // Pruning runs before the scan, so freed slots count toward ShadowMaxSources, and
            // AlreadyShadowed and AlreadyHeld see the current list.
            PruneDeadShadows();
            bool immediate = weight <= 0f;
            if (!immediate && Time.realtimeSinceStartup >= _nextScan)
            {
                // The next scan is scheduled from now, so scans run at most once per
                // ShadowScanInterval.
                _nextScan = Time.realtimeSinceStartup + Constants.Audio.ShadowScanInterval;
                RebuildShadows(camera);
            }

            ApplyGains(camera, observer);
            _mirror.ApplyGains();
            Report(weight);
        }

        private void Report(float weight)
        {
            // A report goes out when the shadow count changes or the interval has passed. The
            // counters below are taken only then.
            if (_shadows.Count == _reportedCount && Time.realtimeSinceStartup < _nextReport)
            {
                return;
            }

            _reportedCount = _shadows.Count;
            _nextReport = Time.realtimeSinceStartup + Constants.Audio.ShadowReportInterval;
            int mirrored = _mirror.TakeMirrored();
            int outOfRange = _mirror.TakeOutOfRange();
            int starved = Pool.TakeStarved();

            if (_shadows.Count == 0)
            {
                Plugin.Log.LogDebug("No sounds near the camera to record, weight " + weight.ToString("0.00")
                    + ", "
                    + mirrored + " one shots mirrored, " + outOfRange + " out of range, " + starved + " past the voice limit.");
                return;
            }

            StringBuilder names = new StringBuilder();
            for (int i = 0; i < _shadows.Count; i++)
            {
                if (names.Length > 0)
                {
                    names.Append(", ");
                }

                names.Append(_shadows[i].Name);
                if (_shadows[i].Orphaned)
                {
                    names.Append(" (held)");
                }
            }

            string spot = _cameraInside == _observerInside
                ? (_cameraInside ? "both inside" : "both outside")
                : (_cameraInside ? "camera inside, you outside" : "camera outside, you inside");
            Plugin.Log.LogDebug("Recording " + _shadows.Count + " sounds around the camera, " + spot
                + ", at weight " + weight.ToString("0.00") + ", "
                + mirrored + " one shots mirrored, " + outOfRange + " out of range, " + starved
                + " past the voice limit: " + names + ".");
        }

        internal void Clear()
        {
            for (int i = 0; i < _shadows.Count; i++)
            {
                Pool.Release(_shadows[i].Handle);
            }

            _shadows.Clear();
            // Zeroing this makes the next Update with a positive weight scan at once.
            _nextScan = 0f;
        }

        internal void Release()
        {
            // Voices are released and the mirror cleared before the pool closes.
            Clear();
            _mirror.Clear();
            Pool.Close();
            ShadowClipCache.Prune();
            ShadowCurveCache.Prune();
        }

        private void PruneDeadShadows()
        {
            for (int i = _shadows.Count - 1; i >= 0; i--)
            {
                Shadow shadow = _shadows[i];
                if (shadow.Orphaned)
                {
                    // Kept on the camera after the game switched the source off.
                    // It goes away once the game restarts the sound, or once it is
                    // no longer held and its grace time is over.
                    AudioSource again = shadow.Origin;
                    // A restart releases the held copy. AlreadyHeld stops blocking the clip, so
                    // the next scan can adopt the live source again.
                    bool restarted = again != null
                        && again.isPlaying
                        && SoundApiCompat.ClipOn(again) == shadow.Clip;
                    // Expiry needs both conditions: the hold no longer applies and the grace time
                    // has run out.
                    bool expired = !StillHeldFor(shadow) && Time.realtimeSinceStartup >= shadow.OrphanUntil;
                    if (restarted || expired)
                    {
                        Pool.Release(shadow.Handle);
                        _shadows.RemoveAt(i);
                    }

                    continue;
                }

                AudioSource source = shadow.Origin;
                bool gone = source == null;
                // A voice the pool no longer reports as live also counts as dead, even while the
                // source still plays.
                bool dead = gone
                    || !source.isPlaying
                    || SoundApiCompat.ClipOn(source) != shadow.Clip
                    || !Pool.IsLive(shadow.Handle);
                if (!dead)
                {
                    continue;
                }

                // Only a loop whose voice is still live, and which StillHeldFor says to keep, is
                // held. Everything else is removed at once.
                if (shadow.Loops && Pool.IsLive(shadow.Handle) && StillHeldFor(shadow))
                {
                    // A loop the game switched off is kept on the camera for a
                    // while. Finished sounds are never held and go away below.
                    shadow.Orphaned = true;
                    shadow.OrphanUntil = Time.realtimeSinceStartup + Constants.Audio.ShadowOrphanTime;
                    Pool.SetSyncFrame(shadow.Handle, -1);
                    // Write the held level itself, because once Orphaned the
                    // gain pass stops touching it.
                    Pool.SetGain(shadow.Handle, shadow.HeldFlat, shadow.HeldLeft, shadow.HeldRight);
                    Plugin.Log.LogDebug(shadow.Name + " is held on the camera because the game switched it off");
                }
                else
                {
                    Plugin.Log.LogDebug(gone
                        ? shadow.Name + " left the camera mix because the game removed it"
                        : (source.isPlaying
                            ? shadow.Name + " left the camera mix because its clip changed"
                            : shadow.Name + " left the camera mix because the game stopped it"));
                    Pool.Release(shadow.Handle);
                    _shadows.RemoveAt(i);
                }
            }
        }

        // True when the sound sits under the camera's own root.
        private bool IsOwnCamera(Transform target)
        {
            Transform root = OwnRoot;
            if (root == null)
            {
                return false;
            }

            // Walks up from the source itself, so a source on the root or anywhere beneath it
            // counts.
            for (Transform t = target; t != null; t = t.parent)
            {
                if (t == root)
                {
                    return true;
                }
            }

            return false;
        }

        // Weather is held while the camera is outdoors; anything else while the
        // camera and the player are on different sides.
        private bool StillHeldFor(Shadow shadow)
        {
            if (shadow.IsWeather)
            {
                return !_cameraInside;
            }

            return _cameraInside != _observerInside;
        }

        // True while a held shadow of this clip is already on the camera, so the
        // same clip is not adopted a second time.
        private bool AlreadyHeld(AudioSource source)
        {
            for (int i = 0; i < _shadows.Count; i++)
            {
                // This matches on the clip, not the source, so another source playing the same
                // clip is also kept out while the copy is held.
                if (_shadows[i].Orphaned && _shadows[i].Clip == SoundApiCompat.ClipOn(source))
                {
                    return true;
                }
            }

            return false;
        }

        private bool AlreadyShadowed(AudioSource source)
        {
            for (int i = 0; i < _shadows.Count; i++)
            {
                if (_shadows[i].Origin == source)
                {
                    return true;
                }
            }

            return false;
        }

        private void RebuildShadows(Transform camera)
        {
            CollectCandidates(camera, _observerPosition);
            int attached = 0;
            // The loop stops at ShadowMaxSources in total and ShadowAdmitPerScan new shadows per
            // scan. Candidates are sorted nearest first, so the closest sources win. A failed
            // CreateShadow does not use up the per-scan allowance.
            for (int i = 0; i < _candidates.Count && _shadows.Count < Constants.Audio.ShadowMaxSources; i++)
            {
                if (attached >= Constants.Audio.ShadowAdmitPerScan)
                {
                    break;
                }

                AudioSource source = _candidates[i];
                if (!AlreadyShadowed(source) && !AlreadyHeld(source) && CreateShadow(source))
                {
                    attached++;
                }
            }
        }

        private void CollectCandidates(Transform camera, Vector3 observer)
        {
            _candidates.Clear();
            _decisions.Clear();
            Vector3 origin = camera.position;
            float radius = Constants.Audio.ShadowRadius;

            foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                string fate = Classify(source, origin, radius, out bool admit);
                if (admit)
                {
                    _candidates.Add(source);
                }
            }

            // Squared distance keeps the same order as distance without a square root.
            _candidates.Sort((a, b) => Vector3.SqrMagnitude(a.transform.position - origin)
                .CompareTo(Vector3.SqrMagnitude(b.transform.position - origin)));
        }

        // The one place deciding whether a source is taken, with the reason.
        private string Classify(AudioSource source, Vector3 origin, float radius, out bool admit)
        {
            admit = false;
            if (source == null)
            {
                return "gone";
            }

            if (!source.isPlaying)
            {
                return "not playing";
            }

            // A muted source is still taken when a mimic should be heard from
            // where the camera is.
            if (source.mute && !MirageCompat.ShouldHearMimic(source, _cameraInside))
            {
                return "muted by the game";
            }

            if (IsNonDiegetic(source))
            {
                return "skipped, you are the only one who hears it";
            }

            // Voices are recorded on their own.
            if (ShadowCurveCache.For(source).IsVoicePlayback)
            {
                return "skipped, a voice is recorded on its own";
            }

            // The level's own ambience loop belongs to where the player stands,
            // not to the camera.
            if (IsOperatorEnvironment(source) && _cameraInside != _observerInside)
            {
                return "skipped, it is the room you are standing in and not the camera's";
            }

            UnityEngine.AudioClip clip = SoundApiCompat.ClipOn(source);
            if (clip == null)
            {
                // A source with no clip on it is left to the one-shot mirror.
                return "no clip, only reachable as a one shot";
            }

            if (clip.loadType == AudioClipLoadType.Streaming)
            {
                return "skipped, streamed clip";
            }

            // A sound already on the camera stays admitted.
            if (AlreadyShadowed(source))
            {
                admit = true;
                return "already recorded";
            }

            if (!source.loop && clip.length < Constants.Audio.ShadowMinClipLength)
            {
                return "skipped, too short to catch";
            }

            // A position of zero or less is never adopted, since the copy needs a playing frame to
            // start from.
            if (source.timeSamples <= 0)
            {
                return "skipped, the clip on it is not the one playing";
            }

            bool followsObserver = FollowsObserver(source);

            // Judged on where the sound actually is now.
            float currentDistance = Vector3.Distance(origin, source.transform.position);
            bool flat = SpatialBlendAt(source, currentDistance) <= 0f;
            if (flat)
            {
                // A flat sound is only taken when it loops or follows the player.
                if (!source.loop && !followsObserver)
                {
                    return "skipped, flat sound with no place in the world";
                }

                admit = true;
                return followsObserver ? "recorded, follows you" : "recorded, flat world sound";
            }

            // Sounds that follow the player are measured from the player, so the camera radius and
            // rolloff checks do not apply to them.
            if (!followsObserver)
            {
                if (currentDistance > radius)
                {
                    return "skipped, past the camera radius";
                }

                if (RolloffAt(source, currentDistance) <= 0.0005f)
                {
                    return "skipped, too far to carry";
                }
            }

            admit = true;
            return followsObserver ? "recorded, follows you" : "recorded";
        }

        // The level's ambience loop: a parentless, looping source whose name
        // starts with Chameleon_.
        internal static bool IsOperatorEnvironment(AudioSource source)
        {
            // The name match is ordinal and case-sensitive.
            return source.transform.parent == null
                && source.loop
                && source.name.StartsWith("Chameleon_", StringComparison.Ordinal);
        }

        internal static bool IsNonDiegetic(AudioSource source)
        {
            // SoundManager.Instance must exist when this is called.
            SoundManager manager = SoundManager.Instance;
            return source == manager.ambienceAudioNonDiagetic
                || source == manager.musicSource
                || source == manager.highAction1
                || source == manager.highAction2
                || source == manager.lowAction
                || source == manager.heartbeatSFX
                || source == manager.poisonAudio
                || source == manager.ringingEarsAudio
                || source == manager.ringingEarsAudio2;
        }

        // Weather effects are placed around the player, so they are heard from
        // the player's position.
        internal static bool FollowsObserver(AudioSource source)
        {
            return IsUnderWeatherEffect(source.transform);
        }

        internal static bool IsUnderWeatherEffect(Transform target)
        {
            // TimeOfDay.Instance must exist. With no effects array, nothing counts as weather.
            TimeOfDay time = TimeOfDay.Instance;
            if (time.effects == null)
            {
                return false;
            }

            // Any ancestor that is an effect object counts, not only the source's own object.
            for (Transform t = target; t != null; t = t.parent)
            {
                GameObject gameObject = t.gameObject;
                for (int e = 0; e < time.effects.Length; e++)
                {
                    WeatherEffect effect = time.effects[e];
                    if (effect != null && effect.effectObject == gameObject)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool CreateShadow(AudioSource source)
        {
            UnityEngine.AudioClip clip = SoundApiCompat.ClipOn(source);
            if (clip == null)
            {
                return false;
            }

            ClipCache pcm = ShadowClipCache.Get(clip);
            if (pcm == null)
            {
                return false;
            }

            // A clip Mirage is still streaming is marked as filled live.
            if (MirageCompat.IsStreaming(source))
            {
                ShadowClipCache.MarkLiveFilled(pcm);
            }

            // The copy starts at the source's current sample, so it begins in step with the game.
            int syncFrame = source.timeSamples;
            long handle = Pool.Claim(pcm, source.loop, syncFrame, RateFor(source, pcm));
            // A negative handle means the pool gave no voice, and no shadow is kept.
            if (handle < 0)
            {
                return false;
            }

            _shadows.Add(new Shadow
            {
                Origin = source,
                Clip = clip,
                Handle = handle,
                Pcm = pcm,
                Name = source.name,
                Loops = source.loop,
                FollowsObserver = FollowsObserver(source),
                IsWeather = IsUnderWeatherEffect(source.transform),
                IsOperatorEnvironment = IsOperatorEnvironment(source),
                IsOwnSound = IsOwnCamera(source.transform),
                Occluder = source.GetComponent<OccludeAudio>(),
                OccludeCheckAt = Time.realtimeSinceStartup + UnityEngine.Random.value * 0.5f,
                PeakVolume = source.volume,
                SyncFrame = syncFrame
            });
            return true;
        }

        internal static float RateFor(AudioSource source, ClipCache pcm)
        {
            int outputRate = AudioSettings.outputSampleRate;
            if (outputRate <= 0)
            {
                outputRate = 48000;
            }

            // The absolute value plays a negative pitch forward at the same speed.
            float pitch = Mathf.Abs(source.pitch);
            if (pitch < 0.01f)
            {
                // A near zero pitch plays at the normal rate.
                pitch = 1f;
            }

            // For example, a 44100 Hz clip on a 48000 Hz output at pitch 1 gives 0.91875 clip
            // frames per output frame.
            return (float)pcm.Frequency / outputRate * pitch;
        }

        private void ApplyGains(Transform camera, Vector3 observer)
        {
            Vector3 cameraPosition = camera.position;
            Vector3 right = camera.right;
            Vector3 forward = camera.forward;

            for (int i = 0; i < _shadows.Count; i++)
            {
                Shadow shadow = _shadows[i];
                // A held shadow keeps the level Prune wrote when it was held.
                if (shadow.Orphaned)
                {
                    continue;
                }

                AudioSource source = shadow.Origin;
                // A destroyed source is removed by PruneDeadShadows on the next Update.
                if (source == null)
                {
                    continue;
                }

                // The level's ambience is cut to zero while the camera and the
                // player are on different sides.
                if (shadow.IsOperatorEnvironment && _cameraInside != _observerInside)
                {
                    // The held levels are zeroed as well, so if the loop is held while the sides
                    // still differ, it stays silent.
                    shadow.HeldFlat = 0f;
                    shadow.HeldLeft = 0f;
                    shadow.HeldRight = 0f;
                    Pool.SetGain(shadow.Handle, 0f, 0f, 0f);
                    continue;
                }

                Vector3 reference = shadow.FollowsObserver ? observer : cameraPosition;
                // Weather is placed on the listening point itself.
                Vector3 sourcePosition = shadow.IsWeather ? reference : source.transform.position;
                // The loudest recent volume, used while the camera and the player
                // are on different sides.
                shadow.PeakVolume = source.volume > shadow.PeakVolume
                    ? source.volume
                    : Mathf.Lerp(shadow.PeakVolume, source.volume, Time.deltaTime * Constants.Audio.ShadowPeakDecay);
                float liveVolume = _cameraInside != _observerInside
                    ? Mathf.Max(source.volume, shadow.PeakVolume)
                    : source.volume;
                // A spatial override of -1 means the source's own blend curve is used.
                GetGains(source, sourcePosition, reference, right, forward,
                    liveVolume, shadow.Pcm.Channels, -1, out float flat, out float left, out float rightGain);
                if (shadow.IsOwnSound)
                {
                    flat *= Constants.Audio.ShadowOwnCameraGain;
                    left *= Constants.Audio.ShadowOwnCameraGain;
                    rightGain *= Constants.Audio.ShadowOwnCameraGain;
                }

                // Weather heard from an indoor camera is kept far down.
                if (shadow.IsWeather && _cameraInside)
                {
                    flat *= Constants.Audio.ShadowWeatherIndoorGain;
                    left *= Constants.Audio.ShadowWeatherIndoorGain;
                    rightGain *= Constants.Audio.ShadowWeatherIndoorGain;
                }

                // Recorded before the occlusion envelope, so what is kept when the
                // sound is held is what the sound was doing.
                shadow.HeldFlat = flat;
                shadow.HeldLeft = left;
                shadow.HeldRight = rightGain;

                // Occlusion lowers the level down to half as the openness falls.
                float gapEnvelope = Mathf.Lerp(Constants.Audio.ShadowOccludeGain, 1f, shadow.Openness);

                flat *= gapEnvelope;
                left *= gapEnvelope;
                rightGain *= gapEnvelope;

                ShadowClipCache.RefreshLive(shadow.Clip, shadow.Pcm);
                Pool.SetGain(shadow.Handle, flat, left, rightGain);
                // Follows the source's pitch.
                Pool.SetRate(shadow.Handle, RateFor(source, shadow.Pcm));
                // Follows the game's playing position whenever it reports one.
                int playingFrame = source.timeSamples;
                // A reported position of zero is not trusted, and the last known frame is kept.
                if (playingFrame > 0)
                {
                    shadow.SyncFrame = playingFrame;
                }
                Pool.SetSyncFrame(shadow.Handle, shadow.SyncFrame);
                Pool.SetCutoff(shadow.Handle, UpdateCutoff(shadow, source, cameraPosition));
            }
        }

        // Occludes a source from the camera the same way it occludes the player.
        private static float UpdateCutoff(Shadow shadow, AudioSource source, Vector3 camera)
        {
            OccludeAudio occlude = shadow.Occluder;
            if (occlude == null)
            {
                return Constants.Audio.ShadowOccludeBypassCutoff;
            }

            if (occlude.overridingLowPass)
            {
                // The game's own override applies as it is.
                shadow.Cutoff = occlude.lowPassOverride;
                return shadow.Cutoff;
            }

            shadow.Cutoff = GetOcclusionCutoff(
                source.transform.position,
                camera,
                source.maxDistance,
                shadow.Cutoff,
                ref shadow.Occluded,
                ref shadow.OccludeCheckAt,
                ref shadow.Openness);
            return shadow.Cutoff;
        }

        // True when a collider that is not part of the emitter itself lies
        // between the emitter and the camera.
        internal static bool LineOccluded(Vector3 emitter, Vector3 camera)
        {
            Vector3 toReceiver = camera - emitter;
            float distance = toReceiver.magnitude;
            // An emitter within a millimetre of the camera is never occluded. This also avoids
            // dividing by zero below.
            if (distance < 0.001f)
            {
                return false;
            }

            // Colliders around the emitter are treated as its own, so they do not count as
            // blockers. At most eight are collected.
            int hits = Physics.OverlapSphereNonAlloc(
                emitter,
                Constants.Audio.ShadowOccludeSelfRadius,
                _selfColliders,
                256,
                QueryTriggerInteraction.Ignore);
            int blockers = Physics.RaycastNonAlloc(
                new Ray(emitter, toReceiver / distance),
                _blockers,
                distance,
                256,
                QueryTriggerInteraction.Ignore);
            // Raycast hits are not ordered, but any one foreign hit is enough, so the order does
            // not matter.
            for (int i = 0; i < blockers; i++)
            {
                Collider collider = _blockers[i].collider;
                if (collider == null)
                {
                    continue;
                }

                bool owned = false;
                for (int j = 0; j < hits; j++)
                {
                    if (_selfColliders[j] == collider)
                    {
                        owned = true;
                        break;
                    }
                }

                if (owned)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        internal static float GetOcclusionCutoff(
            Vector3 emitter,
            Vector3 camera,
            float maxDistance,
            float cutoff,
            ref bool occluded,
            ref float checkAt,
            ref float openness)
        {
            // A max distance below one is treated as one.
            float distance = Mathf.Max(1f, maxDistance);
            float now = Time.realtimeSinceStartup;
            if (now >= checkAt)
            {
                // At most twice a second per sound.
                checkAt = now + Constants.Audio.ShadowOccludeCheckInterval;
                // Only raycasts within both the source's range and ShadowOccludeRangeSqr. Past
                // that, the previous result is kept.
                if ((emitter - camera).sqrMagnitude < Mathf.Min(distance * distance, Constants.Audio.ShadowOccludeRangeSqr))
                {
                    occluded = LineOccluded(emitter, camera);
                }
            }

            float duration = occluded ? Constants.Audio.ShadowOccludeCloseTime : Constants.Audio.ShadowOccludeClearTime;
            float target = occluded ? 0f : 1f;
            // Openness travels at 1/duration per second, so a full change takes the close or clear
            // time.
            openness = Mathf.MoveTowards(openness, target, Time.deltaTime / Mathf.Max(0.01f, duration));

            float wanted = Constants.Audio.ShadowOccludeOpenCutoff;
            if (occluded)
            {
                // The cutoff falls as distance grows, relative to half the max distance. With a
                // max distance of 20 and the camera 5 away, it is twice ShadowOccludeScale before
                // clamping.
                float clear = Mathf.Max(0.01f, Vector3.Distance(emitter, camera));
                wanted = Mathf.Clamp(
                    Constants.Audio.ShadowOccludeScale / (clear / (distance * 0.5f)),
                    Constants.Audio.ShadowOccludeMinCutoff,
                    Constants.Audio.ShadowOccludeMaxCutoff);
            }

            // A cutoff still at the bypass value starts straight from the wanted one, so a new
            // shadow does not sweep down from bypass.
            return Mathf.Lerp(cutoff >= Constants.Audio.ShadowOccludeBypassCutoff ? wanted : cutoff, wanted, Time.deltaTime * Constants.Audio.ShadowOccludeGlide);
        }

        // Splits a source into a centred part and a left and right pair, from
        // its spatial blend, rolloff and spread as seen along the camera's right
        // and forward directions.
        internal static void GetGains(
            AudioSource source,
            Vector3 sourcePosition,
            Vector3 reference,
            Vector3 right,
            Vector3 forward,
            float volume,
            int channels,
            float spatialOverride,
            out float flat,
            out float left,
            out float rightGain,
            float rolloffOverride = -1f)
        {
            flat = 0f;
            left = 0f;
            rightGain = 0f;
            Vector3 toSource = sourcePosition - reference;
            float distance = toSource.magnitude;
            float spatialBlend = spatialOverride >= 0f ? spatialOverride : SpatialBlendAt(source, distance);

            // The level of the source's mixer group.
            float group = GroupGain(source);
            float cameraVolume = volume * group;
            // A volume times group level at or below 0.0001 leaves all three gains at zero.
            if (cameraVolume <= 0.0001f)
            {
                return;
            }

            float pan = SpreadAt(source, distance);

            float rolloff;
            float pair;
            float leftPan;
            float rightPan;

            if (spatialBlend < 1f)
            {
                // Centred and unattenuated, as the game itself plays music and
                // other flat tracks.
                float bed = channels >= 2 ? 1f : (pan > 0f ? Constants.Audio.ShadowSpreadFlatGain : Constants.Audio.ShadowCentreGain);
                flat = cameraVolume * (1f - spatialBlend) * bed;
            }

            // A fully 2D source gets only the centred part.
            if (spatialBlend <= 0f)
            {
                return;
            }

            rolloff = rolloffOverride >= 0f
                ? rolloffOverride
                : RolloffAt(source, distance);
            pair = cameraVolume * spatialBlend * rolloff;
            if (pair <= 0.0001f)
            {
                return;
            }

            if (distance > 0.0001f)
            {
                // Measured against the camera's own right and facing directions.
                Vector3 direction = toSource / distance;
                float localRight = Vector3.Dot(direction, right);
                float localForward = Vector3.Dot(direction, forward);
                // Only the part of the direction in the camera's right and forward plane pans. A
                // source straight above or below has a lateral of 0 and stays centred.
                float lateral = Mathf.Sqrt(localRight * localRight + localForward * localForward);
                // A bearing of 0 is straight ahead and π/2 is straight right.
                float bearing = Mathf.Atan2(localRight, localForward);
                float halfSpread = pan * Mathf.Deg2Rad * 0.5f;
                // The spread splits the source into two points half the spread either side. At 360
                // degrees the two offsets cancel and the pair comes out centred.
                float leftOffset = lateral * Mathf.Sin(bearing - halfSpread);
                float rightOffset = lateral * Mathf.Sin(bearing + halfSpread);
                // For example, a source straight right with no spread gives offsets of 1 and 1, so
                // left is 0 and right is 1. Straight ahead gives about 0.707 on each side.
                leftPan = 0.5f * (PanLeft(leftOffset) + PanLeft(rightOffset));
                rightPan = 0.5f * (PanRight(leftOffset) + PanRight(rightOffset));
            }
            else
            {
                leftPan = Constants.Audio.ShadowCentreGain;
                rightPan = Constants.Audio.ShadowCentreGain;
            }

            left = pair * leftPan;
            rightGain = pair * rightPan;
        }

        private static readonly Collider[] _selfColliders = new Collider[8];
        private static readonly RaycastHit[] _blockers = new RaycastHit[16];

        // Constant power pan: the squares of the two sides always add to one.
        private static float PanLeft(float pan)
        {
            // Offsets come from the sine products above and so lie within -1 to 1.
            return (Mathf.Sqrt(2f - pan * pan) - pan) * 0.5f;
        }

        private static float PanRight(float pan)
        {
            return (Mathf.Sqrt(2f - pan * pan) + pan) * 0.5f;
        }

        // How wide the voice is heard, in degrees, from the source's spread
        // curve when it has one.
        internal static float SpreadAt(AudioSource source, float distance)
        {
            AnimationCurve curve = ShadowCurveCache.For(source).Spread;
            // A curve with fewer than two keys falls back to the source's own spread.
            if (curve != null && curve.length > 1)
            {
                float maxDistance = source.maxDistance;
                // A non-positive max distance reads the curve at 0.
                float normalized = maxDistance > 0f ? Mathf.Clamp01(distance / maxDistance) : 0f;
                // Curve values from 0 to 1 map to 0 to 360 degrees.
                return Mathf.Clamp(curve.Evaluate(normalized) * 360f, 0f, 360f);
            }

            return Mathf.Clamp(source.spread, 0f, 360f);
        }

        // The level of the source's mixer group, in linear gain.
        internal static float GroupGain(AudioSource source)
        {
            AudioMixerGroup group = source.outputAudioMixerGroup;
            if (group == null)
            {
                return 1f;
            }

            string name = group.name;
            // SFX must match exactly, and voice groups match by prefix.
            if (string.Equals(name, "SFX", StringComparison.Ordinal))
            {
                return Constants.Audio.ShadowSfxGroupGain;
            }

            if (name.StartsWith("VoicePlayer", StringComparison.Ordinal))
            {
                return Constants.Audio.ShadowVoiceGroupGain;
            }

            return 1f;
        }

        // The spatial blend at this distance, from the source's curve when it
        // has one.
        internal static float SpatialBlendAt(AudioSource source, float distance)
        {
            AnimationCurve curve = ShadowCurveCache.For(source).Blend;
            if (curve != null && curve.length > 1)
            {
                float maxDistance = source.maxDistance;
                float normalized = maxDistance > 0f ? Mathf.Clamp01(distance / maxDistance) : 0f;
                return Mathf.Clamp01(curve.Evaluate(normalized));
            }

            return Mathf.Clamp01(source.spatialBlend);
        }

        // Unity's own falloff shapes, including a custom curve.
        internal static float RolloffAt(AudioSource source, float distance)
        {
            float maxDistance = source.maxDistance;
            if (source.rolloffMode == AudioRolloffMode.Custom)
            {
                AnimationCurve curve = ShadowCurveCache.For(source).Rolloff;
                if (curve == null)
                {
                    // A custom rolloff with no curve is silent.
                    return 0f;
                }

                float custom = maxDistance > 0f ? Mathf.Clamp01(distance / maxDistance) : 0f;
                return Mathf.Clamp01(curve.Evaluate(custom));
            }

            // The floor keeps the logarithmic division below from dividing by zero.
            float minDistance = Mathf.Max(0.0001f, source.minDistance);
            if (distance <= minDistance)
            {
                return 1f;
            }

            if (source.rolloffMode == AudioRolloffMode.Linear)
            {
                // Falls to zero at the max distance.
                return distance >= maxDistance ? 0f : Mathf.Clamp01(Mathf.InverseLerp(maxDistance, minDistance, distance));
            }

            // Logarithmic, the minimum distance over the distance.
            return Mathf.Clamp01(
                minDistance / (minDistance + (distance - minDistance)));
        }

        /// <summary>
        /// A class, so the occlusion fields can be passed by reference and updates stick between
        /// frames.
        /// </summary>
        private sealed class Shadow
        {
            public AudioSource Origin;
            public UnityEngine.AudioClip Clip;
            public long Handle;
            public ClipCache Pcm;
            public string Name = string.Empty;
            public bool Loops;
            public bool FollowsObserver;
            public bool IsWeather;
            public bool IsOperatorEnvironment;
            public float PeakVolume;
            public bool IsOwnSound;
            public bool Orphaned;
            public float OrphanUntil;
            public float HeldFlat;
            public float HeldLeft;
            public float HeldRight;

            public OccludeAudio Occluder;
            public bool Occluded;
            public float OccludeCheckAt;
            /// <summary>
            /// Starting at the bypass value makes the first occlusion glide begin from the wanted
            /// cutoff.
            /// </summary>
            public float Cutoff = Constants.Audio.ShadowOccludeBypassCutoff;
            /// <summary>
            /// A new shadow starts fully open.
            /// </summary>
            public float Openness = 1f;

            // The playing position last reported by the game.
            public int SyncFrame;
        }
    }
}
