/*
 * Picks filter targets for the local player's voice from game state, starting from the Clear
 * preset. A flea clinging to the local player gives the strongest muffle; otherwise being
 * underwater muffles. Talking into a walkie-talkie adds a band-limited sound on top. Reverb
 * follows the inside flag, and pitch follows the game's per-player voice pitch.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Operator.Recording.Voice
{
    internal struct VoiceTargets
    {
        public float LowpassCutoff;
        public float LowpassQ;
        public bool HighpassOn;
        public bool ReverbOn;
        public float PitchRatio;

        private const float WalkieLowpass = 4000f;
        private const float WalkieLowpassQ = 3f;

        /// <summary>
        /// Returns a fresh value each time, which Get then edits.
        /// </summary>
        public static VoiceTargets Clear
        {
            get
            {
                return new VoiceTargets
                {
                    LowpassCutoff = 20000f,
                    LowpassQ = 1f,
                    HighpassOn = false,
                    ReverbOn = false,
                    PitchRatio = 1f,
                };
            }
        }

        public static VoiceTargets Get(PlayerControllerB? local, bool inside)
        {
            VoiceTargets t = Clear;
            if (local == null)
            {
                return t;
            }

            // The flea muffle takes precedence over underwater. If the game's own voice source has
            // a low-pass override or a low-pass filter, its cutoff or Q is copied in.
            if (EnemyVoiceMuffle.IsLocalFleaMuffled(local))
            {
                t.LowpassCutoff = 500f;
                t.LowpassQ = 5f;
                AudioSource? voice = local.currentVoiceChatAudioSource;
                if (voice != null)
                {
                    OccludeAudio? occlude = voice.GetComponent<OccludeAudio>();
                    if (occlude != null && occlude.overridingLowPass)
                    {
                        t.LowpassCutoff = occlude.lowPassOverride;
                    }
                    AudioLowPassFilter? lp = voice.GetComponent<AudioLowPassFilter>();
                    if (lp != null)
                    {
                        t.LowpassQ = lp.lowpassResonanceQ;
                    }
                }
            }
            else if (IsPlayerUnderwater(local))
            {
                t.LowpassCutoff = 600f;
                t.LowpassQ = 1f;
            }

            if (local.speakingToWalkieTalkie)
            {
                t.HighpassOn = true;
                // The walkie takes the lower cutoff, so a muffled voice stays muffled. For
                // example, a 500 Hz flea cutoff stays 500, while a clear 20000 Hz becomes 4000.
                t.LowpassCutoff = Mathf.Min(t.LowpassCutoff, WalkieLowpass);
                t.LowpassQ = WalkieLowpassQ;
            }

            t.ReverbOn = inside;
            t.PitchRatio = GetPitch(local);
            return t;
        }

        private static float GetPitch(PlayerControllerB local)
        {
            SoundManager sm = SoundManager.Instance;
            if (sm.playerVoicePitches == null)
            {
                return 1f;
            }
            int id = (int)local.playerClientId;
            if (id < 0 || id >= sm.playerVoicePitches.Length)
            {
                return 1f;
            }
            // Clamped to 0.5..2. A missing pitch array or an out-of-range id gives 1.
            return Mathf.Clamp(sm.playerVoicePitches[id], 0.5f, 2f);
        }

        private static bool IsPlayerUnderwater(PlayerControllerB local)
        {
            // Counts as underwater only with the flag set, a collider present, and the camera
            // inside that collider's bounds.
            if (!local.isUnderwater || local.underwaterCollider == null)
            {
                return false;
            }
            return local.underwaterCollider.bounds.Contains(local.gameplayCamera.transform.position);
        }
    }
}
