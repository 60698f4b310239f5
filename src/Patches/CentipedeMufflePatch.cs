/*
 * Tracks which CentipedeAI is clinging to the local player. The ClingToPlayer postfix registers it
 * with EnemyVoiceMuffle only when the target is the local player, and the StopClingingToPlayer
 * prefix clears it whoever the target was.
 */
using HarmonyLib;
using Operator.Recording.Voice;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(CentipedeAI))]
    internal static class CentipedeMufflePatch
    {
        [HarmonyPatch("ClingToPlayer")]
        [HarmonyPostfix]
        private static void OnClingToPlayer(CentipedeAI __instance, GameNetcodeStuff.PlayerControllerB playerScript)
        {
            GameNetcodeStuff.PlayerControllerB? local = GameNetworkManager.Instance.localPlayerController;
            if (local != null && playerScript == local)
            {
                EnemyVoiceMuffle.SetFlea(__instance);
            }
        }

        [HarmonyPatch("StopClingingToPlayer")]
        [HarmonyPrefix]
        private static void OnStopClingingToPlayer(CentipedeAI __instance)
        {
            // This runs before the game's release logic and has no player check, so any instance
            // is cleared.
            EnemyVoiceMuffle.ClearFlea(__instance);
        }
    }
}
