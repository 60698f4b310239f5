/*
 * Keeps an optional mesh-simplifying mod from processing the camera item. When that mod is loaded,
 * Init patches its static DecimateAllMeshes(GameObject) with a Harmony prefix. SkipCamera returns
 * false for an object carrying a VideoCameraItem, which makes Harmony skip the original method,
 * and true otherwise.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Operator.Compat;

internal static class LethalSpongeCompat
{
    private const string Guid = "LethalSponge";

    internal static void Init()
    {
        if (!SoftDependency.IsLoaded(Guid)) return;

        try
        {
            var type = SoftDependency.FindType(Guid, "Scoops.service.MeshService");
            var method = type?.GetMethod("DecimateAllMeshes", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(GameObject) }, null);
            if (method == null)
            {
                Plugin.Log.LogWarning("Could not find LethalSponge mesh simplifier.");
                return;
            }

            var harmony = new Harmony("LethalSponge.operatorcamera");
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(LethalSpongeCompat), nameof(SkipCamera)));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Failed to patch LethalSponge to skip camera model: " + ex.Message);
        }
    }

    private static bool SkipCamera(GameObject gameObject)
    {
        // A null object is passed through to the original method.
        return gameObject == null || gameObject.GetComponent<VideoCameraItem>() == null;
    }
}
