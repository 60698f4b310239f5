/*
 * Keeps the enemy types the current save has filmed as one newline-joined string under a
 * namespaced key, read back case-insensitively. Each call reloads it from the save.
 */
using System;
using System.Collections.Generic;
using Dawn;

namespace Operator.Cassette;

/// <summary>Enemy types the save has already filmed at least once.</summary>
internal static class FirstFootage
{
    static readonly NamespacedKey FilmedKey = NamespacedKey.From(Constants.PluginMetadata.ContentNamespace, "filmed_enemy_types");

    /// <summary>
    /// A missing save or any exception gives null, which IsNew treats as not new and Mark as
    /// nothing to do.
    /// </summary>
    static HashSet<string> Load(out PersistentDataContainer save)
    {
        save = null;
        try
        {
            save = DawnLib.GetCurrentSave();
            if (save == null) return null;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (save.TryGet(FilmedKey, out string stored) && !string.IsNullOrEmpty(stored))
                foreach (string name in stored.Split('\n'))
                    if (name.Length > 0) seen.Add(name);
            return seen;
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug(
                "Could not read filmed enemy types from the save: " + e.Message);
            save = null;
            return null;
        }
    }

    internal static bool IsNew(string typeName)
    {
        HashSet<string> seen = Load(out _);
        return seen != null && !seen.Contains(typeName);
    }

    internal static void Mark(IEnumerable<string> typeNames)
    {
        HashSet<string> seen = Load(out PersistentDataContainer save);
        if (seen == null || save == null) return;
        bool grew = false;
        // The save is rewritten only if at least one name was new.
        foreach (string t in typeNames) grew |= seen.Add(t);
        if (grew)
            save.Set(FilmedKey, string.Join("\n", seen));
    }
}
