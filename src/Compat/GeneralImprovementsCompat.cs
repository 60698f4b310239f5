/*
 * Shows a recording on monitors supplied by an optional mod, reached only through reflection so
 * that mod need not be present. Init resolves the API type, its nested monitor-info type and their
 * members once, and GetMonitor checks Available before any lookup. TryBind puts a per-monitor
 * clone of the screen material into the renderer's screen slot and records in _restoreTo what
 * should go back. IsBound and Reapply compare the slot against that clone. Restore puts the
 * recorded material back, destroys the clone and forgets the monitor. Monitor numbers are 1-based,
 * and zero or less means the last monitor found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Operator.Cassette;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Operator.Compat;

internal static class GeneralImprovementsCompat
{
    /// <summary>
    /// GUID of the optional mod, passed to SoftDependency to locate its types.
    /// </summary>
    private const string Guid = "ShaosilGaming.GeneralImprovements";

    /// <summary>
    /// Set before the lookup starts, so a failed or partial lookup is never retried and Available
    /// keeps whatever result it reached.
    /// </summary>
    private static bool _initialized;
    private static bool _available;

    private static Type _monitorsApiType;
    private static PropertyInfo _numMonitorsActiveProp;
    private static MethodInfo _getMonitorAtIndex;
    private static PropertyInfo _meshRendererProp;
    private static PropertyInfo _screenMaterialIndexProp;
    private static PropertyInfo _assignedMaterialProp;
    private static PropertyInfo _overwrittenMaterialProp;
    private static MethodInfo _queueRender;

    /// <summary>
    /// Keyed by the caller's monitor number as given, not the resolved index, so 0 and -1 are
    /// separate keys. This class created these clones and must destroy them.
    /// </summary>
    private static readonly Dictionary<int, Material> _clones = new();
    /// <summary>
    /// Holds the material Restore puts back when the monitor reports no assigned material of its
    /// own.
    /// </summary>
    private static readonly Dictionary<int, Material> _restoreTo = new();

    internal static bool Available
    {
        get
        {
            Init();
            return _available;
        }
    }

    private static void Init()
    {
        if (_initialized) return;
        _initialized = true;

        try
        {
            _monitorsApiType = SoftDependency.FindType(Guid, "GeneralImprovements.API.MonitorsAPI");
            if (_monitorsApiType == null) return;

            _numMonitorsActiveProp = _monitorsApiType.GetProperty("NumMonitorsActive", BindingFlags.Public | BindingFlags.Static);
            _getMonitorAtIndex = _monitorsApiType.GetMethod("GetMonitorAtIndex", BindingFlags.Public | BindingFlags.Static);

            var infoType = _monitorsApiType.GetNestedType("MonitorInfo", BindingFlags.Public);
            if (infoType == null) return;

            _meshRendererProp = infoType.GetProperty("MeshRenderer", BindingFlags.Public | BindingFlags.Instance);
            _screenMaterialIndexProp = infoType.GetProperty("ScreenMaterialIndex", BindingFlags.Public | BindingFlags.Instance);
            _assignedMaterialProp = infoType.GetProperty("AssignedMaterial", BindingFlags.Public | BindingFlags.Instance);
            // This property is non-public, so it needs NonPublic. If it is not found it stays
            // null, and Restore then skips clearing it.
            _overwrittenMaterialProp = infoType.GetProperty("OverwrittenMaterial", BindingFlags.NonPublic | BindingFlags.Instance);
            _queueRender = infoType.GetMethod("QueueRender", BindingFlags.Public | BindingFlags.Instance);

            // Only the monitor lookup, the renderer and the material index are required. The
            // count, assigned and overwritten material, and render-queue members are optional, and
            // each use checks them for null.
            _available = _getMonitorAtIndex != null && _meshRendererProp != null && _screenMaterialIndexProp != null;
            if (_available) Plugin.Log.LogInfo("GeneralImprovements found.");
        }
        catch (Exception ex)
        {
            _available = false;
            Plugin.Log.LogWarning("Failed to hook GeneralImprovements monitors: " + ex.Message);
        }
    }

    internal static int MonitorCount
    {
        get
        {
            if (!Available || _numMonitorsActiveProp == null) return 0;
            // Any reflection or cast failure reads as zero monitors.
            try { return (int)_numMonitorsActiveProp.GetValue(null); }
            catch { return 0; }
        }
    }

    private static object GetMonitor(int index1Based)
    {
        if (!Available || _getMonitorAtIndex == null) return null;
        // For example, 1 maps to index 0 and 3 maps to index 2, while 0 or -1 scans for the
        // highest index that still returns a monitor.
        var i = index1Based <= 0 ? LastMonitorIndex() : index1Based - 1;
        if (i < 0) return null;
        try { return _getMonitorAtIndex.Invoke(null, new object[] { i }); }
        catch { return null; }
    }

    private static int LastMonitorIndex()
    {
        if (_getMonitorAtIndex == null) return -1;
        var last = -1;
        // Stops at the first index that throws or returns null, so a gap ends the scan. ScanLimit
        // caps it when every index answers, and the result is -1 if index 0 already fails.
        for (var i = 0; i < Constants.Monitor.ScanLimit; i++)
        {
            object info;
            try { info = _getMonitorAtIndex.Invoke(null, new object[] { i }); }
            catch { break; }

            if (info == null) break;
            last = i;
        }

        return last;
    }

    internal static Transform GetMonitorTransform(int index1Based)
    {
        var info = GetMonitor(index1Based);
        if (info == null || _meshRendererProp == null) return null;

        try { return _meshRendererProp.GetValue(info) is MeshRenderer renderer ? renderer.transform : null; }
        catch { return null; }
    }

    internal static bool TryGetScreenCenter(int index1Based, out Vector3 world)
    {
        world = Vector3.zero;
        var info = GetMonitor(index1Based);
        if (info == null || _meshRendererProp == null) return false;

        try
        {
            if (_meshRendererProp.GetValue(info) is not MeshRenderer renderer) return false;
            // localBounds is in the renderer's local space, so TransformPoint gives the world
            // position of the mesh centre.
            world = renderer.transform.TransformPoint(renderer.localBounds.center);
            return true;
        }
        catch { return false; }
    }

    internal static bool TryBind(int index1Based, RenderTexture rt)
    {
        var info = GetMonitor(index1Based);
        if (info == null || _meshRendererProp == null || _screenMaterialIndexProp == null) return false;

        try
        {
            var renderer = _meshRendererProp.GetValue(info) as MeshRenderer;
            if (renderer == null) return false;

            var idx = (int)_screenMaterialIndexProp.GetValue(info);
            var mats = renderer.sharedMaterials;
            if (mats == null || mats.Length == 0) return false;
            // The reported index is clamped into the material array; for example, index 5 on a
            // renderer with 3 materials uses slot 2.
            idx = Mathf.Clamp(idx, 0, mats.Length - 1);

            var assigned = _assignedMaterialProp?.GetValue(info) as Material;
            // Chooses what Restore will put back. It takes the monitor's assigned material if
            // there is one. Otherwise, if the slot still shows this number's earlier clone and an
            // earlier target was kept, it reuses that target, so a rebind never records its own
            // clone as the original. In any other case it takes whatever the slot shows now.
            _restoreTo[index1Based] = assigned != null ? assigned : (_clones.TryGetValue(index1Based, out var shown) && shown != null && shown == mats[idx] && _restoreTo.TryGetValue(index1Based, out var kept) ? kept : mats[idx]);

            // On a rebind this can be the previous clone, which the new clone is built from before
            // the old one is destroyed.
            var original = mats[idx];
            var clone = ScreenMaterial.CreateScreen(original, rt);
            // The old clone is destroyed only after the new one exists, so each monitor number
            // owns at most one live clone.
            if (_clones.TryGetValue(index1Based, out var previous) && previous != null) Object.Destroy(previous);
            _clones[index1Based] = clone;
            ScreenMaterial.SetOn(renderer, idx, clone);

            OpenBodyCamsCompat.ClaimScreen(renderer);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Failed to show recording on GeneralImprovements monitor {index1Based}: {ex.Message}");
            return false;
        }
    }

    internal static bool IsBound(int index1Based)
    {
        // Without a live clone for this number, nothing of ours can be showing.
        if (!_clones.TryGetValue(index1Based, out var clone) || clone == null) return false;

        var info = GetMonitor(index1Based);
        if (info == null || _meshRendererProp == null || _screenMaterialIndexProp == null) return false;

        try
        {
            if (_meshRendererProp.GetValue(info) is not MeshRenderer renderer) return false;
            var idx = (int)_screenMaterialIndexProp.GetValue(info);
            var mats = renderer.sharedMaterials;
            if (mats == null || mats.Length == 0) return false;
            idx = Mathf.Clamp(idx, 0, mats.Length - 1);
            // True only while our clone is still in the slot. If something else replaces it, this
            // turns false, and that is the case Reapply handles.
            return mats[idx] == clone;
        }
        catch { return false; }
    }

    // Put the clone back when the mod re-applied its own screen.
    internal static bool Reapply(int index1Based)
    {
        if (!_clones.TryGetValue(index1Based, out var clone) || clone == null) return false;

        var info = GetMonitor(index1Based);
        if (info == null || _meshRendererProp == null || _screenMaterialIndexProp == null) return false;

        try
        {
            if (_meshRendererProp.GetValue(info) is not MeshRenderer renderer) return false;
            var idx = (int)_screenMaterialIndexProp.GetValue(info);
            var mats = renderer.sharedMaterials;
            if (mats == null || mats.Length == 0) return false;
            idx = Mathf.Clamp(idx, 0, mats.Length - 1);
            // Returns false when the clone is already in place, so callers can tell that nothing
            // changed.
            if (mats[idx] == clone) return false;

            ScreenMaterial.SetOn(renderer, idx, clone);
            return true;
        }
        catch { return false; }
    }

    internal static void Restore(int index1Based)
    {
        var info = GetMonitor(index1Based);
        try
        {
            if (info != null)
            {
                // Clears the monitor's overwritten material before the slot is reset.
                _overwrittenMaterialProp?.SetValue(info, null);

                var renderer = _meshRendererProp?.GetValue(info) as MeshRenderer;
                if (renderer != null && _screenMaterialIndexProp != null)
                {
                    var idx = (int)_screenMaterialIndexProp.GetValue(info);
                    var mats = renderer.sharedMaterials;
                    if (mats != null && mats.Length > 0)
                    {
                        idx = Mathf.Clamp(idx, 0, mats.Length - 1);
                        var assigned = _assignedMaterialProp?.GetValue(info) as Material;
                        // Prefers the monitor's current assigned material over the one recorded at
                        // bind time. If neither exists, the slot is left as it is.
                        var restore = assigned != null ? assigned : (_restoreTo.TryGetValue(index1Based, out var r) ? r : null);
                        if (restore != null)
                        {
                            mats[idx] = restore;
                            // sharedMaterials hands back an array copy, so the changed slot only
                            // reaches the renderer once the array is assigned back.
                            renderer.sharedMaterials = mats;
                        }
                    }
                }

                // QueueRender is invoked with an empty string, and its exceptions are swallowed
                // here so they are not logged as a restore failure.
                try { _queueRender?.Invoke(info, new object[] { string.Empty }); } catch { }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Failed to restore GeneralImprovements monitor {index1Based}: {ex.Message}");
        }
        finally
        {
            // Runs even when the monitor is gone or the reset throws, so in every case the clone
            // is destroyed and both entries for this number are dropped.
            if (_clones.TryGetValue(index1Based, out var c) && c != null) Object.Destroy(c);
            _clones.Remove(index1Based);
            _restoreTo.Remove(index1Based);
        }
    }
}
