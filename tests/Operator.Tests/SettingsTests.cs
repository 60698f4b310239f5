/*
 * Checks that the config binding round-trips through the BepInEx .cfg file and that stale entries
 * are removed. A small text scanner pulls the keys under one section, so the written file can be
 * compared with the bound entries. Host.Fresh starts the game, and reflection reaches private
 * static state and a private cleanup method, which the tests reset or call directly. The edit test
 * restores the original file in a finally block, so later tests see the unedited config.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using Xunit;

namespace Operator.Tests;

public class SettingsTests
{
    // The keys written under a section of a .cfg text.
    private static string[] Keys(string cfg, string section)
    {
        // Lines before any header fall under section "", so they never match a real section name.
        string current = "";
        var keys = new List<string>();
        foreach (string line in cfg.Split('\n'))
        {
            // A header resets the current section. Other lines count as keys only when they hold "
            // = " and are not comments, and the key is the text before " = ", e.g. "Gone Enemy =
            // 40" gives "Gone Enemy".
            if (line.StartsWith("[")) current = line.Trim().Trim('[', ']');
            else if (current == section && line.Contains(" = ") && !line.StartsWith("#")) keys.Add(line.Split(" = ")[0]);
        }
        return keys.ToArray();
    }

    [Fact]
    public void EverySettingIsWrittenToTheConfigFileAndAnEditIsReadBack()
    {
        Host.Fresh();
        // Every public static property holding a ConfigEntryBase counts as a setting, so a new
        // setting is checked without changing this test.
        var settings = typeof(VideoCameraConfig).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Select(p => p.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        string original = File.ReadAllText(World.ConfigFile);
        // The settings are expected to span exactly eight sections.
        Assert.Equal(8, settings.Select(s => s.Definition.Section).Distinct().Count());
        foreach (ConfigEntryBase s in settings)
            Assert.Contains(s.Definition.Key, Keys(original, s.Definition.Section));
        try
        {
            // Multiline anchors limit each edit to the line that starts with its key. After the
            // reload, the enum reads back as Never and the store shows the price 123.
            string edited = Regex.Replace(original, @"(?m)^StoreCost = \d+", "StoreCost = 123");
            File.WriteAllText(World.ConfigFile, Regex.Replace(edited, @"(?m)^LensRepair = \w+", "LensRepair = Never"));
            Plugin.Instance.Config.Reload();
            Assert.Equal(LensRepair.Never, VideoCameraConfig.LensRepair.Value);
            Assert.Contains("Camcorder  //  Price: $123", World.Type("store"));
        }
        finally
        {
            // Writing the text back and reloading again restores the values that the other tests
            // rely on.
            File.WriteAllText(World.ConfigFile, original);
            Plugin.Instance.Config.Reload();
        }
    }

    [Fact]
    public void BountySectionHoldsOneEntryPerEnemyAndLeftoverEntriesAreCleared()
    {
        Host.Fresh();
        // Appends a key for an enemy that does not exist, under the bounty section.
        File.AppendAllText(World.ConfigFile, "\n[9. Bounties]\nGone Enemy = 40\n");
        Plugin.Instance.Config.Reload();
        // The sweep runs once a session, at the first game start: let this start run it again.
        typeof(VideoCameraConfig).GetField("_bountyOrphansCleared", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        // The second start must drop the leftover key and write one key per enemy, so the sorted
        // keys equal the sorted enemy names.
        Host.Fresh();
        string cfg = File.ReadAllText(World.ConfigFile);
        Assert.Equal(World.EnemyTypes.Select(e => e.enemyName).OrderBy(n => n), Keys(cfg, "9. Bounties").OrderBy(k => k));

        // Settings of older versions are cleared when the config loads; bounty entries wait for the enemy list.
        string path = Path.Combine(Host.Root, "older.cfg");
        File.WriteAllText(path, "[2. Camera]\nOldZoom = 3\n\n[9. Bounties]\nGone Enemy = 40\n");
        var older = new ConfigFile(path, false);
        // The cleanup is invoked on a separate ConfigFile, so only its own effect shows after
        // Save.
        typeof(VideoCameraConfig).GetMethod("ClearOrphanedEntries", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { older });
        older.Save();
        Assert.Equal(new[] { "Gone Enemy" }, Keys(File.ReadAllText(path), "9. Bounties"));
        Assert.DoesNotContain("OldZoom", File.ReadAllText(path));
    }
}
