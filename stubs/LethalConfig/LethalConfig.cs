// Stand-in for the optional LethalConfig settings menu, built as its own assembly named LethalConfig:
// the manager keeps the items that mods give it as the menu's list and prints each as it arrives.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        /// <summary>The menu's items, in the order they arrived.</summary>
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();

        public static void AddConfigItem(object item)
        {
            var added = (BaseConfigItem)item;
            Items.Add(added);
            string range = added.Options is FloatSliderOptions slider ? $" {slider.Min}-{slider.Max}" : "";
            Console.WriteLine($"LethalConfig: [{added.Options.Section}] {added.Options.Name} ({item.GetType().Name}{range})");
        }

        /// <summary>The menu holds only the items added above, so a queued file adds nothing.</summary>
        public static void QueueCustomConfigFileForAutoGeneration(ConfigFile configFile)
        {
        }

        public static void SetModDescription(string description) => Console.WriteLine($"LethalConfig: mod description: {description}");
    }
}

namespace LethalConfig.ConfigItems
{
    public class BaseOptions
    {
        public string Section { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool RequiresRestart { get; set; }
    }

    public class TextInputFieldOptions : BaseOptions
    {
    }

    public class BoolCheckBoxOptions : BaseOptions
    {
    }

    public class FloatSliderOptions : BaseOptions
    {
        public float Min { get; set; }
        public float Max { get; set; }
    }

    /// <summary>An item of the menu: the setting it edits and how it shows.</summary>
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase entry, BaseOptions options)
        {
            Entry = entry;
            Options = options;
        }

        public ConfigEntryBase Entry { get; }
        public BaseOptions Options { get; }
    }

    public class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> entry, TextInputFieldOptions options) : base(entry, options) { }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, BoolCheckBoxOptions options) : base(entry, options) { }
    }

    public class FloatSliderConfigItem : BaseConfigItem
    {
        public FloatSliderConfigItem(ConfigEntry<float> entry, FloatSliderOptions options) : base(entry, options) { }
    }
}
