/*
 * Adds a HoldRig to every PlayerControllerB after its Start. Priority.First makes this postfix run
 * before other Start postfixes.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), "Start")]
    internal static class HoldRigPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void AddRig(PlayerControllerB __instance)
        {
            HoldRig.Add(__instance);
        }
    }
}
