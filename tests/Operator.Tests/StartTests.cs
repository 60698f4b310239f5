/*
 * One test after a fresh start checks that BepInEx lists the plugin and the config holds the store
 * cost. It also checks that the record toggle is on the left mouse button, that both items exist,
 * that Harmony patches a Terminal method, that ffmpeg is ready and that the recordings folder
 * exists.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Dawn;
using Example;
using HarmonyLib;
using Operator.Cassette;
using Xunit;

namespace Operator.Tests;

public class StartTests
{
    [Fact]
    public void BepInExLoadsOperatorWithItsConfigKeysItemsPatchesAndFolders()
    {
        Host.Fresh();
        Assert.True(Chainloader.PluginInfos.ContainsKey("com.ralnotra.operator"));
        Assert.Contains("StoreCost = ", File.ReadAllText(World.ConfigFile));
        Assert.Equal("<Mouse>/leftButton", Plugin.Inputs.ToggleRecording.bindings[0].path);
        var names = LethalContent.Items.Values.Select(i => i.Item.itemName).ToList();
        Assert.Contains("Camcorder", names);
        Assert.Contains("Cassette", names);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Terminal));
        Assert.True(Recording.FfmpegLocator.IsReady);
        Assert.True(Directory.Exists(Host.Recordings));
    }
}
