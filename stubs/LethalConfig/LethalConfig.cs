// Stand-in for LethalConfig (AinaVT): the manager keeps the mod description and the added items so the host can list the menu; each item holds the BepInEx entry it wraps.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();
        public static string ModDescription { get; private set; }

        public static void AddConfigItem(BaseConfigItem item) => Items.Add(item);

        public static void SetModDescription(string description) => ModDescription = description;
    }

    /// <summary>
    /// Empty here; the real LethalConfig plugin draws the in-game menu where the added config items
    /// are shown and changed.
    /// </summary>
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.4.6")]
    public sealed class LethalConfigPlugin : BaseUnityPlugin
    {
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase entry, bool requiresRestart)
        {
            Entry = entry;
            RequiresRestart = requiresRestart;
        }

        public ConfigEntryBase Entry { get; }
        public bool RequiresRestart { get; }
        public string Section => Entry.Definition.Section;
        public string Name => Entry.Definition.Key;
        public override string ToString() => $"[{Section}] {Name}: {GetType().Name}";
    }

    public abstract class BaseValueConfigItem<T> : BaseConfigItem
    {
        protected BaseValueConfigItem(ConfigEntry<T> entry, bool requiresRestart) : base(entry, requiresRestart)
        {
            ConfigEntry = entry;
        }

        public ConfigEntry<T> ConfigEntry { get; }
    }

    public class BoolCheckBoxConfigItem : BaseValueConfigItem<bool>
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, bool requiresRestart = true) : base(entry, requiresRestart)
        {
        }
    }

    public class IntInputFieldConfigItem : BaseValueConfigItem<int>
    {
        public IntInputFieldConfigItem(ConfigEntry<int> entry, bool requiresRestart = true) : base(entry, requiresRestart)
        {
        }
    }

    public class FloatInputFieldConfigItem : BaseValueConfigItem<float>
    {
        public FloatInputFieldConfigItem(ConfigEntry<float> entry, bool requiresRestart = true) : base(entry, requiresRestart)
        {
        }
    }

    public class TextInputFieldConfigItem : BaseValueConfigItem<string>
    {
        public TextInputFieldConfigItem(ConfigEntry<string> entry, bool requiresRestart = true) : base(entry, requiresRestart)
        {
        }
    }

    public class IntSliderConfigItem : BaseValueConfigItem<int>
    {
        public IntSliderConfigItem(ConfigEntry<int> entry, IntSliderOptions options) : base(entry, options.RequiresRestart)
        {
            Options = options;
        }

        public IntSliderOptions Options { get; }
    }

    public class FloatSliderConfigItem : BaseValueConfigItem<float>
    {
        public FloatSliderConfigItem(ConfigEntry<float> entry, FloatSliderOptions options) : base(entry, options.RequiresRestart)
        {
            Options = options;
        }

        public FloatSliderOptions Options { get; }
    }

    public class EnumDropDownConfigItem<T> : BaseValueConfigItem<T> where T : Enum
    {
        public EnumDropDownConfigItem(ConfigEntry<T> entry, bool requiresRestart = true) : base(entry, requiresRestart)
        {
        }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public abstract class BaseRangeOptions<T>
    {
        public T Min { get; set; }
        public T Max { get; set; }
        public bool RequiresRestart { get; set; } = true;
    }

    public class IntSliderOptions : BaseRangeOptions<int>
    {
    }

    public class FloatSliderOptions : BaseRangeOptions<float>
    {
    }
}
