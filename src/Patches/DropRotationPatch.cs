/*
 * After a player drops an item, a dropped VideoCameraItem or CassetteItem gets floorYRot set to
 * that player's world yaw, truncated to whole degrees. Other items keep the game's rotation.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Operator.Cassette;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), "SetObjectAsNoLongerHeld")]
    internal static class DropRotationPatch
    {
        [HarmonyPostfix]
        private static void UseWorldYaw(PlayerControllerB __instance, GrabbableObject dropObject)
        {
            if (dropObject == null)
            {
                return;
            }
            if (!(dropObject is VideoCameraItem) && !(dropObject is CassetteItem))
            {
                return;
            }
            dropObject.floorYRot = (int)__instance.transform.eulerAngles.y;
        }
    }
}
