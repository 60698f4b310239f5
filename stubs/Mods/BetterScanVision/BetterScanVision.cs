// Stand-in for BetterScanVision (DBJ): its own night-vision light on the local player's camera, brighter than the game's, lit while the player is inside the facility and alive.
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BetterScanVision
{
    [BepInPlugin("DBJ.BetterScanVision", "BetterScanVision", "1.1.0")]
    public sealed class BetterScanVisionPlugin : BaseUnityPlugin
    {
        private void LateUpdate()
        {
            PlayerControllerB player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (player != null && player.gameplayCamera != null) PlayerControllerBPatches.Follow(player);
        }
    }

    public static class PlayerControllerBPatches
    {
        internal static Light nightVision;

        internal static void Follow(PlayerControllerB player)
        {
            if (nightVision == null || nightVision.transform.parent != player.gameplayCamera.transform)
            {
                if (nightVision != null) Object.Destroy(nightVision.gameObject);
                var go = new GameObject("BetterScanVisionLight");
                go.transform.SetParent(player.gameplayCamera.transform, false);
                nightVision = go.AddComponent<Light>();
                nightVision.type = LightType.Point;
                nightVision.range = 70f;
                nightVision.intensity = 900f;
                go.AddComponent<HDAdditionalLightData>();
            }
            bool on = player.isInsideFactory && !player.isPlayerDead;
            if (on != nightVision.enabled) BepInEx.Logging.Logger.CreateLogSource("BetterScanVision").LogInfo($"Night vision light {(on ? "on" : "off")}");
            nightVision.enabled = on;
        }
    }
}
