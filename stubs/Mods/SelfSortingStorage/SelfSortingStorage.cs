// Stand-in for SelfSortingStorage (zigzag): the Smart Cupboard in the ship, which stores the held item as data (kind, value, save data) and destroys it, and spawns a stored item back.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using SelfSortingStorage.Cupboard;
using Unity.Netcode;
using UnityEngine;

namespace SelfSortingStorage
{
    [BepInPlugin("zigzag.SelfSortingStorage", "SelfSortingStorage", "1.0.6")]
    public sealed class SelfSortingStoragePlugin : BaseUnityPlugin
    {
        private StartOfRound builtFor;

        // The cupboard stands in the ship once the round starts: one trigger stores, one takes the last item back.
        private void LateUpdate()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round == builtFor || round.elevatorTransform == null) return;
            builtFor = round;
            var go = new GameObject("SmartCupboard");
            go.transform.SetParent(round.elevatorTransform, false);
            go.transform.localPosition = new Vector3(4f, 0f, 5f);
            var cupboard = go.AddComponent<SmartCupboard>();
            var store = go.AddComponent<InteractTrigger>();
            store.hoverTip = "Store item : [E]";
            store.onInteract.AddListener(cupboard.StoreObject);
            var take = new GameObject("SmartCupboardTake").AddComponent<InteractTrigger>();
            take.transform.SetParent(go.transform, false);
            take.hoverTip = "Take item : [E]";
            take.onInteract.AddListener(_ => cupboard.Retrieve(cupboard.Stored.Count - 1));
        }
    }
}

namespace SelfSortingStorage.Cupboard
{
    public class SmartCupboard : MonoBehaviour
    {
        public sealed class StoredItem
        {
            public Item Kind;
            public int ScrapValue;
            public int SaveData;
        }

        public readonly List<StoredItem> Stored = new List<StoredItem>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StoreObject(PlayerControllerB player)
        {
            GrabbableObject item = player != null && player.isHoldingObject ? player.currentlyHeldObjectServer : null;
            if (item == null || item.itemProperties == null) return;
            Stored.Add(new StoredItem
            {
                Kind = item.itemProperties,
                ScrapValue = item.scrapValue,
                SaveData = item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0,
            });
            player.DestroyItemInSlotAndSync(player.currentItemSlot);
        }

        // A new copy of the stored item in front of the cupboard, given its value and save data before it spawns.
        public GrabbableObject Retrieve(int index)
        {
            if (index < 0 || index >= Stored.Count || Stored[index].Kind.spawnPrefab == null) return null;
            StoredItem stored = Stored[index];
            Stored.RemoveAt(index);
            GameObject go = Instantiate(stored.Kind.spawnPrefab, transform.parent);
            go.transform.position = transform.position + transform.forward * 0.8f + Vector3.up;
            var item = go.GetComponent<GrabbableObject>();
            item.isInShipRoom = item.isInElevator = true;
            item.isInFactory = false;
            if (stored.Kind.saveItemVariable) item.LoadItemSaveData(stored.SaveData);
            item.SetScrapValue(stored.ScrapValue);
            go.GetComponent<NetworkObject>()?.Spawn();
            return item;
        }
    }
}
