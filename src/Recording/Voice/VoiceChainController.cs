/*
 * Each frame, works out how the local player's voice should sound from the camera's position, then
 * sets the chain's filters and MicCapture gains. VoiceTargets supplies the filter targets, while
 * VoiceFalloff and ShadowAudio supply distance levels, panning and occlusion. Values ease toward
 * their targets instead of jumping. While the camera is held, levels come from HeldRoom with no
 * occlusion, directivity or pan; otherwise distance, facing and line of sight shape them. Until
 * Configure is called, Update sets nothing, because every component reference is null.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Operator.Recording.Voice
{
    internal sealed class VoiceChainController : MonoBehaviour
    {
        private AudioLowPassFilter? _lp;
        private AudioHighPassFilter? _hp;
        private AudioReverbFilter? _rv;
        private PitchFilter? _pitch;
        private MicCapture? _capture;
        private Transform? _camera;

        private float _cutoff = 20000f;
        private float _q = 1f;
        /// <summary>
        /// These smoothed values carry over between frames. They start at full dry level, no room,
        /// a flat shelf and unity pan.
        /// </summary>
        private float _dry = 1f;
        private float _room;
        private float _shelf;
        private float _panLeft = 1f;
        private float _panRight = 1f;
        /// <summary>
        /// Occlusion state passed by ref to ShadowAudio.GetOcclusionCutoff, which updates it from
        /// frame to frame.
        /// </summary>
        private float _occludeCutoff = Constants.Audio.ShadowOccludeBypassCutoff;
        private float _openness = 1f;
        private float _occludeCheckAt;
        private bool _occluded;
        private bool _inside;
        private bool _submerged;
        private bool _held;

        public void Configure(AudioLowPassFilter lp, AudioHighPassFilter hp, AudioReverbFilter rv, PitchFilter pitch,
                              MicCapture capture, Transform? camera)
        {
            _lp = lp;
            _hp = hp;
            _rv = rv;
            _pitch = pitch;
            _capture = capture;
            _camera = camera;
        }

        public void SetRoom(bool inside)
        {
            _inside = inside;
        }

        public void SetSubmerged(bool submerged)
        {
            _submerged = submerged;
        }

        public void SetHeld(bool held)
        {
            _held = held;
        }

        /// <summary>
        /// Called while the camera is held, so that the next unheld frame starts unoccluded instead
        /// of from stale state.
        /// </summary>
        private void ResetOcclusion()
        {
            _occluded = false;
            _occludeCheckAt = 0f;
            _openness = 1f;
            _occludeCutoff = Constants.Audio.ShadowOccludeBypassCutoff;
        }

        internal void Update()
        {
            PlayerControllerB? local = GameNetworkManager.Instance.localPlayerController;
            // While held with a local player, the player's own position decides inside or outside.
            // Otherwise the value last passed to SetRoom is used.
            bool inside = _held && local != null ? local.isInsideFactory : _inside;
            VoiceTargets targets = VoiceTargets.Get(local, inside);

            // These defaults apply when the speaker can't be heard: silent direct and room levels,
            // flat shelf, centred pan, and the VoiceTargets cutoff.
            float direct = 0f;
            float roomLevel = 0f;
            float shelfDb = 0f;
            float panLeft = 1f;
            float panRightGain = 1f;
            float cutoffTarget = targets.LowpassCutoff;

            if (local != null && _camera != null && VoiceFalloff.CanHear(local, inside))
            {
                Vector3 mouth = VoiceFalloff.MouthOf(local);
                Vector3 origin = _camera.position;
                float distance = Vector3.Distance(mouth, origin);
                float directivityDb = _held ? 0f : ShadowVoiceChat.DirectivityWeight(local, mouth, origin);
                // Scales the directivity in dB by a constant and converts it to linear gain as
                // 10^(dB/20).
                float directivityGain = Mathf.Pow(10f, Constants.Audio.ShadowVoiceDirectivityLow * directivityDb / 20f);
                // The shelf drops 16 dB per unit of directivity weight.
                shelfDb = -16f * directivityDb;
                float projection = 1f;

                if (_held)
                {
                    ResetOcclusion();
                }
                else
                {
                    _occludeCutoff = ShadowAudio.GetOcclusionCutoff(mouth, origin,
                        Constants.Audio.VoiceRange, _occludeCutoff, ref _occluded, ref _occludeCheckAt,
                        ref _openness);
                    // Blends from the occluded gain at openness 0 up to 1 at openness 1.
                    projection = Mathf.Lerp(Constants.Audio.ShadowOccludeGain, 1f, _openness);
                    VoiceFalloff.GetPan(mouth, origin, _camera.right, _camera.forward, out panLeft, out panRightGain);
                }

                // Whichever is lower wins: the effect cutoff or the occlusion cutoff.
                cutoffTarget = Mathf.Min(cutoffTarget, _occludeCutoff);

                if (_held)
                {
                    direct = 1f;
                    roomLevel = VoiceFalloff.HeldRoom(inside);
                }
                else
                {
                    VoiceFalloff.GetLevels(distance, inside, null, out direct, out roomLevel);
                    direct *= directivityGain * projection;
                }
            }

            // The smoothing rate is about 8 per second. At 60 fps, deltaTime 0.0167 gives t ≈
            // 0.13, so each frame closes about 13% of the remaining gap. The clamp to 1 makes a
            // long frame snap straight to the target.
            float t = Mathf.Clamp01(Time.deltaTime * 8f);
            _cutoff = Mathf.Lerp(_cutoff, cutoffTarget, t);
            _q = Mathf.Lerp(_q, targets.LowpassQ, t);

            if (_lp != null)
            {
                _lp.cutoffFrequency = _cutoff;
                _lp.lowpassResonanceQ = _q;
            }
            if (_hp != null)
            {
                // Filter enables switch at once; only cutoff, Q and gains are eased.
                _hp.enabled = targets.HighpassOn;
            }
            if (_rv != null)
            {
                _rv.enabled = targets.ReverbOn;
            }

            _pitch?.SetRatio(targets.PitchRatio);

            _dry = Mathf.Lerp(_dry, direct, t);
            _room = Mathf.Lerp(_room, roomLevel, t);
            _shelf = Mathf.Lerp(_shelf, shelfDb, t);
            _panLeft = Mathf.Lerp(_panLeft, panLeft, t);
            _panRight = Mathf.Lerp(_panRight, panRightGain, t);

            if (_capture != null)
            {
                // MicCapture receives the eased values, not the raw targets.
                _capture.SetGains(_dry, _room, _shelf, _panLeft, _panRight);
                _capture.SetRoom(inside);
                _capture.SetSubmerged(_submerged);
            }
        }
    }
}
