/*
 * After a player switches item slots, this passes the slot and its item to
 * CassetteHudIcon.ApplySlotIcon. Priority.Last makes this postfix run after other postfixes on the
 * same method, so its icon change is applied last.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Operator.Cassette;

namespace Operator.Patches
{
    [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
    internal static class SlotIconPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ApplyTint(PlayerControllerB __instance, int slot, GrabbableObject fillSlotWithItem)
        {
            if (fillSlotWithItem == null)
            {
                return;
            }
            CassetteHudIcon.ApplySlotIcon(__instance, slot, fillSlotWithItem);
        }
    }
}
