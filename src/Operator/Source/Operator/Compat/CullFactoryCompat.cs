/*
 * Adds an optional mod's per-camera culling-options component to a given camera and sets its
 * SkipCulling and DisableCulling properties to false. The options type and both properties are
 * resolved once by reflection on first use. When the type isn't found, ApplyTo does nothing. A
 * missing property is skipped on its own while the other is still set.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Operator.Compat;

internal static class CullFactoryCompat
{
    private const string Guid = "com.fumiko.CullFactory";
    private static bool _initialized;
    private static Type _optionsType;
    private static PropertyInfo _skipCulling;
    private static PropertyInfo _disableCulling;

    private static void Init()
    {
        if (_initialized) return;
        _initialized = true;
        try
        {
            _optionsType = SoftDependency.FindType(Guid, "CullFactory.Behaviours.API.CameraCullingOptions");
            if (_optionsType == null) return;
            _skipCulling = _optionsType.GetProperty("SkipCulling", BindingFlags.Public | BindingFlags.Instance);
            _disableCulling = _optionsType.GetProperty("DisableCulling", BindingFlags.Public | BindingFlags.Instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Failed to set up CullFactory compatibility: {e.Message}");
        }
    }

    internal static void ApplyTo(Camera camera)
    {
        if (camera == null) return;
        Init();
        if (_optionsType == null) return;
        try
        {
            var options = camera.GetComponent(_optionsType);
            // An existing options component is reused, so repeated calls on one camera don't stack
            // components.
            if (options == null) options = camera.gameObject.AddComponent(_optionsType);
            _skipCulling?.SetValue(options, false);
            _disableCulling?.SetValue(options, false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Failed to apply CullFactory options to camera: {e.Message}");
        }
    }
}
