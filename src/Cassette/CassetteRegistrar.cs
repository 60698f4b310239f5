/*
 * Registers the cassette scrap item with DawnLib once its assets load from the bundle. Register
 * stops with an error log if the item or its spawn prefab is missing. Otherwise it adjusts the
 * prefab's network and layer settings, sets the scrap value range from config, defines the item
 * and registers the prefab for networking. The two public properties are assigned only at the very
 * end, so they stay null after any early return.
 */
using BepInEx.Logging;
using Dawn;
using Operator.Cassette;
using Unity.Netcode;
using UnityEngine;

namespace Operator.Cassette;

internal static class CassetteRegistrar
{
    private static readonly NamespacedKey<DawnItemInfo> ItemKey = NamespacedKey<DawnItemInfo>.From(Constants.PluginMetadata.ContentNamespace, Constants.Cassette.ItemKey);
    public static Item CassetteItemSO { get; private set; } = null!;
    public static GameObject CassettePrefab { get; private set; } = null!;

    public static void Register()
    {
        if (!AssetsLoader.TryLoadBundle())
            return;

        var itemInstance = AssetsLoader.LoadOptionalAsset<Item>(Constants.Cassette.ItemAssetName);
        if (itemInstance == null)
        {
            Plugin.Log.LogError("Cassette item 'CassetteItem' is missing from the bundle. Cassettes are disabled.");
            return;
        }

        // A prefab already set on the item asset wins. The standalone prefab asset is only a
        // fallback, and it is written back onto the item so the item spawns it.
        var spawnPrefab = itemInstance.spawnPrefab;
        if (spawnPrefab == null)
        {
            spawnPrefab = AssetsLoader.LoadOptionalAsset<GameObject>(Constants.Cassette.PrefabAssetName);
            if (spawnPrefab != null)
                itemInstance.spawnPrefab = spawnPrefab;
        }

        if (spawnPrefab == null)
        {
            Plugin.Log.LogError("Cassette spawn prefab is missing. Cassettes are disabled.");
            return;
        }

        if (spawnPrefab.TryGetComponent<NetworkObject>(out var network))
            network.AutoObjectParentSync = false;
        else
            Plugin.Log.LogWarning("Cassette prefab has no NetworkObject.");

        // NameToLayer returns -1 for an unknown layer name, and in that case the prefab keeps its
        // own layer.
        var propsLayer = LayerMask.NameToLayer("Props");
        if (propsLayer >= 0)
            spawnPrefab.layer = propsLayer;

        itemInstance.isScrap = true;
        // Value range from config: a base of 5 gives 5..50, while a base of 0 gives min 1 and max
        // 2, so max always exceeds min.
        itemInstance.minValue = Mathf.Max(1, VideoCameraConfig.FlatBaseValue.Value);
        itemInstance.maxValue = Mathf.Max(itemInstance.minValue + 1, VideoCameraConfig.FlatBaseValue.Value * 10);
        itemInstance.saveItemVariable = true;
        itemInstance.canBeGrabbedBeforeGameStart = true;

        DawnLib.DefineItem(ItemKey, itemInstance, _ => { });

        DawnLib.RegisterNetworkPrefab(spawnPrefab);
        CassetteItemSO = itemInstance;
        CassettePrefab = spawnPrefab;

        Plugin.Log.LogInfo("Registered Cassette item.");
    }
}
