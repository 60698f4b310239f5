using GameNetcodeStuff;
using HarmonyLib;
using Operator.Rendering;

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
