using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using LethalConfig;
using Operator.Cassette;
using Xunit;

namespace Operator.Tests;

// The other mods are installed at boot and this process's world has LethalConfig alone (Host), so the mod tests run the
// example with every mod in a child process, once: one player's script, and each test checks its mod's part of what was printed.
public class ModTests
{
    private static readonly string[] Mods =
    {
        "GeneralImprovements", "OpenBodyCams", "SelfSortingStorage", "LethalSponge", "MoreShipUpgrades", "Mirage",
        "loaforcsSoundAPI", "JLL", "CullFactory", "BetterScanVision", "LethalConfig",
    };

    private static readonly Lazy<List<string>> Printed = new(RunWithEveryMod);

    [Fact]
    public void SelfSortingStorageKeepsTheTakeOfACamcorderStoredWhileRecording()
    {
        List<string> after = After("interacted with SmartCupboardTake");
        Assert.Contains(after, line => line.Contains("Resume Recording : [LMB]"));
        Assert.Contains(after, line => line.Contains("Terminal: 'play "));
        Assert.DoesNotContain(Printed.Value, line => line.Contains("Dropped a finished take"));
    }

    [Fact]
    public void GeneralImprovementsMonitorShowsTheTransferredTapeAndGetsItsOwnPictureBack()
    {
        Assert.Contains("TRANSFERRED TO SHIP MONITOR.", Printed.Value);
        Assert.Equal(new[] { "monitor 4: OperatorMonitorVideo (OperatorMonitorRT)", "monitor 4: GIMonitor4" }, Lines("monitor 4:"));
        Assert.Equal(new[] { "map screen: MapScreenOn", "map screen: MapScreenOn" }, Lines("map screen:"));
    }

    [Fact]
    public void OpenBodyCamsScreenSharesTheTapeUnderItsGuardAndGetsItsCameraBack()
    {
        Assert.Contains(Printed.Value, line => line.EndsWith("Patched OpenBodyCams."));
        Assert.Equal(new[] { "monitor 2 (body cam): BodyCamMonitorOn (OperatorMonitorRT)", "monitor 2 (body cam): BodyCamMonitorOn (BodyCamTexture)" },
            Lines("monitor 2 (body cam):"));
    }

    [Fact]
    public void LethalConfigMenuListsTheSettingsOfEachKind()
    {
        List<string> menu = Lines("  [");
        Assert.Contains("  [1. General] StoreCost: IntSliderConfigItem", menu);
        Assert.Contains("  [5. Recording] FfmpegExePath: TextInputFieldConfigItem", menu);
        Assert.Contains("  [5. Recording] Enabled: BoolCheckBoxConfigItem", menu);
        Assert.Contains("  [5. Recording] Resolution: EnumDropDownConfigItem`1", menu);
    }

    [Fact]
    public void MirageAndSoundApiAreReadOnceTheCamcorderRecords()
    {
        List<string> recording = After("Recording started");
        Assert.Contains(recording, line => line.EndsWith("Mirage found."));
        Assert.Contains(recording, line => line.EndsWith("Reading replaced sounds through loaforcSoundAPI."));
    }

    [Fact]
    public void LethalSpongeSimplifiesOtherItemsButNotTheCamcorder()
    {
        Assert.Contains(Printed.Value, line => line.EndsWith("Decimated BoomboxMesh of BoomboxItem(Clone): 4 to 2 vertices"));
        Assert.DoesNotContain(Printed.Value, line => line.Contains("Decimated CameraBodyMesh"));
    }

    [Fact]
    public void LithiumBatteriesMakeTheCamcordersBatteryDrainSlower()
    {
        Assert.Contains("Lithium Batteries upgraded to level 1.", Printed.Value);
        float[] battery = Lines("battery of the Camcorder: ").Select(line => float.Parse(line.Split(": ")[1].TrimEnd('%'), CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(3, battery.Length);
        Assert.InRange((battery[1] - battery[2]) / (battery[0] - battery[1]), 0.75f, 0.85f);
    }

    [Fact]
    public void CullFactoryBetterScanVisionAndJllTreatTheCamcordersCameraForItsFeed()
    {
        Assert.Contains(Printed.Value, line => line.EndsWith("Culling for camera Camera"));
        List<string> inside = After("inside the facility");
        Assert.Contains("camera MainCamera: scan light dimmer 1.0, rain cloud 1.6 m away", inside);
        Assert.Contains("camera Camera: scan light dimmer 0.0, rain cloud 0.0 m away", inside);
    }

    [Fact]
    public void WithLethalConfigAloneNoOtherModIsFoundAndATransferGoesToTheGamesMapScreen()
    {
        Host.Fresh();
        Assert.NotEmpty(LethalConfigManager.Items);
        foreach (string type in new[] { "GeneralImprovements.API.MonitorsAPI", "OpenBodyCams.API.BodyCam", "SelfSortingStorage.Cupboard.SmartCupboard",
                     "Scoops.service.MeshService", "MoreShipUpgrades.UpgradeComponents.TierUpgrades.Items.LithiumBatteries", "Mirage.Domain.Setting",
                     "loaforcsSoundAPI.Core.AudioSourceAdditionalData", "JLL.Components.JClientAttatchedObject",
                     "CullFactory.Behaviours.API.CameraCullingOptions", "BetterScanVision.PlayerControllerBPatches" })
            Assert.Null(Compat.SoftDependency.FindType("", type));
        Assert.Equal(1, ShipMonitors.MonitorCount);
        TerminalTests.SavedTape("m90", 3);
        TerminalTests.Type("play m90", 5);
        Assert.Contains("TRANSFERRED TO SHIP MONITOR", TerminalTests.Type("transfer", 5));
        Assert.Equal(ScreenMaterial.Name, World.MapScreen.mesh.sharedMaterials[1].name);
    }

    private static List<string> Lines(string start) => Printed.Value.Where(line => line.StartsWith(start)).ToList();

    private static List<string> After(string marker) => Printed.Value.SkipWhile(line => !line.Contains(marker)).ToList();

    // A game folder of its own with Host's recorder settings and two blanks; the player buys a camcorder, spawns a boombox,
    // reads the camcorder's battery over ten seconds before and after buying Lithium Batteries at the terminal, records a
    // take and ejects it, lands, enters the facility and looks at what each camera draws with, records again and stores the
    // camcorder in the Smart Cupboard mid-take, takes it back and ejects that take, then plays the first tape at the
    // terminal, transfers it to the monitors and stops it.
    private static List<string> RunWithEveryMod()
    {
        string root = Path.Combine(Path.GetTempPath(), "operator-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.ralnotra.operator.cfg"),
            $"[5. Recording]\nFfmpegExePath = {Host.Ffmpeg}\nOutputDirectoryOverride = {Path.Combine(root, "Recordings")}\n[8. Economy]\nBlankCassettesPerOrbit = 2\n");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { typeof(World).Assembly.Location, root, "--port", "0" }.Concat(Mods)) start.ArgumentList.Add(arg);
        var printed = new List<string>();
        var lines = new BlockingCollection<string>();
        using var example = Process.Start(start)!;
        example.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
        example.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        example.BeginOutputReadLine();
        example.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(90);
        TimeSpan Left() => deadline > DateTime.UtcNow ? deadline - DateTime.UtcNow : TimeSpan.Zero;
        string Until(params string[] texts)
        {
            while (lines.TryTake(out string? line, Left()))
            {
                printed.Add(line);
                if (texts.Any(line.Contains)) return line;
            }
            throw new Exception($"the example never printed '{texts[0]}':\n" + string.Join("\n", printed));
        }
        void Type(params string[] commands)
        {
            foreach (string command in commands) example.StandardInput.WriteLine(command);
            example.StandardInput.Flush();
        }
        // The ejected tape comes out a moment later: the player reaches for it until it is there.
        void GrabCassette()
        {
            for (int i = 0; i < 10 && !Until("holding Cassette", "nothing to grab").StartsWith("holding"); i++) Type("frames 30", "grab cassette");
        }
        try
        {
            Type("config", "buy camcorder", "grab camcorder");
            Until("Using FFmpeg");
            Type("spawn boombox", "battery", "frames 600", "battery", "terminal lithium", "frames 600", "battery");
            Type("key lmb", "wait 1.5", "key x", "grab cassette");
            GrabCassette();
            string id = Regex.Match(printed.Last(line => line.Contains("Terminal: 'play ")), "'play (\\w+)'").Groups[1].Value;
            if (!printed.Any(line => line.Contains("Recording finalized"))) Until("Recording finalized");
            Type("land Experimentation", "enter", "slot 1", "wait 0.5", "cameras");
            Type("slot 1", "key lmb", "wait 1.5", "interact SmartCupboard", "interact SmartCupboardTake", "grab camcorder", "key x", "grab cassette");
            GrabCassette();
            Type($"terminal play {id}");
            Until("PLAYING [");
            Type("terminal transfer", "frames 5", "monitors", "terminal stop", "frames 2", "monitors", "quit");
            while (lines.TryTake(out string? line, Left())) printed.Add(line);
        }
        finally
        {
            if (!example.WaitForExit(10000)) example.Kill(entireProcessTree: true);
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
        return printed;
    }
}
