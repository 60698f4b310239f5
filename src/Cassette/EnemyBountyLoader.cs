/*
 * Binds a bounty config entry for each enemy in DawnLib's enemy registry, waiting for the registry
 * to freeze if it is not yet complete. Hook runs only once per session. Loaded becomes true only
 * when at least one entry binds and none fail. The _reported flag keeps ReportNotLoaded from
 * logging when a failure was already logged, and from logging more than once.
 */
using System;
using Dawn;

namespace Operator.Cassette;

internal static class EnemyBountyLoader
{
    private static bool _hooked;
    private static bool _reported;

    internal static bool Loaded { get; private set; }

    public static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        try
        {
            if (LethalContent.Enemies.IsFrozen)
                LoadFromDawnLib();
            else
                LethalContent.Enemies.OnFreeze += LoadFromDawnLib;
        }
        catch (Exception ex)
        {
            _reported = true;
            Plugin.Log.LogError($"Failed to hook DawnLib enemy registry: {ex}");
        }
    }

    internal static void ReportNotLoaded()
    {
        if (Loaded || _reported) return;
        _reported = true;
        Plugin.Log.LogError("No enemy bounty values loaded.");
    }

    private static void LoadFromDawnLib()
    {
        var config = Plugin.Instance?.Config;
        if (config == null)
        {
            _reported = true;
            Plugin.Log.LogError("Config was not ready. No enemy bounty values were bound.");
            return;
        }

        try
        {
            var count = 0;
            var failures = 0;
            var firstFailure = string.Empty;
            var wasSaving = config.SaveOnConfigSet;
            // Autosave is off during the loop so that binding many entries writes the file only
            // once. The finally block restores the old setting and saves even if enumeration
            // throws.
            config.SaveOnConfigSet = false;
            try
            {
                foreach (var info in LethalContent.Enemies.Values)
                {
                    if (info?.EnemyType == null) continue;
                    try
                    {
                        if (CassetteBountyConfig.PrepareEntry(info.EnemyType)) count++;
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        // Only the first failure's enemy and message are kept for the summary log.
                        if (firstFailure.Length == 0) firstFailure = $"'{info.EnemyType.enemyName}': {ex.Message}";
                    }
                }
            }
            finally
            {
                config.SaveOnConfigSet = wasSaving;
                config.Save();
            }

            if (failures > 0)
            {
                _reported = true;
                Plugin.Log.LogError($"Failed to bind {failures} bounty values, starting with {firstFailure}");
            }
            // A partial bind counts as not loaded, even though the entries that succeeded remain
            // bound.
            Loaded = count > 0 && failures == 0;
            if (count > 0) Plugin.Log.LogInfo($"Bound bounty values for {count} enemies.");
        }
        catch (Exception ex)
        {
            _reported = true;
            Plugin.Log.LogError($"Failed to read enemy bounties from DawnLib: {ex}");
        }
    }
}
