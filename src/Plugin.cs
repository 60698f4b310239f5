/*
 * Acts as the BepInEx entry point for the camcorder mod. On load it registers Netcode serializers
 * for four primitive types, reads config, creates input bindings, registers the camcorder and
 * cassettes, applies Harmony patches and compat hooks, and can warm up the recording pipeline. On
 * quit it cleans up cassette files and detaches the screen render texture from cameras.
 * VideoCameraRegistrar adds the camcorder to the store with a price read from StoreCostSync.
 * StoreCostSync uses named Netcode messages: clients ask for the host's price, the host answers
 * per client, and Unregister clears the cached value for the next session.
 */
using System;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using Operator.Cassette;
using Operator.Compat;
using Operator.Input;
using Operator.Recording;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using CollectionsAllocator = Unity.Collections.Allocator;

namespace Operator;

/// <summary>
/// The hard dependencies stop BepInEx from loading this plugin when they are missing. The soft ones
/// only make those mods load first when they are installed.
/// </summary>
[BepInPlugin("com.ralnotra.operator", "Operator", "1.1.0")]
[BepInDependency("com.github.teamxiaolan.dawnlib", "0.9.0")]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]

// Optional: render distance, performance, store, radar, and menu patches.
[BepInDependency("com.fumiko.CullFactory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ShaosilGaming.GeneralImprovements", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("LethalSponge", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Zaggy1024.OpenBodyCams", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zigzag.SelfSortingStorage", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Instance stays null until Awake runs.
    /// </summary>
    public static Plugin Instance { get; private set; }
    public static ManualLogSource Log { get; private set; }
    /// <summary>
    /// Created in Awake, after the config has been initialized.
    /// </summary>
    internal static OperatorInputs Inputs { get; private set; }

    /// <summary>
    /// Uses the same id as the plugin GUID. PatchAll in Awake applies every Harmony patch in this
    /// assembly.
    /// </summary>
    private readonly Harmony _harmony = new("com.ralnotra.operator");

    /// <summary>
    /// Adds memcpy serializers and IEquatable equality checkers so NetworkVariable&lt;T&gt; can
    /// sync bool, int, float and double. A failure is only logged, so loading still continues.
    /// </summary>
    private static void RegisterNetworkVariableTypes()
    {
        try
        {
            NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<bool>();
            NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<bool>();
            NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<int>();
            NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<int>();
            NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<float>();
            NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<float>();
            NetworkVariableSerializationTypes.InitializeSerializer_UnmanagedByMemcpy<double>();
            NetworkVariableSerializationTypes.InitializeEqualityChecker_UnmanagedIEquatable<double>();
        }
        catch (Exception e)
        {
            Log.LogWarning($"Could not register network variable types, {e.Message}");
        }
    }

    /// <summary>
    /// Instance and Log are set first because every later step may log through Plugin.Log.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        RegisterNetworkVariableTypes();
        // This runs before anything reads RecordingEnabled, StoreCost or the render sizes.
        VideoCameraConfig.Initialize(Config);
        Inputs = new OperatorInputs();

        VideoCameraRegistrar.Register();
        CassetteRegistrar.Register();

        CassetteLibrary.Load();
        EnemyBountyLoader.Hook();
        AssetsLoader.WarmAudioClips();

        // Harmony patches are applied only after the item, cassettes and hooks are registered.
        _harmony.PatchAll();
        LethalSpongeCompat.Init();
        SelfSortingStorageCompat.Init();

        if (VideoCameraConfig.RecordingEnabled.Value)
        {
            PrewarmRecording();
        }

        // A static handler, so it works without this component instance.
        Application.quitting += OnApplicationQuitting;

        Log.LogInfo("Operator is loaded!");
    }

    /// <summary>
    /// Start long-running setup before the player presses Record.
    /// This avoids file checks, process startup, allocations, and GPU setup during capture.
    /// </summary>
    private static void PrewarmRecording()
    {
        // Fire and forget.
        FfmpegLocator.InitAsync().ContinueWith(_ => VideoEncoder.PrewarmAsync(), TaskScheduler.Default);

        // Make sure storage folders exist before the first recording starts.
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // every launch.
            System.IO.Directory.CreateDirectory(Recorder.GetOutputDirectory());
            System.IO.Directory.CreateDirectory(Recorder.GetActiveRecordingDirectory());
        }
        catch (Exception e) { Log.LogDebug($"Could not create recording directories yet: {e.Message}"); }

        // Keep a few frame buffers ready so readback does not allocate every frame.
        int poolW = 32, poolH = 32;
        // If GetRenderSize or GetReadbackSize throws, poolW and poolH keep 32x32, so the readback
        // prewarm below still gets a valid size. If only PrewarmPool throws, the computed size is
        // used.
        try
        {
            var (renderW, renderH) = VideoCameraConfig.GetRenderSize();
            (poolW, poolH) = VideoCameraConfig.GetReadbackSize(renderW, renderH);
            VideoPipe.PrewarmPool(poolW, poolH, Constants.Recording.PrewarmedFrameBuffers);
        }
        catch (Exception e) { Log.LogDebug($"Could not prewarm frame pool: {e.Message}"); }

        // Prime the GPU readback system with a request that gets released immediately.
        PrewarmAsyncReadback(poolW, poolH);
    }

    /// <summary>
    /// Creates a temporary ARGB32 texture and queues one GPU readback whose data is ignored. The
    /// callback releases and destroys the texture, so nothing stays allocated.
    /// </summary>
    private static void PrewarmAsyncReadback(int width, int height)
    {
        var rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
        {
            name = "OPERATOR_Prewarm"
        };
        rt.Create();

        AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
        {
            // Unity's overloaded == is also true for an object that was already destroyed. In that
            // case cleanup is skipped.
            if (rt == null)
            {
                return;
            }
            rt.Release();
            UnityEngine.Object.Destroy(rt);
        });
    }

    /// <summary>
    /// Both cleanup calls sit in one try, so a failure there still lets ClearScreenTargets run.
    /// </summary>
    private static void OnApplicationQuitting()
    {
        try
        {
            CassetteLibrary.CleanupUnsaved();
            CassetteLibrary.PruneAllReceived();
        }
        catch (Exception e) { Log.LogWarning($"Failed to clean up cassette files on quit: {e.Message}"); }

        // Detach the screen texture from cameras.
        ClearScreenTargets();
    }

    private static void ClearScreenTargets()
    {
        // FindObjectsOfTypeAll also returns inactive and non-scene cameras.
        var cams = Resources.FindObjectsOfTypeAll<Camera>();
        foreach (var c in cams)
        {
            if (c == null)
            {
                continue;
            }

            RenderTexture rt = c.targetTexture;
            // Only a target whose name matches the screen texture is cleared. Other cameras keep
            // their render targets.
            if (rt != null && rt.name == Constants.Assets.PrefabScreenTextureName)
            {
                c.targetTexture = null;
            }
        }
    }
}

/// <summary>
/// Registers the camcorder item.
/// </summary>
internal static class VideoCameraRegistrar
{
    /// <summary>
    /// The key combines the content namespace and the item key from Constants.
    /// </summary>
    private static readonly NamespacedKey<DawnItemInfo> ItemKey = NamespacedKey<DawnItemInfo>.From(Constants.PluginMetadata.ContentNamespace, Constants.PluginMetadata.ItemKey);

    /// <summary>
    /// Returns quietly if the bundle or the item fails to load. Without a spawnPrefab it logs an
    /// error and registers nothing.
    /// </summary>
    public static void Register()
    {
        if (!AssetsLoader.TryLoadBundle()) return;
        var item = AssetsLoader.CameraItem;
        if (item == null) return;

        item.floorYOffset = Constants.Camera.FloorYOffset;
        // When Dawn saving is off, the item does not persist its saved variable across reloads.
        item.saveItemVariable = CameraPersistence.IsDawnItemSaving();
        if (!item.saveItemVariable)
        {
            Plugin.Log.LogInfo("Dawn item saving is turned off, so camcorder will not keep its tape or damage after a reload.");
        }

        if (item.spawnPrefab == null)
        {
            Plugin.Log.LogError("Camcorder item has no spawnPrefab. Camcorder is disabled.");
            return;
        }

        RegisterPrefab(item.spawnPrefab);
        DawnLib.DefineItem(ItemKey, item, info =>
        {
            info.DefineShop(shop =>
            {
                // A FuncProvider is used so Dawn reads StoreCostSync.Cost every time it prices the
                // item, not once at registration.
                shop.OverrideCost(new FuncProvider<int>(() => StoreCostSync.Cost));
            });
        });
        Plugin.Log.LogInfo("Registered Camcorder item.");
    }

    private static void RegisterPrefab(GameObject itemPrefab)
    {
        if (itemPrefab.TryGetComponent(out NetworkObject networkObject))
        {
            // Disables Netcode's automatic parent syncing for this prefab's NetworkObject.
            networkObject.AutoObjectParentSync = false;
        }
        else
        {
            Plugin.Log.LogWarning("Camcorder prefab has no NetworkObject.");
        }

        DawnLib.RegisterNetworkPrefab(itemPrefab);
    }
}

/// <summary>
/// Keeps the Camcorder store price matching the host. Remote players read the
/// host's value, while the host and solo play read their own config.
/// </summary>
internal static class StoreCostSync
{
    private const string MsgCost = "Op_StoreCost";       // host to clients
    private const string MsgRequest = "Op_StoreCostReq"; // client to host, on join

    /// <summary>
    /// _registered prevents handlers from being registered twice. _hasHostValue stays false until a
    /// valid cost arrives from the server.
    /// </summary>
    private static bool _registered;
    private static bool _hasHostValue;
    private static int _hostValue;

    /// <summary>The price to charge: the host's value for remote clients, else the local config.</summary>
    internal static int Cost
    {
        get
        {
            // If NetworkManager.Singleton is null, the property read throws, and any exception
            // returns 20.
            try
            {
                var nm = NetworkManager.Singleton;
                // Example: a remote client that received 35 returns 35. Before the reply arrives,
                // it falls back to its own config value.
                if (nm.IsListening && !nm.IsServer && _hasHostValue) return _hostValue; // remote client uses host value
                return VideoCameraConfig.StoreCost.Value;                               // host / solo uses its own config
            }
            catch { return 20; }
        }
    }

    /// <summary>Wire everything up once Netcode is ready. Safe to call more than once.</summary>
    internal static void Register()
    {
        var nm = NetworkManager.Singleton;
        // Does nothing until CustomMessagingManager exists, and does nothing after a successful
        // registration.
        if (nm.CustomMessagingManager == null || _registered) return;

        // The cost handler is registered on both host and client. On the host, messages that are
        // not from the server id are ignored.
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgCost, OnCost);
        if (nm.IsServer)
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgRequest, OnRequest);
            // A new client can get the price twice, once on connect and once from its request.
            // OnCost just overwrites the value, so this is harmless.
            nm.OnClientConnectedCallback += SendToClient;
        }
        else
        {
            // Ask the host for its price now that our handler is registered.
            using var w = new FastBufferWriter(1, CollectionsAllocator.Temp);
            // OnRequest never reads the body, so one placeholder byte is enough.
            byte b = 0; w.WriteValueSafe(in b);
            nm.CustomMessagingManager.SendNamedMessage(MsgRequest, NetworkManager.ServerClientId, w);
        }
        _registered = true;
    }

    /// <summary>Clean up on connection shutdown so a new session starts fresh.</summary>
    internal static void Unregister()
    {
        var nm = NetworkManager.Singleton;
        if (nm.CustomMessagingManager != null)
        {
            try { nm.CustomMessagingManager.UnregisterNamedMessageHandler(MsgCost); } catch { }
            try { nm.CustomMessagingManager.UnregisterNamedMessageHandler(MsgRequest); } catch { }
        }
        // Removing a handler that was never added is a no-op for C# events.
        nm.OnClientConnectedCallback -= SendToClient;
        // Clearing the cached value makes Cost fall back to the local config until the next host
        // value arrives.
        _hasHostValue = false;
        _hostValue = 0;
        _registered = false;
    }

    private static void SendToClient(ulong clientId)
    {
        var nm = NetworkManager.Singleton;
        if (!nm.IsServer || nm.CustomMessagingManager == null) return;
        // A 4-byte buffer fits the single int written below.
        if (clientId == nm.LocalClientId) return; // the host doesn't need its own cost echoed back
        using var w = new FastBufferWriter(4, CollectionsAllocator.Temp);
        int cost = VideoCameraConfig.StoreCost.Value;
        w.WriteValueSafe(in cost);
        nm.CustomMessagingManager.SendNamedMessage(MsgCost, clientId, w);
    }

    private static void OnRequest(ulong from, FastBufferReader reader)
    {
        SendToClient(from); // a client joined and is asking for the host's price
    }

    private static void OnCost(ulong from, FastBufferReader reader)
    {
        // ServerClientId is the host, so only the server can set the price.
        if (from != NetworkManager.ServerClientId) return; // only honor the host
        // Values are clamped, so anything above StoreCostMax is stored as StoreCostMax. If the
        // read fails, the previous value and flag are kept.
        try { reader.ReadValueSafe(out int v); _hostValue = UnityEngine.Mathf.Clamp(v, Constants.ConfigRanges.StoreCostMin, Constants.ConfigRanges.StoreCostMax); _hasHostValue = true; }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not read store cost from host: {e.Message}"); return; }
        Plugin.Log.LogDebug($"Store cost set by host to {_hostValue}.");
    }
}
