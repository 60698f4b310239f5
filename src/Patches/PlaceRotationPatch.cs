/*
 * After a player places an item, a placed VideoCameraItem or CassetteItem gets the player's world
 * yaw as floorYRot, truncated to whole degrees. Placements that match the parent's rotation, and
 * all other item types, are left alone.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Operator.Cassette;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), "PlaceGrabbableObject")]
    internal static class PlaceRotationPatch
    {
        [HarmonyPostfix]
        private static void UseWorldYaw(PlayerControllerB __instance, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            if (matchRotationOfParent || placeObject == null)
            {
                return;
            }
            if (!(placeObject is VideoCameraItem) && !(placeObject is CassetteItem))
            {
                return;
            }
            placeObject.floorYRot = (int)__instance.transform.eulerAngles.y;
        }
    }
}
