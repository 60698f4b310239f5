/*
 * Harmony patches hook the game's round, ship, terminal, TV, quota and voice-refresh methods and
 * forward each event to the mod's cassette, camera, networking and bounty code. Many hooks wrap
 * their calls in try/catch and log, so an error in mod code does not propagate into the patched
 * game method. Server-only work checks IsServer inside the postfix, while HeldSyncPatch instead
 * runs only on clients. ProfilingPatch is applied only in debug builds and brackets a list of the
 * mod's own hot methods with Unity profiler samples.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Operator.Cassette;
using Operator.Recording;
using Operator.Recording.Voice;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Operator.Patches;

/// <summary>
/// Wraps each target method in a profiler sample named by its marker. Prefix begins the sample and
/// Finalizer ends it, and both find the marker handle through the original method's runtime handle.
/// </summary>
[HarmonyPatch]
internal static class ProfilingPatch
{
    /// <summary>
    /// Maps a patched method's runtime method handle to its profiler marker handle. TargetMethods
    /// rebuilds it before any patch runs.
    /// </summary>
    private static Dictionary<IntPtr, IntPtr> _handles;

    /// <summary>
    /// Each entry gives a marker name, a declaring type and a method name. An entry whose method
    /// can't be found is skipped with a warning and is not fatal.
    /// </summary>
    private static (string Marker, Type Type, string Method)[] GetTargets() => new[]
    {
        ("Operator.Item.LateUpdate",       typeof(VideoCameraItem),               "LateUpdate"),
        ("Operator.Feed.Render",           typeof(VideoCameraItem),               nameof(VideoCameraItem.RenderFeed)),
        ("Operator.Feed.Osd",              typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawFeedOsd)),
        ("Operator.Post.Probe",            typeof(VideoCameraItem),               nameof(VideoCameraItem.SampleRawFeedAmbient)),
        ("Operator.Post.Focus",            typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawAutoFocusBlur)),
        ("Operator.Post.Exposure",         typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawExposureAdaptation)),
        ("Operator.Post.Night",            typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawNightVision)),
        ("Operator.Post.Wall",             typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawOcclusionOverlay)),
        ("Operator.Post.Glass",            typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawGlassDamage)),
        ("Operator.Post.Glare",            typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawVeilingGlare)),
        ("Operator.Post.Look",             typeof(VideoCameraItem),               nameof(VideoCameraItem.DrawCamcorderLook)),
        ("Operator.Hud.Late",              typeof(LateHud),                       nameof(LateHud.Render)),
        ("Operator.Weather.Suppress",      typeof(VideoCameraItem),               nameof(VideoCameraItem.SuppressFeedWeather)),

        ("Operator.Rec.Start",             typeof(VideoCameraItem),               nameof(VideoCameraItem.TryStartRecording)),
        ("Operator.Rec.Capture",           typeof(FrameCapture),                  nameof(FrameCapture.CaptureFrame)),
        ("Operator.Rec.Readback",          typeof(FrameCapture),                  nameof(FrameCapture.OnReadback)),
        ("Operator.Rec.Finalize",          typeof(Recorder),                      "FinalizeOnMainThread"),

        ("Operator.Audio.Filter",          typeof(AudioCapture),                  nameof(AudioCapture.OnAudioFilterRead)),
        ("Operator.Audio.Shadow",          typeof(ShadowVoicePool),               nameof(ShadowVoicePool.Mix)),
        ("Operator.Audio.Remote",          typeof(RemoteVoices),                  nameof(RemoteVoices.Mix)),
        ("Operator.Audio.Reverb",          typeof(ReverbBus),                     nameof(ReverbBus.Process)),
        ("Operator.Audio.CamMic",          typeof(CamcorderMic),                  nameof(CamcorderMic.Process)),
        ("Operator.Audio.Enqueue",         typeof(AudioPipe),                     nameof(AudioPipe.EnqueueCopy)),
        ("Operator.Audio.Update",          typeof(ShadowAudio),                   nameof(ShadowAudio.Update)),
        ("Operator.Audio.Decode",          typeof(ShadowClipCache),               nameof(ShadowClipCache.Build)),
        ("Operator.Audio.OneShot",         typeof(ShadowOneShotMirror),           nameof(ShadowOneShotMirror.MirrorAll)),

        ("Operator.Mic.Receive",           typeof(DissonanceMicSubscriber),       nameof(DissonanceMicSubscriber.ReceiveMicrophoneData)),
        ("Operator.Mic.Capture",           typeof(MicCapture),                    nameof(MicCapture.OnAudioFilterRead)),
        ("Operator.Mic.Update",            typeof(VoiceChainController),          nameof(VoiceChainController.Update)),
    };

    /// <summary>
    /// Returns the method declared on the type under that name. Failing that, it returns the first
    /// method of any nested type whose name contains the tag, which for the name Mix is g__Mix|.
    /// Any reflection error, including an ambiguous overload set, gives null.
    /// </summary>
    private static MethodInfo Find(Type type, string name)
    {
        try
        {
            var method = type.GetMethod(name, AccessTools.allDeclared);
            if (method != null) return method;
            var tag = "g__" + name + "|";
            foreach (var nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                foreach (var m in nested.GetMethods(AccessTools.allDeclared))
                    if (m.Name.Contains(tag)) return m;
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// The whole patch class is applied only in development builds, and Harmony skips it otherwise.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare() => Debug.isDebugBuild;

    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // The map is reset here because Harmony calls this before patching, and Prefix and
        // Finalizer read it afterwards.
        _handles = new Dictionary<IntPtr, IntPtr>();
        var found = new List<MethodBase>();
        foreach (var (marker, type, method) in GetTargets())
        {
            var target = Find(type, method);
            if (target == null)
            {
                Plugin.Log.LogWarning($"Could not find the method for profiler marker {marker}. Skipping it.");
                continue;
            }
            // Creating the marker registers it with the profiler. A zero handle is treated as
            // unusable, and that method is left unpatched.
            var handle = new Unity.Profiling.ProfilerMarker(marker).Handle;
            if (handle == IntPtr.Zero) continue;
            // The map is keyed by the method's runtime handle, which Prefix and Finalizer
            // recompute from __originalMethod on each call.
            _handles[target.MethodHandle.Value] = handle;
            found.Add(target);
        }
        return found;
    }

    [HarmonyPrefix]
    private static void Prefix(MethodBase __originalMethod)
    {
        if (_handles.TryGetValue(__originalMethod.MethodHandle.Value, out var handle))
            Unity.Profiling.LowLevel.Unsafe.ProfilerUnsafeUtility.BeginSample(handle);
    }

    /// <summary>
    /// A finalizer runs whether or not the original method threw, so every BeginSample gets its
    /// EndSample. Returning __exception passes on the original error unchanged, or null when there
    /// was none.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(MethodBase __originalMethod, Exception __exception)
    {
        if (_handles.TryGetValue(__originalMethod.MethodHandle.Value, out var handle))
            Unity.Profiling.LowLevel.Unsafe.ProfilerUnsafeUtility.EndSample(handle);
        return __exception;
    }

    /// <summary>
    /// Returning null makes Harmony swallow a patching error, so a failed profiler hook only logs a
    /// warning instead of throwing out of patching.
    /// </summary>
    [HarmonyCleanup]
    private static Exception Cleanup(MethodBase original, Exception ex)
    {
        if (ex != null) Plugin.Log.LogWarning($"Could not patch {original?.Name ?? "the methods"} for profiling, {ex.Message}");
        return null;
    }
}

/// <summary>
/// Runs after every ShipBuildModeManager.Update. The first exception from DeckGhost.Sync turns this
/// hook off for the rest of the process lifetime, so the error is logged once rather than every
/// frame.
/// </summary>
[HarmonyPatch(typeof(ShipBuildModeManager), nameof(ShipBuildModeManager.Update))]
internal static class BuildGhostPatch
{
    private static bool _failed;

    [HarmonyPostfix]
    private static void Postfix(ShipBuildModeManager __instance)
    {
        if (_failed) return;
        try { DeckGhost.Sync(__instance); }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Log.LogError($"Failed to update the deck build ghost: {e}");
        }
    }
}

/// <summary>
/// After StartOfRound.Start, resets cassette state, registers the networking handlers and announces
/// the player. Each group has its own try, so a failure in one still lets the later groups run.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
internal static class GameStartPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            CassetteLibrary.CleanupUnsaved();
            CassetteLibrary.CleanupPartFiles("GameStart");
            CompanyMoon.Forget();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Failed to reset cassette state when round started: {e.Message}"); }

        try
        {
            ClipBroadcaster.GetOrCreate().Register();
            TerminalCoWatch.Register();
            TerminalMonitorTransfer.Register();
            TelevisionCoWatch.Register();
            LobbySaveKey.Register();
            StoreCostSync.Register();
            CassetteTakerManager.Init();
        }
        catch (Exception e) { Plugin.Log.LogError($"Failed to set up cassette networking for this lobby: {e}"); }

        try { LobbyPeers.Register(); }
        catch (Exception e) { Plugin.Log.LogError($"Failed to announce this player to the lobby, shared playback will skip them: {e}"); }

        // Bounty orphans are cleared only when the plugin instance exists and the bounty loader
        // has loaded. If either is missing, ReportNotLoaded is called instead.
        var plugin = Plugin.Instance;
        if (plugin != null && EnemyBountyLoader.Loaded) VideoCameraConfig.ClearBountyOrphans(plugin.Config);
        else EnemyBountyLoader.ReportNotLoaded();
    }
}

/// <summary>
/// After StartGame, rewarms the video encoder, but only when recording is enabled. A failure is
/// logged at debug level and otherwise ignored.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
internal static class EncoderWarmupPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        if (!VideoCameraConfig.RecordingEnabled.Value) return;
        try { VideoEncoder.RewarmAsync(); }
        catch (Exception e) { Plugin.Log.LogDebug($"Failed to rewarm encoder on landing: {e.Message}"); }
    }
}

/// <summary>
/// On the client that the held-objects sync RPC targets, fills in the holder for video cameras that
/// arrived without one. It then equips those cameras that are not pocketed.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SyncAlreadyHeldObjectsClientRpc))]
internal static class HeldSyncPatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance, NetworkObjectReference[] gObjects, int[] playersHeldBy, int syncWithClient)
    {
        var manager = NetworkManager.Singleton;
        // The host is skipped, and only a non-server client whose id equals syncWithClient goes
        // on.
        if (manager.IsServer) return;
        if (syncWithClient != (int)manager.LocalClientId) return;
        if (gObjects == null || playersHeldBy == null) return;

        // Walks both arrays in step up to the shorter length. With 3 objects and 2 holder indexes,
        // only i = 0 and 1 are read.
        for (var i = 0; i < gObjects.Length && i < playersHeldBy.Length; i++)
        {
            if (!gObjects[i].TryGet(out var networkObject)) continue;
            var camera = networkObject.GetComponent<VideoCameraItem>();
            // Objects that don't resolve, aren't cameras, or already have a holder are left alone.
            if (camera == null || camera.playerHeldBy != null) continue;

            var holder = playersHeldBy[i];
            // A holder index outside allPlayerScripts, such as -1, is skipped.
            if (holder < 0 || holder >= __instance.allPlayerScripts.Length) continue;

            try
            {
                camera.playerHeldBy = __instance.allPlayerScripts[holder];
                if (!camera.isPocketed) camera.EquipItem();
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Failed to sync held camera for late join: {e}"); }
        }
    }
}

/// <summary>
/// When the ship leaves, finalizes recording on every camera, inactive ones included, and asks each
/// camera to schedule its chain close. Each camera has its own try, so one failure doesn't skip the
/// rest.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
internal static class ShipLeavePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        var cameras = Object.FindObjectsOfType<VideoCameraItem>(true);
        foreach (var camera in cameras)
        {
            try
            {
                camera.FinalizeOnDayEnd();
                camera.ServerScheduleChainClose();
            }
            catch (Exception e) { Plugin.Log.LogError($"Failed to finish recording when ship left: {e}"); }
        }
    }
}

/// <summary>
/// After the ship has left, stops the terminal monitor transfer locally and stops TV co-watching
/// for orbit. This is one of three ShipHasLeft postfixes in this file, and the code sets no
/// priority among them.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
internal static class OrbitRestorePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            TerminalMonitorTransfer.ForceLocalStop();
            TelevisionCoWatch.StopForOrbit();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Failed to stop monitor transfer in orbit: {e.Message}"); }
    }
}

/// <summary>
/// This is a prefix, so both local stops run before StartOfRound.OnDestroy itself. Any exception is
/// discarded without logging.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnDestroy))]
internal static class TeardownRestorePatch
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        try
        {
            TerminalMonitorTransfer.ForceLocalStop();
            TelevisionCoWatch.ForceLocalStop();
        }
        catch { }
    }
}

/// <summary>
/// Scrap is counted on every machine that has a current level. The danger-pay log line is written
/// only on the server, and only for levels that spawn enemies and scrap.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents))]
internal static class ShipLandedPatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance)
    {
        if (__instance == null || __instance.currentLevel == null) return;
        EnemyBountyTracker.CountLevelScrap();
        if (!__instance.IsServer || !__instance.currentLevel.spawnEnemiesAndScrap) return;
        Plugin.Log.LogDebug($"Danger pay is x{EnemyBountyTracker.GetDanger():0.00} on {__instance.currentLevel.PlanetName} ({EnemyBountyTracker.LevelScrap:0} scrap).");
    }
}

/// <summary>
/// Clears the counted level scrap on every machine. Then, on the server alone, it restocks blank
/// cassettes on each camera, including inactive ones.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
internal static class RestockPatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance)
    {
        EnemyBountyTracker.ClearLevelScrap();
        if (__instance == null || !__instance.IsServer) return;
        var cameras = Object.FindObjectsOfType<VideoCameraItem>(true);
        foreach (var camera in cameras)
        {
            try { camera.ServerRestockBlanks(true); }
            catch (Exception e) { Plugin.Log.LogWarning($"Failed to restock blank cassettes on camera: {e.Message}"); }
        }
    }
}

/// <summary>
/// On the server, repairs every lens after each orbit, but only when LensRepair is EachOrbit.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
internal static class OrbitRepairPatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance)
    {
        if (__instance == null || !__instance.IsServer) return;
        if (VideoCameraConfig.LensRepair.Value != LensRepair.EachOrbit) return;
        VideoCameraItem.ServerRepairAllLenses("orbit");
    }
}

/// <summary>
/// This is a second postfix on StartOfRound.Start. On the server it starts a coroutine that waits
/// Constants.Cassette.ReconcileDelay seconds and then reconciles the lobby folder. The coroutine is
/// owned by the StartOfRound object, so Unity stops it if that object is destroyed or deactivated
/// first.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
internal static class ReconcilePatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance)
    {
        if (!__instance.IsServer) return;
        __instance.StartCoroutine(ReconcileAfterItemsSettle());
    }

    private static IEnumerator ReconcileAfterItemsSettle()
    {
        yield return new WaitForSeconds(Constants.Cassette.ReconcileDelay);
        CassetteLibrary.ReconcileLobbyFolder();
    }
}

/// <summary>
/// These terminal hooks carry no Harmony attributes on their methods. Harmony binds them as prefix
/// or postfix by their method names, Prefix and Postfix.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.Awake))]
internal static class TerminalAwakePatch
{
    private static void Postfix() => TerminalCassettePlayback.OnTerminalAwake();
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.Start))]
internal static class TerminalStartPatch
{
    private static void Postfix(Terminal __instance)
    {
        TerminalCassettePlayback.RegisterKeywords(__instance);
        TerminalCassettePlayback.InitPose(__instance);
    }
}

/// <summary>
/// Runs before the game parses the sentence the player typed.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
internal static class TerminalParsePatch
{
    private static void Prefix(Terminal __instance) => TerminalCassettePlayback.OnParsePlayerSentence(__instance);
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNode))]
internal static class TerminalNodePatch
{
    private static void Prefix(Terminal __instance, TerminalNode node) => TerminalCassettePlayback.OnLoadNewNode(__instance, node);
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.RunTerminalEvents))]
internal static class TerminalEventsPatch
{
    private static void Postfix(Terminal __instance, TerminalNode node) => TerminalCassettePlayback.OnRunTerminalEvent(__instance, node);
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
internal static class TerminalQuitPatch
{
    private static void Postfix(Terminal __instance) => TerminalCassettePlayback.OnQuitTerminal(__instance);
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadTerminalImage))]
internal static class TerminalImagePatch
{
    /// <summary>
    /// Returning false skips the game's LoadTerminalImage for nodes that ShouldSkipImage flags. The
    /// postfix still runs in that case, because Harmony runs postfixes even when a prefix skips the
    /// original.
    /// </summary>
    private static bool Prefix(TerminalNode node) => !TerminalCassettePlayback.ShouldSkipImage(node);
    private static void Postfix(Terminal __instance, TerminalNode node) => TerminalCassettePlayback.OnLoadTerminalImage(__instance, node);
}

/// <summary>
/// On the server, after a new quota is set, repairs all lenses for any LensRepair value except
/// Never. This means the EachOrbit setting also repairs here.
/// </summary>
[HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota))]
internal static class QuotaRepairPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        if (!StartOfRound.Instance.IsServer) return;
        if (VideoCameraConfig.LensRepair.Value == LensRepair.Never) return;
        VideoCameraItem.ServerRepairAllLenses("new quota");
    }
}

[HarmonyPatch(typeof(TVScript), "Update")]
internal static class TvUpdatePatch
{
    /// <summary>
    /// Returning false skips TVScript.Update for that TV while TelevisionPlayback is suppressing
    /// it.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(TVScript __instance) => !TelevisionPlayback.IsSuppressing(__instance);
}

/// <summary>
/// Runs on each OnEnable of a TV, so a TV that is disabled and then re-enabled notifies the deck
/// manager again.
/// </summary>
[HarmonyPatch(typeof(TVScript), "OnEnable")]
internal static class DeckAttachPatch
{
    [HarmonyPostfix]
    private static void Postfix(TVScript __instance)
    {
        try { CassetteTakerManager.NotifyTvReady(__instance); }
        catch (Exception e) { Plugin.Log.LogWarning($"Failed to attach cassette deck to tge TV: {e.Message}"); }
    }
}

/// <summary>
/// Notifies the shadow voice chat after the game rebuilds its voice playback objects. Errors are
/// discarded without logging.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.RefreshPlayerVoicePlaybackObjects))]
internal static class VoicePlaybackRefreshPatch
{
    [HarmonyPostfix]
    private static void NoteRefresh()
    {
        try { ShadowVoiceChat.OnVoicesRefreshed(); }
        catch { }
    }
}
