/*
 * After AudioSource.PlayOneShot(clip, volumeScale) returns, this passes the same source, clip and
 * scale to ShadowOneShotMirror.MirrorAll.
 */
using HarmonyLib;
using Operator.Recording;
using UnityEngine;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(AudioSource))]
    internal static class AudioSourceOneShotPatch
    {
        [HarmonyPatch("PlayOneShot", typeof(AudioClip), typeof(float))]
        [HarmonyPostfix]
        private static void MirrorScaled(AudioSource __instance, AudioClip clip, float volumeScale, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix skipped the real call; then nothing
            // played, so nothing is mirrored.
            if (!__runOriginal)
            {
                return;
            }
            ShadowOneShotMirror.MirrorAll(__instance, clip, volumeScale);
        }
    }
}
