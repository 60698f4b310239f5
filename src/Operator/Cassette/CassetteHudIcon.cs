/*
 * Swaps the locally owned player's HUD slot image for the sprite of a cassette's shell variant;
 * Refresh finds every slot holding the cassette, including the item-only slot, and calls
 * ApplySlotIcon on each.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace Operator.Cassette
{
    // Shows a held cassette's shell sprite in its HUD inventory slot.

    internal static class CassetteHudIcon
    {
        /// <summary>
        /// Slot number that GetSlotIcon routes to the HUD's item-only icon instead of indexing the
        /// slot icon array.
        /// </summary>
        private const int ItemOnlySlotIndex = 50;

        public static void ApplySlotIcon(PlayerControllerB player, int slot, GrabbableObject item)
        {
            if (player == null || !player.IsOwner)
                return;
            if (!(item is CassetteItem cassette))
                return;

            Image icon = GetSlotIcon(slot);
            if (icon == null)
                return;

            // The sprite depends on both the id and the scrap value, so a change to either needs a
            // Refresh to show.
            Sprite sprite = CassetteIconLibrary.GetIcon(cassette.CassetteId, cassette.scrapValue);
            if (sprite == null) // icon missing from the bundle; keep default
                return;
            icon.sprite = sprite;
        }

        public static void Refresh(CassetteItem cassette)
        {
            if (cassette == null)
                return;

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null || cassette.playerHeldBy != player)
                return;

            GrabbableObject[] slots = player.ItemSlots;
            if (slots != null)
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == cassette)
                        ApplySlotIcon(player, i, cassette);
                }
            }

            if (player.ItemOnlySlot == cassette)
                ApplySlotIcon(player, ItemOnlySlotIndex, cassette);
        }

        private static Image GetSlotIcon(int slot)
        {
            HUDManager hud = HUDManager.Instance;
            if (slot == ItemOnlySlotIndex)
                return hud.itemOnlySlotIcon;

            Image[] icons = hud.itemSlotIcons;
            // Out-of-range slots or a missing icon array give null, which ApplySlotIcon treats as
            // nothing to update.
            return icons == null || slot < 0 || slot >= icons.Length ? null : icons[slot];
        }
    }
}
