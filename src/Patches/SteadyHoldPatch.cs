/*
 * After the local player's LateUpdate, this calls SteadyArms on a held VideoCameraItem.
 * HarmonyAfter orders this postfix after the patches from the two listed Harmony IDs, when those
 * are present.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    [HarmonyAfter("com.modder.firstpersonview", "com.modder.cameraoverhaul")]
    internal static class SteadyHoldPatch
    {
        [HarmonyPostfix]
        private static void Steady(PlayerControllerB __instance)
        {
            if (__instance != StartOfRound.Instance.localPlayerController)
            {
                return;
            }
            if (__instance.currentlyHeldObjectServer is VideoCameraItem camera)
            {
                camera.SteadyArms(__instance);
            }
        }
    }
}
