/*
 * Reports damage the local player takes to every VideoCameraItem they carry. The prefix takes a
 * snapshot of health and the carried cameras into a HitState, and Harmony hands that to the
 * postfix. The postfix works out the damage taken and calls ReportHit on each camera once the
 * configured threshold is met.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
    internal static class CrackHitPatch
    {
        [HarmonyPrefix]
        private static void Before(PlayerControllerB __instance, out HitState __state)
        {
            // __state must be set on every path. A Health of -1 tells the postfix to do nothing.
            __state = new HitState();
            if (__instance != StartOfRound.Instance.localPlayerController || !__instance.IsOwner)
            {
                return;
            }
            if (__instance.isPlayerDead || !__instance.AllowPlayerDeath())
            {
                return;
            }
            __state.Health = __instance.health;
            VideoCameraItem.GetCarried(__instance, __state.Cameras);
        }

        [HarmonyPostfix]
        private static void After(PlayerControllerB __instance, int damageNumber, HitState __state)
        {
            if (__state.Health < 0 || __state.Cameras.Count == 0)
            {
                return;
            }
            // If health is unchanged and the player is still alive, the hit had no effect, so
            // nothing is reported.
            if (__instance.health == __state.Health && !__instance.isPlayerDead)
            {
                return;
            }
            // Takes the larger of the requested damage and the actual health drop. For example,
            // damageNumber 20 with health going from 15 to 0 gives max(20, 15) = 20.
            int taken = Mathf.Max(damageNumber, __state.Health - __instance.health);
            // The threshold is floored at 1, so a zero or negative setting still ignores
            // zero-damage hits.
            if (taken < Mathf.Max(1, VideoCameraConfig.CrackDamageThreshold.Value))
            {
                return;
            }
            foreach (VideoCameraItem camera in __state.Cameras)
            {
                if (camera != null)
                {
                    camera.ReportHit(taken);
                }
            }
        }

        internal sealed class HitState
        {
            public int Health = -1;
            public List<VideoCameraItem> Cameras = new List<VideoCameraItem>();
        }
    }
}
