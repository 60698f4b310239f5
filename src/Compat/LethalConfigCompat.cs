/*
 * Adds this plugin's settings to an in-game config menu when that menu mod is loaded. Register is
 * the guarded entry point: it checks Present, then calls RegisterEntries inside a try. Each config
 * entry is mapped by its type to a checkbox, a slider, an input field or a reflected enum
 * dropdown. Entries in the bounty section are left out.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace Operator.Compat;

internal static class LethalConfigCompat
{
    private const string Guid = "ainavt.lc.lethalconfig";

    /// <summary>
    /// Null until the first check, then caches the loaded result.
    /// </summary>
    private static bool? _present;

    public static bool Present => _present ??= SoftDependency.IsLoaded(Guid);

    public static void Register(ConfigFile config)
    {
        if (!Present) return;

        try
        {
            RegisterEntries(config);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Failed to register settings with LethalConfig: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeping the menu's types in this separate, non-inlined method means a missing assembly fails
    /// here, inside Register's try, and not when Register itself is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void RegisterEntries(ConfigFile config)
    {
        LethalConfig.LethalConfigManager.SetModDescription(Constants.PluginMetadata.Description);

        foreach (var item in config)
        {
            // Bounty-section settings are never shown in the menu.
            if (item.Key.Section == Constants.Bounty.ConfigSection) continue;

            // Each entry has its own try, so an entry that fails is logged and the rest are still
            // added.
            try
            {
                AddItem(item.Value);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"Failed to add '{item.Key}' to LethalConfig menu: {ex.Message}");
            }
        }
    }

    private static void AddItem(ConfigEntryBase entry)
    {
        switch (entry)
        {
            case ConfigEntry<bool> b:
                LethalConfig.LethalConfigManager.AddConfigItem(
                    new LethalConfig.ConfigItems.BoolCheckBoxConfigItem(b, requiresRestart: false));
                break;

            case ConfigEntry<int> i:
                // An int with an AcceptableValueRange gets a slider bounded by it; for example, a
                // range of 1..10 gives Min 1 and Max 10. Without a range it gets a plain input
                // field.
                LethalConfig.LethalConfigManager.AddConfigItem(TryGetRange(i, out var i0, out var i1)
                    ? new LethalConfig.ConfigItems.IntSliderConfigItem(i, new LethalConfig.ConfigItems.Options.IntSliderOptions { Min = i0, Max = i1, RequiresRestart = false })
                    : new LethalConfig.ConfigItems.IntInputFieldConfigItem(i, requiresRestart: false));
                break;

            case ConfigEntry<float> f:
                LethalConfig.LethalConfigManager.AddConfigItem(TryGetRange(f, out var f0, out var f1)
                    ? new LethalConfig.ConfigItems.FloatSliderConfigItem(f, new LethalConfig.ConfigItems.Options.FloatSliderOptions { Min = f0, Max = f1, RequiresRestart = false })
                    : new LethalConfig.ConfigItems.FloatInputFieldConfigItem(f, requiresRestart: false));
                break;

            case ConfigEntry<string> s:
                LethalConfig.LethalConfigManager.AddConfigItem(
                    new LethalConfig.ConfigItems.TextInputFieldConfigItem(s, requiresRestart: false));
                break;

            default:
                // Every other setting type goes here, and AddEnumItem ignores any type that is not
                // an enum.
                AddEnumItem(entry);
                break;
        }
    }

    private static void AddEnumItem(ConfigEntryBase entry)
    {
        if (!entry.SettingType.IsEnum) return;

        // Built at runtime because the enum type is only known from SettingType.
        var dropdownType = typeof(LethalConfig.ConfigItems.EnumDropDownConfigItem<>)
            .MakeGenericType(entry.SettingType);

        var entryType = typeof(ConfigEntry<>).MakeGenericType(entry.SettingType);
        // Looks for a constructor taking the typed entry and a bool. The bool is passed false
        // below, and when no such constructor exists the entry is skipped with a debug note.
        var constructor = dropdownType.GetConstructor(new[] { entryType, typeof(bool) });
        if (constructor == null)
        {
            Plugin.Log.LogDebug($"LethalConfig has no enum dropdown constructor for {entry.SettingType.Name}.");
            return;
        }

        LethalConfig.LethalConfigManager.AddConfigItem(
            (LethalConfig.ConfigItems.BaseConfigItem)constructor.Invoke(new object[] { entry, false }));
    }

    private static bool TryGetRange<T>(ConfigEntry<T> entry, out T min, out T max)
        where T : IComparable
    {
        // Only range constraints count; any other AcceptableValues type, or none, gives default
        // bounds and false.
        if (entry.Description?.AcceptableValues is AcceptableValueRange<T> range)
        {
            min = range.MinValue;
            max = range.MaxValue;
            return true;
        }

        min = default;
        max = default;
        return false;
    }
}
