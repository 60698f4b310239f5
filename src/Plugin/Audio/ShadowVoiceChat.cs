/*
 * Tracks one RemoteVoiceStream per other living player who has a voice source with a
 * SamplePlaybackComponent, and each frame writes into it the gains, cutoff, shelf, compensation
 * and echo state for hearing that voice at the camera. Update drives everything: it rebuilds the
 * stream list when the static epoch has moved, when a tracked stream has gone stale, or when the
 * scan interval has passed, then computes per-stream values. Rebuild matches slots to players in
 * order, and Publish hands the list to RemoteVoices as an array. Release empties both the list and
 * RemoteVoices.
 */
using System.Collections.Generic;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using Operator.Recording.Voice;
using UnityEngine;

namespace Operator.Recording
{
    /// The other players' voices as the camera hears them.
    ///
    /// Follows each other living player's voice-chat source and works out every frame how that voice
    /// should sound at the camera: level, pan, muffling, the speaker's facing and a distant echo.
    internal sealed class ShadowVoiceChat
    {
        private readonly List<RemoteVoiceStream> _streams = new List<RemoteVoiceStream>();
        /// <summary>
        /// Compared with the static _epoch each Update; any difference forces a Rebuild.
        /// </summary>
        private int _seenEpoch = -1;
        private float _nextScan;
        private int _others;
        /// <summary>
        /// Count last logged by Publish; -1 makes the next Publish log even when the count is 0.
        /// </summary>
        private int _reported = -1;
        private bool _cameraInside;

        internal void Begin()
        {
            _nextScan = 0f;
            // Taking the current epoch avoids an epoch-driven rebuild, but _nextScan at 0 still
            // makes the first Update rescan.
            _seenEpoch = _epoch;
            Rebuild();
        }

        /// <summary>
        /// Set only while Rebuild itself calls RefreshPlayerVoicePlaybackObjects, so any
        /// OnVoicesRefreshed reached during that call does not bump the epoch and schedule another
        /// rebuild.
        /// </summary>
        private static bool _refreshing;

        /// <summary>
        /// Shared by every instance; each one notices a bump on its next Update.
        /// </summary>
        private static int _epoch;

        internal static void OnVoicesRefreshed()
        {
            if (_refreshing)
                return;
            _epoch++;
        }

        /// Matches one stream to each other living player with a voice source, reusing slots in order
        /// and re-arming any whose player, source or playback changed.
        private void Rebuild()
        {
            StartOfRound round = StartOfRound.Instance;
            GameNetworkManager network = GameNetworkManager.Instance;
            // With no player list, any streams already held are cleared and RemoteVoices emptied;
            // with none held nothing is published.
            if (round.allPlayerScripts == null)
            {
                if (_streams.Count > 0)
                    Publish(empty: true);
                return;
            }
            PlayerControllerB local = network.localPlayerController;
            bool membershipChanged = false;
            int count = 0;
            int others = 0;
            bool refreshed = false;
            for (int i = 0; i < round.allPlayerScripts.Length; i++)
            {
                PlayerControllerB player = round.allPlayerScripts[i];
                if (player == null || player == local || !player.isPlayerControlled || player.isPlayerDead)
                    continue;
                others++;
                AudioSource source = player.currentVoiceChatAudioSource;
                // The game's voice objects are refreshed at most once per rebuild, the first time
                // a player lacks a source, and that player's source is read again afterwards.
                if (source == null && !refreshed)
                {
                    refreshed = true;
                    _refreshing = true;
                    try
                    {
                        round.RefreshPlayerVoicePlaybackObjects();
                    }
                    finally
                    {
                        // In finally so an exception from the refresh cannot leave later epoch
                        // bumps suppressed.
                        _refreshing = false;
                    }
                    source = player.currentVoiceChatAudioSource;
                }
                if (source == null)
                    continue;
                SamplePlaybackComponent playback = source.GetComponent<SamplePlaybackComponent>();
                if (playback == null)
                    continue;

                // Slots are matched by position among qualifying players, so if the order shifts,
                // later slots see a different player and are re-armed even though that player
                // already had a stream.
                if (count < _streams.Count)
                {
                    RemoteVoiceStream existing = _streams[count];
                    if (existing.Playback != playback || existing.Source != source || existing.Player != player)
                    {
                        existing.Playback = playback;
                        existing.Source = source;
                        existing.Player = player;
                        existing.PendingFrames = 0;
                        Rearm(existing);
                        membershipChanged = true;
                    }
                }
                else
                {
                    var fresh = new RemoteVoiceStream { Playback = playback, Source = source, Player = player };
                    Rearm(fresh);
                    _streams.Add(fresh);
                    membershipChanged = true;
                }
                count++;
            }
            // Slots left over from players who left or died are cut off the end.
            if (count < _streams.Count)
            {
                _streams.RemoveRange(count, _streams.Count - count);
                membershipChanged = true;
            }
            _others = others;
            // Publishes on a membership change, or when the count differs from the one last
            // logged, which covers the first rebuild after Release.
            if (membershipChanged)
                Publish(empty: false);
            else if (_reported != _streams.Count)
                Publish(empty: false);
        }

        private void Publish(bool empty)
        {
            if (empty)
            {
                _streams.Clear();
                RemoteVoices.Clear();
            }
            else
                RemoteVoices.Publish(_streams.ToArray());
            // RemoteVoices is updated on every call, but the log line only when the count changes.
            if (_streams.Count == _reported)
                return;
            _reported = _streams.Count;
            Plugin.Log.LogDebug(_streams.Count == 0
                ? $"No voices for the camera to record, {_others} other players in the lobby"
                : $"Recording {_streams.Count} of {_others} other voices at the camera");
        }

        /// Resets a stream's per-voice state for a new player or source.
        private static void Rearm(RemoteVoiceStream stream)
        {
            // Bumped on every re-arm, so a reused slot carries a different Generation from its
            // previous occupant.
            stream.Generation++;
            stream.Occluded = false;
            stream.OccludeCheckAt = 0f;
            // Openness 1 and both cutoffs at bypass start a new voice unmuffled until its first
            // occlusion check, which is due at once since OccludeCheckAt is 0.
            stream.Openness = 1f;
            stream.CutoffGlide = Constants.Audio.ShadowOccludeBypassCutoff;
            stream.Cutoff = Constants.Audio.ShadowOccludeBypassCutoff;
            stream.ShelfGain = 0f;
            // Starts closed and opens over 100 ms once the player can be heard.
            stream.Gate = 0f;
        }

        /// True when a tracked player, source or playback has gone or the player's source has changed.
        private bool Stale()
        {
            for (int i = 0; i < _streams.Count; i++)
            {
                RemoteVoiceStream stream = _streams[i];
                PlayerControllerB player = stream.Player;
                if (player == null)
                    return true;
                if (stream.Source == null || stream.Playback == null)
                    return true;
                // Catches a player whose voice source was swapped without anything bumping the
                // epoch.
                if (stream.Source != player.currentVoiceChatAudioSource)
                    return true;
            }
            return false;
        }

        internal void Release()
        {
            _streams.Clear();
            RemoteVoices.Clear();
            _reported = -1;
        }

        internal void Update(Transform camera, bool cameraInside)
        {
            if (camera == null)
            {
                Release();
                return;
            }
            _cameraInside = cameraInside;
            // Any of the three triggers rescans; the interval also catches players joining, which
            // Stale cannot see.
            if (_seenEpoch != _epoch || Stale() || Time.realtimeSinceStartup >= _nextScan)
            {
                _seenEpoch = _epoch;
                _nextScan = Time.realtimeSinceStartup + Constants.Audio.ShadowVoiceScanInterval;
                Rebuild();
            }
            if (_streams.Count == 0)
                return;

            Vector3 cameraPosition = camera.position;
            Vector3 cameraRight = camera.right;
            Vector3 cameraForward = camera.forward;
            for (int i = 0; i < _streams.Count; i++)
            {
                RemoteVoiceStream stream = _streams[i];
                AudioSource source = stream.Source;
                PlayerControllerB player = stream.Player;
                if (source == null || player == null)
                    continue;
                float gateTarget = VoiceFalloff.CanHear(player, _cameraInside) ? 1f : 0f;
                // MoveTowards with a step of deltaTime over VoiceGateTime takes that long to
                // travel fully between closed and open, in either direction.
                stream.Gate = Mathf.MoveTowards(stream.Gate, gateTarget, Time.deltaTime / Constants.Audio.VoiceGateTime);
                if (stream.Gate <= 0f)
                {
                    // A closed gate zeroes every output and skips the rest, so cutoff, echo and
                    // compensation keep their last values until the voice is heard again.
                    stream.GainFlat = stream.GainLeft = stream.GainRight = stream.SendGain = 0f;
                    continue;
                }
                // The voice is placed at the speaker's mouth.
                Vector3 mouth = VoiceFalloff.MouthOf(player);
                float distance = Vector3.Distance(mouth, cameraPosition);
                // speakerPath is passed on to GetGains as its last argument and toMic scales only
                // the send gain.
                VoiceFalloff.GetLevels(distance, _cameraInside, source, out float speakerPath, out float toMic);
                ShadowAudio.GetGains(source, mouth, cameraPosition, cameraRight, cameraForward, 1f, 1, 1f,
                    out float flat, out float left, out float right, speakerPath);
                // A speaker facing away from the camera loses up to 4 dB overall and 16 dB of shelf.
                float weight = DirectivityWeight(player, mouth, cameraPosition);
                // Turns the dB loss into a linear factor: weight 0.25, a speaker side-on, gives
                // 10^(-1/20), about 0.89, and a shelf of -4 dB; weight 1 gives about 0.63 and -16
                // dB.
                float shadow = Mathf.Pow(10f, -(4f * weight) / 20f);
                stream.ShelfGain = -16f * weight;
                // An occluded voice is held at no less than half its level.
                float settle = Mathf.Lerp(Constants.Audio.ShadowOccludeGain, 1f, stream.Openness);
                stream.GainFlat = flat * shadow * settle * stream.Gate;
                stream.GainLeft = left * shadow * settle * stream.Gate;
                stream.GainRight = right * shadow * settle * stream.Gate;
                // The send is not shaped by directivity or occlusion settling, only by the
                // source's group gain, toMic and the gate.
                stream.SendGain = 1f * ShadowAudio.GroupGain(source) * toMic * stream.Gate;
                stream.Compensation = CompensationFor(player);
                stream.Cutoff = CutoffFor(stream, player, source, mouth, cameraPosition);
                float targetEchoMix = EchoFor(distance);
                // The delay buffer is allocated once, on the first frame an echo is wanted, and
                // kept for the stream afterwards; a 48000 Hz rate is assumed when the output rate
                // reads as 0.
                if (targetEchoMix > 0f && stream.Echo == null)
                {
                    int sampleRate = AudioSettings.outputSampleRate > 0 ? AudioSettings.outputSampleRate : 48000;
                    stream.Echo = new float[Mathf.Max(1, Mathf.RoundToInt(Constants.Audio.ShadowVoiceEchoDelay * sampleRate))];
                }
                // Different ease times for rising and falling: with a rise time of 0.5 s, EchoMix
                // goes from 0 to 1 over half a second of frames.
                float ease = targetEchoMix > stream.EchoMix ? Constants.Audio.ShadowVoiceEchoRise : Constants.Audio.ShadowVoiceEchoFall;
                stream.EchoMix = Mathf.MoveTowards(stream.EchoMix, targetEchoMix, Time.deltaTime / Mathf.Max(0.01f, ease));
            }
        }

        /// The lower of the occlusion cutoff between mouth and camera and any muffling the speaker
        /// carries.
        private static float CutoffFor(RemoteVoiceStream stream, PlayerControllerB speaker, AudioSource source, Vector3 mouth, Vector3 origin)
        {
            // CutoffGlide holds the smoothed occlusion value between frames; the occlusion flag,
            // check time and openness are updated in place through the refs.
            stream.CutoffGlide = ShadowAudio.GetOcclusionCutoff(mouth, origin, source.maxDistance,
                stream.CutoffGlide, ref stream.Occluded, ref stream.OccludeCheckAt, ref stream.Openness);
            float carried = CarriedMuffle(speaker);
            // Whichever muffles more wins: a 1000 Hz carried cutoff under an 8000 Hz occlusion
            // cutoff gives 1000.
            return carried < stream.CutoffGlide ? carried : stream.CutoffGlide;
        }

        /// Voices further than 60 metres away carry a full echo.
        private static float EchoFor(float distance)
        {
            return distance > Constants.Audio.ShadowVoiceEchoDistance ? 1f : 0f;
        }

        /// The muffling the speaker's own situation puts on their voice.
        private static float CarriedMuffle(PlayerControllerB speaker)
        {
            // Checked in order, so a flea-muffled speaker underwater gets the flea cutoff.
            if (EnemyVoiceMuffle.IsFleaMuffled(speaker))
                return Constants.Audio.ShadowVoiceFleaCutoff;
            if (speaker.isUnderwater)
                return Constants.Audio.ShadowVoiceUnderwaterCutoff;
            if (speaker.voiceMuffledByEnemy)
                return Constants.Audio.ShadowVoiceMaskCutoff;
            return Constants.Audio.ShadowOccludeBypassCutoff;
        }

        /// 0 when the speaker faces the camera, 1 when facing directly away, eased in between.
        internal static float DirectivityWeight(PlayerControllerB speaker, Vector3 mouth, Vector3 origin)
        {
            // Falls back to the body when there is no eye transform.
            Transform head = speaker.playerEye;
            Vector3 mouthForward = head != null ? head.forward : speaker.transform.forward;
            Vector3 toListener = origin - mouth;
            float distance = toListener.magnitude;
            if (distance < 0.01f)
                return 0f;
            // Both vectors are unit length, so dot runs from 1, facing the camera, to -1, facing
            // away.
            float dot = Vector3.Dot(mouthForward.normalized, toListener / distance);
            float weight = (1f - dot) * 0.5f;
            // Squaring eases the middle: dot 0 gives 0.5 before squaring and 0.25 after.
            return weight * weight;
        }

        /// Undoes the volume the speaker's voice playback state applies.
        private static float CompensationFor(PlayerControllerB speaker)
        {
            try
            {
                float volume = speaker.voicePlayerState != null ? speaker.voicePlayerState.Volume : 1f;
                // A volume of 0.5 gives 2; volumes of 0.01 or less, and any exception reading the
                // state, give 1 rather than a huge or failing factor.
                return volume > 0.01f ? 1f / volume : 1f;
            }
            catch
            {
                return 1f;
            }
        }
    }
}
