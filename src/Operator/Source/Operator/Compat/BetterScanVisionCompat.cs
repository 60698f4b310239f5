/*
 * Finds, once and by reflection, a static nightVision field on an optional mod's patch type, and
 * returns that field's current value as a Light. If the mod is absent, the type or field is
 * missing, or reflection throws, GetScanLight returns null.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Operator.Compat;

internal static class BetterScanVisionCompat
{
    private static bool _initialized;
    private static FieldInfo _scanLightField;

    private static void Init()
    {
        if (_initialized) return;
        // The flag is set before the lookup, so an absent mod or a failed lookup is never retried.
        _initialized = true;
        if (!SoftDependency.IsLoaded("DBJ.BetterScanVision")) return;
        try
        {
            var patchType = SoftDependency.FindType("DBJ.BetterScanVision", "BetterScanVision.PlayerControllerBPatches");
            if (patchType == null) return;
            _scanLightField = patchType.GetField("nightVision", BindingFlags.NonPublic | BindingFlags.Static)
                ?? patchType.GetField("nightVision", BindingFlags.Public | BindingFlags.Static);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Failed to find BetterScanVision scan light: {e.Message}");
        }
    }

    internal static Light GetScanLight()
    {
        Init();
        if (_scanLightField == null) return null;
        try { return _scanLightField.GetValue(null) as Light; }
        catch { return null; }
    }
}
