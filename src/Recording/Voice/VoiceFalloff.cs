/*
 * Works out how the local player's voice reaches a camera: direct and room levels over distance,
 * whether the speaker can be heard at all, where the mouth is, and stereo pan gains for the
 * direction. VoiceChainController calls these every frame.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Operator.Recording.Voice
{
    internal static class VoiceFalloff
    {
        internal static void GetLevels(float distance, bool inside, AudioSource? source,
                                       out float direct, out float room)
        {
            // Distance is floored at 1 cm so the 1/d terms stay finite.
            float d = Mathf.Max(0.01f, distance);
            float reverbRef = inside ? Constants.Audio.EchoIndoorDistance : Constants.Audio.EchoOutdoorDistance;
            float range = Mathf.Max(1f, VideoCameraConfig.VoiceRange.Value);
            // Scales distance so that the configured range maps onto Constants.Audio.VoiceRange
            // before the curve is read. For example, a configured range twice that constant halves
            // the lookup distance.
            float dist = VoiceCurve.At(source, d * Constants.Audio.VoiceRange / range);
            // Normalizes direct (1/d) and room (1/reverbRef) so their combined power is 1 before
            // the curve and near boost are applied. At d = reverbRef, both terms come out as 1/√2.
            float denom = Mathf.Sqrt(
                1f / (d * d) + 1f / (reverbRef * reverbRef));
            // The near boost is (NearReference / d)^NearExponent beyond NearReference and 1 within
            // it, and it never drops below NearFloor.
            float boost = Mathf.Max(Constants.Audio.NearFloor,
                                    Mathf.Pow(Constants.Audio.NearReference / Mathf.Max(d, Constants.Audio.NearReference),
                                              Constants.Audio.NearExponent));
            direct = (dist / d) / denom * boost;
            room = (dist / reverbRef) / denom * boost;
        }

        internal static float HeldRoom(bool inside)
        {
            float reverbRef = inside ? Constants.Audio.EchoIndoorDistance : Constants.Audio.EchoOutdoorDistance;
            // For a held camera, the room level is a constant distance divided by the reverb
            // reference.
            return Constants.Audio.HeldRoomDistance / reverbRef;
        }

        internal static bool CanHear(PlayerControllerB speaker, bool cameraInside)
        {
            // Dead speakers, and speakers on the other side of the factory boundary from the
            // camera, cannot be heard.
            return !speaker.isPlayerDead && speaker.isInsideFactory == cameraInside;
        }

        /// <summary>
        /// Falls back from the eye, to the gameplay camera, to the player transform.
        /// </summary>
        internal static Vector3 MouthOf(PlayerControllerB speaker)
        {
            Transform? eye = speaker.playerEye;
            if (eye != null)
            {
                return eye.position;
            }
            Camera? cam = speaker.gameplayCamera;
            return cam != null ? cam.transform.position : speaker.transform.position;
        }

        internal static void GetPan(Vector3 mouth, Vector3 origin, Vector3 right, Vector3 forward,
                                    out float left, out float rightGain)
        {
            // A source within 0.0001 of the origin gets full gain on both channels.
            Vector3 to = mouth - origin;
            float magnitude = to.magnitude;
            if (magnitude <= 0.0001f)
            {
                left = 1f;
                rightGain = 1f;
                return;
            }

            // Pans two virtual sources 15° (0.2617994 rad) either side of the direction and
            // divides their average by coneWidthGain. For a source straight ahead, the pans are
            // ±0.2588, each channel averages to about 0.695, and dividing by coneWidthGain ≈ 0.695
            // gives 1 on both sides.
            float spread = 0.2617994f;
            float spreadSin = Mathf.Sin(spread);
            float coneWidthGain = 0.5f * Mathf.Sqrt(2f - spreadSin * spreadSin);

            Vector3 dir = to / magnitude;
            float r = Vector3.Dot(dir, right);
            float f = Vector3.Dot(dir, forward);
            // horizontal falls below 1 when the source is above or below the camera, which pulls
            // both pans toward the centre.
            float horizontal = Mathf.Sqrt(r * r + f * f);
            // theta is the bearing: 0 straight ahead and +90° to the right.
            float theta = Mathf.Atan2(r, f);

            float pan0 = horizontal * Mathf.Sin(theta - spread);
            float pan1 = horizontal * Mathf.Sin(theta + spread);

            left = 0.5f * (PanLeft(pan0) + PanLeft(pan1)) / coneWidthGain;
            rightGain = 0.5f * (PanRight(pan0) + PanRight(pan1)) / coneWidthGain;

            // Rescales so the louder channel never exceeds 1.
            float loudest = Mathf.Max(left, rightGain);
            if (loudest > 1f)
            {
                left /= loudest;
                rightGain /= loudest;
            }
        }

        /// <summary>
        /// This is a constant-power law, since left² + right² = 1. Pan 0 gives about 0.707 per
        /// side; pan 1 gives 0 on the left and 1 on the right.
        /// </summary>
        private static float PanLeft(float pan)
        {
            return (Mathf.Sqrt(2f - pan * pan) - pan) * 0.5f;
        }

        private static float PanRight(float pan)
        {
            return (Mathf.Sqrt(2f - pan * pan) + pan) * 0.5f;
        }
    }
}
