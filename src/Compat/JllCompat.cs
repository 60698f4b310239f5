/*
 * Collects the GameObjects that an optional mod's attached-object components point at, read
 * through the public target field by reflection. Init runs once on first use.
 * CollectAttachedTargets then searches the root's children, and appends each distinct non-null
 * target to the caller's list. The list is left untouched when the type or field is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Operator.Compat;

internal static class JllCompat
{
    private const string Guid = "JacobG5.JLL";

    private static bool _initialized;
    private static bool _available;
    private static Type _attachedObjectType;
    private static FieldInfo _targetField;

    private static void Init()
    {
        if (_initialized) return;
        _initialized = true;

        try
        {
            _attachedObjectType = SoftDependency.FindType(Guid, "JLL.Components.JClientAttatchedObject");
            if (_attachedObjectType == null) return;

            _targetField = _attachedObjectType.GetField("target", BindingFlags.Public | BindingFlags.Instance);
            _available = _targetField != null;
            if (_available) Plugin.Log.LogInfo("JLL found.");
        }
        catch (Exception ex)
        {
            _available = false;
            Plugin.Log.LogWarning("Failed to hook JLL weather effects: " + ex.Message);
        }
    }

    internal static void CollectAttachedTargets(GameObject root, List<GameObject> into)
    {
        Init();
        if (!_available || _attachedObjectType == null || _targetField == null || root == null) return;

        try
        {
            // Passing true includes inactive children in the search.
            var found = root.GetComponentsInChildren(_attachedObjectType, true);
            for (var i = 0; i < found.Length; i++)
            {
                if (found[i] == null) continue;
                var value = _targetField.GetValue(found[i]) as GameObject;
                // The Contains check also skips targets the caller's list already held from
                // earlier calls.
                if (value != null && value != null && !into.Contains(value)) into.Add(value);
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged at debug level and keeps whatever was added before it.
            Plugin.Log.LogDebug("Failed to read JLL weather targets: " + ex.Message);
        }
    }
}
